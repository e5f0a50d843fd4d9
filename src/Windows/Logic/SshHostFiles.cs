/*
 * Reads and writes OpenSSH client settings kept under one .ssh folder: one host-<alias>.conf per
 * alias in lorbelia/hosts, public keys in lorbelia/keys, and an Include line in the main config
 * that pulls the host files in. Reads refuse reparse points, files over 2 MiB and invalid UTF-8.
 * PlanTakeover works out, without writing anything, how existing Host blocks and global
 * IdentityFile lines must change so an alias stops inheriting those identities. Change then writes
 * host files, keys and such a plan, and before each write it checks the file still holds the text
 * it was read with. Callers get a Change from Begin, write through it, call Commit, then Dispose;
 * disposing without Commit reverts each recorded write in reverse order.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace LorbeLia.Windows.Logic;

public sealed class SshHostFiles(string sshFolder)
{
    /// <summary>
    /// A file counts as managed only when this exact line, followed by LF, opens it; a leading BOM
    /// or a CR before the LF makes IsManaged false and makes Set refuse to overwrite the file.
    /// </summary>
    const string Marker = "# Managed by LorbeLia";
    const int MaxConfigBytes = 2097152;
    private readonly string _folder =  sshFolder;
    private string HostsFolder => Path.Combine(_folder, "lorbelia", "hosts");
    public string Include => "Include " + Quote(Slash(HostsFolder) + "/*.conf");
    private static string Quote(string value) => '"' + value + '"';
    /// <summary>
    /// The forward-slash form is what Set writes as IdentityFile and what Identity compares
    /// against.
    /// </summary>
    public string PublicPath(string id) => Slash(Path.Combine(_folder, "lorbelia", "keys", id + ".pub"));
    private static string Slash(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Drops the five-character "host-" prefix from each file name; HostFile lower-cases aliases,
    /// so the returned aliases are lower-case, and files without the marker are left out.
    /// </summary>
    public IReadOnlyList<string> ManagedAliases() =>
        Directory.Exists(HostsFolder)
            ? [.. Directory.GetFiles(HostsFolder, "host-*.conf").Select(p => Path.GetFileNameWithoutExtension(p)[5..]).Where(a => SshHostForm.IsAlias(a) && IsManaged(a)).Order(StringComparer.OrdinalIgnoreCase)]
            : [];
    /// <summary>
    /// Aliases that differ only in case map to the same file.
    /// </summary>
    private string HostFile(string alias) =>
        SshHostForm.IsAlias(alias)
            ? Path.Combine(HostsFolder, "host-" + alias.ToLowerInvariant() + ".conf")
            : throw new ArgumentException("无效的 SSH 别名。");
    public bool IsManaged(string alias) => Read(HostFile(alias))?.StartsWith(Marker + "\n", StringComparison.Ordinal) == true;
    /// <summary>
    /// Returns null unless the file is managed, its IdentityFile equals this folder's
    /// lorbelia/keys/&lt;id&gt;.pub path ignoring case, the id is 32 lower-case hex digits and the
    /// IdentityAgent value passes ValidPipe.
    /// </summary>
    public SshManagedIdentity? Identity(string alias)
    {
        var document = Read(HostFile(alias));
        if (document?.StartsWith(Marker + "\n", StringComparison.Ordinal) != true) return null;
        var effective = SshEffectiveHost.Split(document);
        var key = effective.First("IdentityFile");
        if (!key.EndsWith(".pub", StringComparison.OrdinalIgnoreCase)) return null;
        var id = Path.GetFileNameWithoutExtension(key);
        if (!key.Equals(PublicPath(id), StringComparison.OrdinalIgnoreCase)) return null;
        var pipe = effective.First("IdentityAgent");
        return Id.IsMatch(id) && ValidPipe(pipe) ? new SshManagedIdentity(id, pipe) : null;
    }
    public Change Begin() => new(this);
    /// <summary>
    /// activeBlocks give 1-based header lines of Host blocks that apply to the alias; the result
    /// holds each touched file's text before and after, and nothing is written here.
    /// </summary>
    public Takeover PlanTakeover(string alias, IEnumerable<SourceBlock> activeBlocks)
    {
        if (!SshHostForm.IsAlias(alias)) throw new ArgumentException("无效的 SSH 别名。");
        var edits = new List<FileEdit>();
        var mainConfig = Path.GetFullPath(Path.Combine(_folder, "config"));
        var found = false;
        foreach (var block in activeBlocks.Append(new SourceBlock(mainConfig, 0)).GroupBy(b => Path.GetFullPath(b.File), StringComparer.OrdinalIgnoreCase))
        {
            if (!IsUnderSshFolder(block.Key)) continue;
            var before = Read(block.Key) ?? throw new IOException("原 SSH 配置文件已不存在。");
            var lines = before.Split('\n').ToList();
            // Working from the bottom up keeps the indices of earlier headers valid while lines
            // are inserted below them.
            foreach (var index in block.Select(b => b.Line - 1).Distinct().OrderDescending())
            {
                if (index < 0 || index >= lines.Count) continue;
                var match = HostHeader.Match(lines[index]);
                if (!match.Success) continue;
                var patterns = match.Groups["patterns"].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim('"')).ToArray();
                var containsTarget = patterns.Contains(alias, StringComparer.OrdinalIgnoreCase);
                found |= containsTarget;
                // A block naming only other explicit hosts cannot apply to the alias; a wildcard
                // block might, so it is examined.
                if (!containsTarget && !patterns.Any(n => n.Contains('*') || n.Contains('?'))) continue;
                var end = index + 1;
                while (end < lines.Count && !Section.IsMatch(lines[end].TrimEnd('\r'))) end++;
                var scoped = lines.GetRange(index + 1, end - index - 1);
                var kept = scoped.Where(line => !IdentityOption.IsMatch(line.TrimEnd('\r'))).ToList();
                // A block with no IdentityFile or CertificateFile lines is left as it is.
                if (kept.Count == scoped.Count) continue;
                // Only plain names, wildcards and negations are rewritten; anything else, such as
                // a quoted pattern with spaces, aborts the whole plan.
                if (patterns.Any(n => !SimplePattern.IsMatch(n))) throw new IOException("这个 SSH 别名使用了无法安全编辑的 Host 写法。");
                // A block naming only the alias just loses its identity lines in place.
                if (patterns.All(n => n.Equals(alias, StringComparison.OrdinalIgnoreCase))) { lines.RemoveRange(index + 1, scoped.Count); lines.InsertRange(index + 1, kept); continue; }
                var eol = lines[index].EndsWith('\r') ? "\r" : "";
                // With alias web and header "Host * # all", the patterns text is "* ", so " !web"
                // goes after the "*" to give "Host * !web # all", and a "Host web" block holding
                // the other kept lines is inserted above it.
                var position = match.Groups["patterns"].Index + match.Groups["patterns"].Value.TrimEnd().Length;
                lines[index] = lines[index].Insert(position, " !" + alias);
                lines.InsertRange(index, ["Host " + alias + eol, .. kept]);
            }
            if (block.Key.Equals(mainConfig, StringComparison.OrdinalIgnoreCase))
            {
                // Finds existing four-line groups (marker, Match rule, identity line, "Match all")
                // and adds ",!alias" to the rule, e.g. "Match originalhost *,!a" becomes "Match
                // originalhost *,!a,!web"; the slice keeps any trailing CR.
                for (var i = 0; i + 3 < lines.Count; i++)
                {
                    if (lines[i].TrimStart('\uFEFF').TrimEnd('\r') != SharedIdentityMarker ||
                        !IdentityOption.IsMatch(lines[i + 2].TrimEnd('\r')) || lines[i + 3].TrimEnd('\r') != "Match all") continue;
                    var rule = lines[i + 1].TrimEnd('\r');
                    if (!SharedIdentityRule.IsMatch(rule)) continue;
                    if (rule.Split(',').Contains("!" + alias, StringComparer.OrdinalIgnoreCase)) continue;
                    lines[i + 1] = rule + ",!" + alias + lines[i + 1][rule.Length..];
                }
                // Identity lines before the first Host or Match section are global; each is
                // wrapped as marker, "Match originalhost *,!alias", the line, then "Match all", so
                // it no longer applies to the alias while later global options still apply to
                // every host.
                var firstSection = lines.FindIndex(line => Section.IsMatch(line.TrimStart('\uFEFF').TrimEnd('\r')));
                if (firstSection < 0) firstSection = lines.Count;
                for (var i = firstSection - 1; i >= 0; i--)
                {
                    var indexedLine = lines[i].TrimStart('\uFEFF');
                    if (!IdentityOption.IsMatch(indexedLine.TrimEnd('\r'))) continue;
                    var eol = indexedLine.EndsWith('\r') ? "\r" : "";
                    // A BOM on the wrapped line moves to the marker, which becomes the new first
                    // line.
                    var bom = lines[i].StartsWith('\uFEFF') ? "\uFEFF" : "";
                    lines[i] = indexedLine;
                    lines.Insert(i + 1, "Match all" + eol);
                    lines.Insert(i, "Match originalhost *,!" + alias + eol);
                    lines.Insert(i, bom + SharedIdentityMarker + eol);
                }
            }
            var after = string.Join("\n", lines);
            // The main config is always in the plan, even unchanged, so ApplyTakeover backs it up
            // and verifies it has not changed.
            if (after != before || block.Key.Equals(mainConfig, StringComparison.OrdinalIgnoreCase)) edits.Add(new FileEdit(block.Key, before, after));
        }
        // Fails when no header names the alias explicitly, even if wildcard blocks were rewritten.
        if (!found) throw new IOException("找不到可安全接管的明确 Host 别名。请检查 ~/.ssh 或使用新别名。");
        return new Takeover(edits);
    }
    /// <summary>
    /// Returns false for paths outside the .ssh folder or equal to it, and throws if the path or
    /// any existing folder up to and including the root is a reparse point.
    /// </summary>
    private bool IsUnderSshFolder(string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_folder));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        var current = path;
        while (current.Length >= root.Length)
        {
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("SSH 配置指向符号链接。请在其原始文件中管理该配置。");
            if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
            current = Path.GetDirectoryName(current)!;
        }
        return true;
    }
    // Off Windows the core's agent is a Unix socket; its absolute path may hold no quote,
    // backslash, control character, % or $, which OpenSSH would read as quoting or expansion.
    public static bool ValidPipe(string path) => AgentPipe.IsMatch(path) || !OperatingSystem.IsWindows() && AgentSocket.IsMatch(path);
    public static bool ValidId(string value) => Id.IsMatch(value);
    /// <summary>
    /// Returns null for a missing file.
    /// </summary>
    private static string? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var info = new FileInfo(path);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("SSH 配置指向符号链接。请在其原始文件中管理该配置。");
        if (info.Length > MaxConfigBytes) throw new IOException("SSH 配置文件过大。");
        // The decoder throws on invalid UTF-8, and GetString keeps a leading BOM as U+FEFF, which
        // is why callers trim that character.
        return new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
    }
    /// <summary>
    /// A null value deletes the file; otherwise the text goes to a uniquely named sibling file
    /// first, which then replaces the target.
    /// </summary>
    private static void Replace(string path, string? value)
    {
        if (value is null) { File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".lorbelia-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, value, new UTF8Encoding(false));
            if (OperatingSystem.IsWindows())
            {
                // An existing file is swapped in place with File.Replace; a new file first gets an
                // ACL that grants full control only to the current user and blocks inherited
                // rules.
                if (File.Exists(path)) { File.Replace(temporary, path, null); return; }
                else
                {
                    using var owner = WindowsIdentity.GetCurrent();
                    var security = new FileSecurity();
                    security.SetOwner(owner.User!);
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new FileSystemAccessRule(owner.User!, FileSystemRights.FullControl, AccessControlType.Allow));
                    new FileInfo(temporary).SetAccessControl(security);
                }
            }
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }
    /// <summary>
    /// Matches a whole line such as "Match originalhost *,!a,!web": one or more negated names, each
    /// 1 to 63 characters.
    /// </summary>
    static readonly Regex SharedIdentityRule = new(@"\AMatch originalhost \*(?:,![A-Za-z0-9_][A-Za-z0-9._-]{0,62})+\z", RegexOptions.CultureInvariant);
    const string SharedIdentityMarker = "# LorbeLia: keep this identity for other aliases";
    const string SharedIdentityMatch = "Match originalhost *";
    static readonly Regex Id = new(@"\A[0-9a-f]{32}\z", RegexOptions.CultureInvariant);
    static readonly Regex AgentPipe = new(@"\A\\\\\.\\pipe\\[A-Za-z0-9._-]+\z", RegexOptions.CultureInvariant);
    static readonly Regex AgentSocket = new(@"\A(?:/[^/\x00-\x1f""\\%$]+)+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts "Host a b" or "host=a b"; the patterns group stops before a '#' comment or the line
    /// end.
    /// </summary>
    static readonly Regex HostHeader = new(@"^[ \t]*host(?:[ \t]*=[ \t]*|[ \t]+)(?<patterns>[^#\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex SimplePattern = new(@"\A!?[A-Za-z0-9_.*?%-]+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// A Host or Match keyword starts a new section, which ends the previous block's scope.
    /// </summary>
    static readonly Regex Section = new(@"^[ \t]*(?:host|match)(?:[ \t=]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex IdentityOption = new(@"^[ \t]*(?:identityfile|certificatefile)(?:[ \t=]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public sealed record SourceBlock(string File, int Line);
    public sealed record FileEdit(string Path, string Before, string After);
    public sealed record Takeover(IReadOnlyList<FileEdit> Edits);
    /// <summary>
    /// Every write goes through Write, which records it so Dispose can undo it unless Commit was
    /// called.
    /// </summary>
    public sealed class Change(SshHostFiles files) : IDisposable
    {
        private SshHostFiles _files = files;
        private readonly List<(string Path, string Before, string After)> _changes = [];
        private bool _committed;
        /// <summary>
        /// Throws without writing the host file if the alias's file exists but is not managed;
        /// after writing it, prepends the Include to the main config if it is not there yet.
        /// </summary>
        public void Set(SshHostForm host, SshManagedIdentity? key, string? publicKey = null, bool takeOver = false)
        {
            SshHostForm.Check(host);
            var file = _files.HostFile(host.Alias);
            var previous = Read(file);
            if (previous is not null && !previous.StartsWith(Marker + "\n", StringComparison.Ordinal))
                throw new IOException("此别名的配置文件不是由 LorbeLia 管理的。");
            List<string> lines = [Marker, "Host " + host.Alias, "  HostName " + host.Host, "  User " + host.User, "  Port " + host.Port.ToString(CultureInfo.InvariantCulture)];
            if (host.Jump.Length > 0) lines.Add("  ProxyJump " + host.Jump);
            if (host.HostKeyAlias.Length > 0) lines.Add("  HostKeyAlias " + host.HostKeyAlias);
            if (key is not null)
            {
                if (!ValidId(key.PublicId) || !ValidPipe(key.Pipe)) throw new ArgumentException("无效的 SSH Agent 配置。");
                if (publicKey is not null) WritePublicKey(key.PublicId, publicKey);
                lines.Add("  IdentityFile " + Quote(_files.PublicPath(key.PublicId)));
                lines.Add("  IdentitiesOnly yes");
                // The public-key-only lines are added on takeover and kept on later saves when the
                // previous file already had them together.
                if (takeOver || previous?.Contains("  PubkeyAuthentication yes\n  PreferredAuthentications publickey\n", StringComparison.Ordinal) == true)
                {
                    lines.Add("  PubkeyAuthentication yes");
                    lines.Add("  PreferredAuthentications publickey");
                }
                // Backslashes are doubled inside the quotes, so \\.\pipe\x is written as
                // "\\\\.\\pipe\\x".
                lines.Add("  IdentityAgent \"" + key.Pipe.Replace("\\", "\\\\") + "\"");
            }
            Write(file, previous, string.Join("\n", lines) + "\n");
            var mainConfig = Path.Combine(_files._folder, "config");
            var main = Read(mainConfig);
            // The Include line is prepended, after any BOM, only when no line, trimmed of a BOM and
            // whitespace, equals it exactly.
            if (main?.Split('\n').Any(line => line.TrimStart('\uFEFF').Trim() == _files.Include) != true)
            {
                var bom = main?.StartsWith('\uFEFF') == true ? "\uFEFF" : "";
                // The Include goes after any BOM, at the very top, and the main config is created
                // if missing.
                Write(mainConfig, main, bom + _files.Include + "\n" + (main ?? "")[bom.Length..]);
            }
        }

        /// <summary>
        /// Trailing whitespace is replaced by a single LF; an identical existing file is a no-op,
        /// while different content throws instead of being overwritten.
        /// </summary>
        public void WritePublicKey(string id, string publicKey)
        {
            if (!ValidId(id)) throw new ArgumentException("无效的 SSH 公钥标识。");
            var path = _files.PublicPath(id);
            var wanted = publicKey.TrimEnd() + "\n";
            var current = Read(path);
            if (current is not null && current != wanted) throw new IOException("已存在不匹配的 SSH 公钥文件。");
            Write(path, current, wanted);
        }
        /// <summary>
        /// Fails before writing if any file differs from the plan's Before text. Every file is
        /// backed up first, then each edit is applied; the returned folder holds the backups.
        /// </summary>
        public string ApplyTakeover(Takeover plan)
        {
            if (plan.Edits.Any(e => Read(e.Path) != e.Before)) throw new IOException("SSH 配置在验证期间已修改，请重新选择原别名。");
            // The folder name is a UTC timestamp plus eight hex digits, so two takeovers in the
            // same second still get distinct folders.
            var root = Path.Combine(_files._folder, "lorbelia", "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8]);
            foreach (var edit in plan.Edits)
            {
                var backup = Path.Combine(root, Path.GetRelativePath(_files._folder, edit.Path) + ".bak");
                if (!_files.IsUnderSshFolder(Path.GetFullPath(backup))) throw new IOException("SSH 配置备份路径无效。");
                // Backups are not recorded in _changes, so a rollback leaves them in place.
                Replace(backup, edit.Before);
            }
            foreach (var edit in plan.Edits) Write(edit.Path, edit.Before, edit.After);
            return root;
        }
        /// <summary>
        /// Writes nothing when the text is unchanged; otherwise the file must still hold before
        /// (null means absent), or it throws.
        /// </summary>
        private void Write(string path, string? before, string after)
        {
            if (before == after) return;
            if (Read(path) != before) throw new IOException("SSH 配置已被另一个程序修改，请重试。");
            Replace(path, after);
            _changes.Add((path, before, after));
        }
        public void Commit() => _committed = true;
        public void Dispose()
        {
            if (_committed) return;
            IOException? rollback = null;
            // Undoing newest first restores each file's earliest recorded state when one path was
            // written more than once.
            for (var i = _changes.Count - 1; i >= 0; i--)
            {
                var change = _changes[i];
                try
                {
                    var current = Read(change.Path);
                    // A file still holding this write's text is restored, and a null Before
                    // deletes a newly created file; a file already at Before is skipped.
                    if (current == change.After) Replace(change.Path, change.Before);
                    else if (current != change.Before) throw new IOException("配置已被另一个程序修改。");
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                // Other entries are still reverted after a failure, and only the last error is
                // rethrown once the loop ends.
                rollback = new IOException("无法回退本机 SSH 配置，请检查 ~/.ssh/config。", error);
                }
            }
            if (rollback is not null) throw rollback;
        }
    }
}
