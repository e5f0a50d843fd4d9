using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Threading;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Views;

namespace LorbeLia.Windows.Services;

// Firefox native messaging. Firefox starts the program a host manifest names with two arguments,
// the manifest's path and the extension's id, and talks to it on stdin/stdout: every message is a
// 4-byte length in native byte order followed by that many bytes of UTF-8 JSON. That process
// (RelayAsync) forwards the same frames over a per-user named pipe to the running LorbeLia, whose
// FirefoxBridge answers them; the relay holds no vault data and shows nothing.
//
// Messages; each request carries an "id" of the extension's choosing, echoed in its reply:
//   {id, type:"match", url}                      -> {id, ok:true, logins:[{entry, title, username}]}
//   {id, type:"fill",  url, entry}               -> {id, ok:true, username, password}  once the user confirms
//   {id, type:"save",  url, username, password}  -> {id, ok:true, entry}               once the user confirms
//   any failure                                  -> {id, ok:false, error}
// error: "unavailable" (LorbeLia not running or the connection off; from the relay), "locked",
// "declined", "not_found" (the entry is no login of this page's site), "bad_request", "failed".
// Only http(s) pages are served. A login belongs to a page when its URL's host is the page's host
// or a parent domain of it ("www." ignored), so fill never hands one site's password to another.

/// <summary>The Firefox native-messaging host: its registration, the relay process and the in-app server.</summary>
internal sealed class FirefoxBridge : IDisposable
{
    private const string Match = "match", Fill = "fill", Save = "save";

    /// <summary>The host name the extension connects to; also the manifest's file name.</summary>
    internal const string HostName = "lorbelia";
    /// <summary>The LorbeLia-Firefox extension's id, the only one the manifest allows.</summary>
    internal const string ExtensionId = "firefox@lorbelia.example";
    /// <summary>Firefox's own limit for one message from the host.</summary>
    private const int MaxFrame = 1 << 20;
    private const string RegistryKey = @"Software\Mozilla\NativeMessagingHosts\" + HostName;

    // Pipe names are machine-wide, so the name carries the user; the suffix keeps a dev instance
    // (own LORBELIA_DATA_DIR) apart, as SingleInstance does.
    internal static string PipeName => "LorbeLia.firefox." + Environment.UserName + App.InstanceSuffix;

    private static string HostPath => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "LorbeLia.exe" : "LorbeLia");

    /// <summary>Where Register writes the manifest: Firefox's per-user folder, or on Windows any
    /// file the registry key names (the data folder).</summary>
    private static string ManifestPath => OperatingSystem.IsWindows()
        ? Path.Combine(App.DataDir, HostName + ".json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), OperatingSystem.IsMacOS()
            ? "Library/Application Support/Mozilla/NativeMessagingHosts" : ".mozilla/native-messaging-hosts", HostName + ".json");

    private readonly ShellController _shell;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _asking = new(1, 1);

    public FirefoxBridge(ShellController shell) => _shell = shell;

    // ── Registration ──

    /// <summary>Firefox's launch of the host: the manifest's path, then the extension's id.</summary>
    public static bool IsNativeInvocation(string[] args) =>
        args.Length == 2 && args[1] == ExtensionId
        && string.Equals(Path.GetFileName(args[0]), HostName + ".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>The manifest registered for this host name points at this program.</summary>
    public static bool IsRegistered => SamePath(RegisteredHost(), HostPath);

    /// <summary>Writes the manifest (and on Windows its registry key). Firefox knows one host per
    /// name and user, so another installation's registration is not taken over.</summary>
    public static void Register()
    {
        string? other = RegisteredHost();
        if (other is not null && !SamePath(other, HostPath) && File.Exists(other))
            throw new InvalidOperationException("The Firefox host is registered to " + other);
        string manifest = ManifestPath;
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        File.WriteAllText(manifest, new JsonObject
        {
            ["name"] = HostName, ["description"] = "LorbeLia", ["path"] = HostPath, ["type"] = "stdio",
            ["allowed_extensions"] = new JsonArray(ExtensionId),
        }.ToJsonString());
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey, true);
            key.SetValue("", manifest, Microsoft.Win32.RegistryValueKind.String);
        }
    }

    /// <summary>Removes this program's registration; another installation's stays.</summary>
    public static void Unregister()
    {
        if (!IsRegistered) return;
        string? manifest = FoundManifest();
        if (OperatingSystem.IsWindows()) Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(RegistryKey, false);
        if (manifest is not null) File.Delete(manifest);
    }

    /// <summary>The manifest Firefox would read: the registry key's default value on Windows.</summary>
    private static string? FoundManifest()
    {
        if (!OperatingSystem.IsWindows()) return ManifestPath;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey);
        return key?.GetValue("") as string;
    }

    /// <summary>The program the registered manifest starts; null when none is registered.</summary>
    private static string? RegisteredHost()
    {
        string? manifest = FoundManifest();
        if (manifest is null || !File.Exists(manifest)) return null;
        try { return Text(JsonNode.Parse(File.ReadAllText(manifest)) as JsonObject, "path") is { Length: > 0 } p ? p : null; }
        catch (JsonException) { return null; }
    }

    private static bool SamePath(string? a, string b) =>
        string.Equals(a, b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // ── Relay (the process Firefox starts) ──

    /// <summary>Relays Firefox's messages to the running LorbeLia and its answers back, until either side closes.</summary>
    public static Task RelayAsync() => RelayAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(), PipeName);

    internal static async Task RelayAsync(Stream fromFirefox, Stream toFirefox, string pipeName)
    {
        try
        {
            using var app = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { await app.ConnectAsync(2000).ConfigureAwait(false); }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            {
                // No bridge listening: each request still gets its answer.
                while (await ReadFrameAsync(fromFirefox, default).ConfigureAwait(false) is { } frame)
                    await WriteFrameAsync(toFirefox, Reply(IdOf(frame), "unavailable"), default).ConfigureAwait(false);
                return;
            }
            using var stop = new CancellationTokenSource();
            await Task.WhenAny(PumpAsync(fromFirefox, app, stop.Token), PumpAsync(app, toFirefox, stop.Token)).ConfigureAwait(false);
            stop.Cancel();
        }
        // A torn or oversized frame ends the relay like a closed side does.
        catch (Exception ex) when (ex is IOException or InvalidDataException) { }
    }

    private static async Task PumpAsync(Stream from, Stream to, CancellationToken ct)
    {
        while (await ReadFrameAsync(from, ct).ConfigureAwait(false) is { } frame)
            await WriteFrameAsync(to, frame, ct).ConfigureAwait(false);
    }

    /// <summary>One message's body; null when the stream closed between messages.</summary>
    internal static async Task<byte[]?> ReadFrameAsync(Stream s, CancellationToken ct)
    {
        byte[] head = new byte[4];
        int got = await s.ReadAtLeastAsync(head, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (got == 0) return null;
        if (got < 4) throw new EndOfStreamException();
        uint length = BitConverter.ToUInt32(head);
        if (length > MaxFrame) throw new InvalidDataException("Message of " + length + " bytes");
        byte[] body = new byte[length];
        await s.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return body;
    }

    internal static async Task WriteFrameAsync(Stream s, byte[] body, CancellationToken ct)
    {
        await s.WriteAsync(BitConverter.GetBytes((uint)body.Length), ct).ConfigureAwait(false);
        await s.WriteAsync(body, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    private static JsonNode? IdOf(byte[] frame)
    {
        try { return (JsonNode.Parse(frame) as JsonObject)?["id"]?.DeepClone(); }
        catch (JsonException) { return null; }
    }

    private static byte[] Reply(JsonNode? id, string? error, JsonObject? reply = null)
    {
        reply ??= new JsonObject();
        reply["id"] = id;
        reply["ok"] = error is null;
        if (error is not null) reply["error"] = error;
        return Encoding.UTF8.GetBytes(reply.ToJsonString());
    }

    private static string Text(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    // ── Server (inside the running program) ──

    public void Start() => _ = ListenAsync(_stop.Token);

    public void Dispose() => _stop.Cancel();

    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
                catch { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
                _ = ServeAsync(pipe, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Error("firefox bridge", ex); }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                while (await ReadFrameAsync(pipe, ct).ConfigureAwait(false) is { } frame)
                {
                    JsonObject? request = null;
                    try { request = JsonNode.Parse(frame) as JsonObject; }
                    catch (JsonException) { }
                    var (error, reply) = request is null ? ("bad_request", null) : await AnswerAsync(request).ConfigureAwait(false);
                    await WriteFrameAsync(pipe, Reply(request?["id"]?.DeepClone(), error, reply), ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException) { }
        }
    }

    private async Task<(string? Error, JsonObject? Reply)> AnswerAsync(JsonObject request)
    {
        if (!Uri.TryCreate(Text(request, "url"), UriKind.Absolute, out Uri? page) || page.Scheme is not ("http" or "https"))
            return ("bad_request", null);
        string type = Text(request, "type");
        if (type is not (Match or Fill or Save)) return ("bad_request", null);
        if (type == Save)
        {
            string username = Text(request, "username"), password = Text(request, "password");
            if (password.Length == 0) return ("bad_request", null);
            if (!_shell.VaultUnlocked) return ("locked", null);
            if (!await AskAsync("Firefox 请求保存登录", page.Host,
                    username.Length > 0 ? "用户名：" + username : "（没有用户名）", "保存").ConfigureAwait(false))
                return ("declined", null);
            var added = await _shell.VaultCallAsync(a => a.Add(new EntryDraft
            {
                Kind = EntryKinds.Login, Title = Bare(page.Host), Username = username, Password = password,
                Url = page.GetLeftPart(UriPartial.Authority),
            })).ConfigureAwait(false);
            return added.Ok ? (null, new JsonObject { ["entry"] = added.Value }) : (Failure(added.ErrorCode), null);
        }
        string host = page.IdnHost;
        string search = string.Join('.', host.Split('.').TakeLast(2));
        var found = await _shell.VaultCallAsync(a => a.List(new VaultQuery(search, "", EntryKinds.Login, ""))
            .Where(e => LoginMatches(host, e.Url)).ToList()).ConfigureAwait(false);
        if (!found.Ok) return (Failure(found.ErrorCode), null);
        if (type == Match)
            return (null, new JsonObject { ["logins"] = new JsonArray([.. found.Value.Select(e => (JsonNode)new JsonObject
                { ["entry"] = e.Id, ["title"] = e.Title, ["username"] = e.Username })]) });
        EntrySummary? login = found.Value.FirstOrDefault(e => e.Id == Text(request, "entry"));
        if (login is null) return ("not_found", null);
        if (!await AskAsync("Firefox 请求填充密码", page.Host, login.Title + "  " + login.Username, "填充").ConfigureAwait(false))
            return ("declined", null);
        var secret = await _shell.VaultCallAsync(a => a.Reveal(login.Id, "password")).ConfigureAwait(false);
        return secret.Ok ? (null, new JsonObject { ["username"] = login.Username, ["password"] = secret.Value })
            : (Failure(secret.ErrorCode), null);
    }

    private static string Failure(string? code) => code == "VAULT_LOCKED" ? "locked" : "failed";

    private static string Bare(string host) => host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;

    /// <summary>An entry URL (scheme optional) belongs to the page's host: same host or a parent domain.</summary>
    internal static bool LoginMatches(string pageHost, string entryUrl)
    {
        if (!Uri.TryCreate(entryUrl.Contains("://") ? entryUrl : "https://" + entryUrl, UriKind.Absolute, out Uri? u)
            || u.Scheme is not ("http" or "https")) return false;
        string site = Bare(u.IdnHost), page = Bare(pageHost.ToLowerInvariant());
        return site.Length > 0 && (page == site || page.EndsWith("." + site, StringComparison.Ordinal));
    }

    /// <summary>Asks in LorbeLia, one question at a time. A lock closes the dialog unanswered,
    /// and a lock or the connection turned off meanwhile makes it a no.</summary>
    private async Task<bool> AskAsync(string title, string site, string detail, string yes)
    {
        await _asking.WaitAsync().ConfigureAwait(false);
        try { return await Dispatcher.UIThread.InvokeAsync(() => ShowAskAsync(title, site, detail, yes)); }
        finally { _asking.Release(); }
    }

    private async Task<bool> ShowAskAsync(string title, string site, string detail, string yes)
    {
        if (!_shell.VaultUnlocked || _stop.IsCancellationRequested) return false;
        Button no = DialogKit.Btn("拒绝");
        Button ok = DialogKit.Btn(yes, 105, "primary");
        StackPanel body = new() { Spacing = 10 };
        body.Children.Add(Ui.Text(title, "title"));
        body.Children.Add(Ui.Text(site, "mono"));
        body.Children.Add(Ui.Text(detail, "secondary"));
        body.Children.Add(DialogKit.ButtonRow(no, ok));
        VaultWindow dialog = DialogKit.Create(_shell, "Firefox", 460, body);
        // The question comes from the browser, not from a LorbeLia window, so it is raised above others.
        dialog.Topmost = true;
        bool confirmed = false;
        no.Click += (_, _) => dialog.Close();
        ok.Click += (_, _) =>
        {
            confirmed = _shell.VaultUnlocked && !_stop.IsCancellationRequested;
            dialog.Close();
        };
        await dialog.ShowModalAsync(_shell.Main);
        return confirmed;
    }
}
