/*
 * Tests the native-messaging bridge between Firefox and the app. It checks that Firefox's launch
 * arguments are recognised, that the host manifest is written and removed under HOME, that
 * length-prefixed JSON frames are relayed between stdio and a named pipe, and that saved logins
 * are matched to page hosts. The two private helpers build and parse frames from the browser's
 * side: a four-byte length, then UTF-8 JSON. The app's side of the pipe uses FirefoxBridge's own
 * ReadFrameAsync and WriteFrameAsync. The registration test rewrites the process-wide HOME
 * variable and restores it in finally.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Tests;

// Changes HOME for the registration test, so it runs alone.
[Collection("core")]
public sealed class FirefoxBridgeTests
{
    /// <summary>
    /// The length is the UTF-8 byte count, not the character count, and BitConverter writes it in
    /// the machine's byte order, as native messaging expects; "用户" is 2 characters but 6 bytes.
    /// </summary>
    private static byte[] Frame(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        return [.. BitConverter.GetBytes((uint)body.Length), .. body];
    }

    /// <summary>
    /// Reads four length bytes, then exactly that many body bytes; ReadExactly throws
    /// EndOfStreamException if the stream ends early instead of returning a short frame.
    /// </summary>
    private static JsonObject ReadFrame(Stream s)
    {
        byte[] head = new byte[4];
        s.ReadExactly(head);
        byte[] body = new byte[BitConverter.ToUInt32(head)];
        s.ReadExactly(body);
        return JsonNode.Parse(Encoding.UTF8.GetString(body))!.AsObject();
    }

    [Fact]
    public void RecognisesOnlyFirefoxsLaunch()
    {
        // Accepted only as exactly two arguments: a path whose file name is HostName.json, then
        // the extension id. Each false case breaks one rule: no arguments, an app flag, a foreign
        // add-on, another manifest name, or an extra argument.
        string manifest = Path.Combine(Path.GetTempPath(), FirefoxBridge.HostName + ".json");
        Assert.True(FirefoxBridge.IsNativeInvocation([manifest, FirefoxBridge.ExtensionId]));
        Assert.False(FirefoxBridge.IsNativeInvocation([]));
        Assert.False(FirefoxBridge.IsNativeInvocation(["--minimized"]));
        Assert.False(FirefoxBridge.IsNativeInvocation([manifest, "other@addon"]));
        Assert.False(FirefoxBridge.IsNativeInvocation(["/tmp/other.json", FirefoxBridge.ExtensionId]));
        Assert.False(FirefoxBridge.IsNativeInvocation([manifest, FirefoxBridge.ExtensionId, "x"]));
    }

    [Fact]
    public void RegisterWritesTheManifestAndUnregisterRemovesIt()
    {
        if (OperatingSystem.IsWindows()) return; // the registry path needs a Windows user hive
        // HOME is saved so finally can restore it; setting null back removes the variable if it
        // was unset before.
        string? home = Environment.GetEnvironmentVariable("HOME");
        string temp = Directory.CreateTempSubdirectory("ff-home").FullName;
        Environment.SetEnvironmentVariable("HOME", temp);
        try
        {
            // The manifest is expected under HOME in the per-user .mozilla/native-messaging-hosts
            // folder, so pointing HOME at a temp directory leaves the real profile untouched.
            string file = Path.Combine(temp, ".mozilla/native-messaging-hosts", FirefoxBridge.HostName + ".json");
            Assert.False(FirefoxBridge.IsRegistered);
            FirefoxBridge.Register();
            Assert.True(FirefoxBridge.IsRegistered);
            JsonObject m = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            Assert.Equal(FirefoxBridge.HostName, (string?)m["name"]);
            Assert.Equal("stdio", (string?)m["type"]);
            Assert.Equal(FirefoxBridge.ExtensionId, (string?)m["allowed_extensions"]![0]);
            Assert.True(Path.IsPathFullyQualified((string)m["path"]!));
            FirefoxBridge.Unregister();
            Assert.False(File.Exists(file) || FirefoxBridge.IsRegistered);

            // Another installation's live registration is neither taken over nor removed.
            string other = Path.Combine(temp, "other-LorbeLia");
            // An existing file at the recorded path is what marks the other registration as live.
            File.WriteAllText(other, "");
            File.WriteAllText(file, new JsonObject { ["path"] = other }.ToJsonString());
            // Register refuses with InvalidOperationException rather than overwrite, and
            // Unregister then leaves the other manifest in place.
            Assert.Throws<InvalidOperationException>(FirefoxBridge.Register);
            FirefoxBridge.Unregister();
            Assert.True(File.Exists(file));
            // Once that program is gone, its stale registration is replaced.
            File.Delete(other);
            FirefoxBridge.Register();
            Assert.True(FirefoxBridge.IsRegistered);
        }
        finally
        {
            // Restoring HOME and deleting the temp tree run even when an assertion fails, so later
            // tests see the original environment.
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(temp, true);
        }
    }

    [Fact]
    public async Task RelayCarriesFramesBothWays()
    {
        // A fresh GUID in the pipe name keeps repeated or parallel runs from reaching each other's
        // server.
        string name = "LorbeLia.test." + Guid.NewGuid().ToString("N");
        // One server instance in byte mode; the asynchronous option lets WaitForConnectionAsync
        // and the frame reads run without blocking a thread.
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task app = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            // Runs until ReadFrameAsync returns null, which happens once the relay closes its end
            // of the pipe, and answers each frame with the username plus "!".
            while (await FirefoxBridge.ReadFrameAsync(server, default) is { } frame)
            {
                JsonObject r = JsonNode.Parse(frame)!.AsObject();
                r["echo"] = (string?)r["username"] + "!";
                await FirefoxBridge.WriteFrameAsync(server, Encoding.UTF8.GetBytes(r.ToJsonString()), default);
            }
        });
        // Two anonymous pipe pairs: bytes written to firefoxOut arrive on relayIn, and bytes the
        // relay writes to relayOut arrive on firefoxIn.
        using var firefoxOut = new AnonymousPipeServerStream(PipeDirection.Out);
        using var relayIn = new AnonymousPipeClientStream(PipeDirection.In, firefoxOut.ClientSafePipeHandle);
        using var firefoxIn = new AnonymousPipeServerStream(PipeDirection.In);
        using var relayOut = new AnonymousPipeClientStream(PipeDirection.Out, firefoxIn.ClientSafePipeHandle);
        Task relay = FirefoxBridge.RelayAsync(relayIn, relayOut, name);

        // Both frames are written before any reply is read, and the replies come back in request
        // order; the multibyte username checks that lengths are counted in bytes end to end.
        firefoxOut.Write(Frame("""{"id":1,"type":"save","username":"用户"}"""));
        firefoxOut.Write(Frame("""{"id":2,"type":"match"}"""));
        Assert.Equal("用户!", (string?)ReadFrame(firefoxIn)["echo"]);
        JsonObject second = ReadFrame(firefoxIn);
        Assert.Equal(2, (int)second["id"]!);
        firefoxOut.Dispose(); // Firefox closes the port: the relay ends
        // WaitAsync turns a hang into a TimeoutException after 10 seconds; app finishing shows
        // that the relay also closed its pipe to the app.
        await relay.WaitAsync(TimeSpan.FromSeconds(10));
        await app.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RelayAnswersUnavailableWhenNothingListens()
    {
        // No server listens under this unique name, so the relay cannot connect; the input holds
        // one frame and then ends, which lets RelayAsync return.
        var input = new MemoryStream(Frame("""{"id":"a7","type":"match","url":"https://example.com"}"""));
        var output = new MemoryStream();
        await FirefoxBridge.RelayAsync(input, output, "LorbeLia.test.none." + Guid.NewGuid().ToString("N"));
        output.Position = 0;
        // Rewinding to 0 lets ReadFrame see what the relay wrote; the reply carries the request's
        // string id unchanged.
        JsonObject reply = ReadFrame(output);
        Assert.Equal("a7", (string?)reply["id"]);
        Assert.False((bool)reply["ok"]!);
        Assert.Equal("unavailable", (string?)reply["error"]);
    }

    [Fact]
    public async Task OversizedFrameIsRefused()
    {
        // 2 << 20 is 2,097,152; the stream holds only the four prefix bytes, so the refusal rests
        // on the declared size alone.
        var s = new MemoryStream(BitConverter.GetBytes((uint)(2 << 20)));
        await Assert.ThrowsAsync<InvalidDataException>(() => FirefoxBridge.ReadFrameAsync(s, default));
    }

    /// <summary>
    /// A page on a subdomain of the entry's host matches, and entries with no scheme or a www
    /// prefix on either side are accepted. These fail: a suffix not on a label boundary, the entry
    /// host as a prefix of the page host, an entry more specific than the page, a non-web scheme
    /// and an empty URL.
    /// </summary>
    [Theory]
    [InlineData("login.example.com", "https://example.com/sign-in", true)]
    [InlineData("example.com", "www.example.com", true)]
    [InlineData("www.example.com", "http://example.com", true)]
    [InlineData("badexample.com", "example.com", false)]
    [InlineData("example.com.evil.net", "https://example.com", false)]
    [InlineData("example.com", "https://login.example.com", false)]
    [InlineData("example.com", "ftp://example.com", false)]
    [InlineData("example.com", "", false)]
    public void LoginBelongsToItsSiteOnly(string page, string entryUrl, bool expected) =>
        Assert.Equal(expected, FirefoxBridge.LoginMatches(page, entryUrl));
}
