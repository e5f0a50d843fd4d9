/*
 * Sets up SSH host aliases whose keys live in the LorbeLia agent, by running the OpenSSH client
 * and editing config through SshHostFiles. SaveAliasAsync binds an alias to an existing key.
 * ProvisionAsync generates an ed25519 key and appends its public line to the remote
 * authorized_keys through an interactive login. It then records the server fingerprint, loads the
 * key, proves a publickey-only login and only then commits the managed host block. The
 * SshProvisionedHost it returns is what RevokePreviousAsync takes to delete the older key by
 * fingerprint. Every edit runs under one static EditLock, and file changes go through a
 * `_files.Begin()` edit that is committed only after OpenSSH's effective configuration has been
 * checked.
 */
using System.Text.RegularExpressions;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Services;

// Orchestrates first-use identity provisioning: a new key, the user's proof of
// an already-authorized path, a fingerprint-checked public-key append, and a
// clean managed OpenSSH host block.
internal sealed class SshHostSetupService(SshApi ssh, string sshFolder, string sshExe,
    bool useDefaultConfig = false)
{
    /// <summary>
    /// Uses the profile's .ssh folder and the platform's ssh binary, and passes true for
    /// useDefaultConfig so ClientArgs adds no -F and ssh reads its usual configuration.
    /// </summary>
    public static SshHostSetupService ForUser(SshApi ssh) => new SshHostSetupService(ssh,
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
        OperatingSystem.IsWindows() ? System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "System32", "OpenSSH", "ssh.exe") : UnixSsh(), true);

    // Off Windows the system's OpenSSH client is used: the first ssh on PATH.
    private static string UnixSsh() => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(System.IO.Path.PathSeparator).Where(System.IO.Path.IsPathFullyQualified)
        .Select(d => System.IO.Path.Combine(d, "ssh")).FirstOrDefault(System.IO.File.Exists)
        ?? "/usr/bin/ssh";

    private readonly SshHostFiles _files = new SshHostFiles(sshFolder);

    /// <summary>
    /// Merges managed aliases with targets parsed from the config, keeps valid aliases, and drops
    /// case-insensitive duplicates (Distinct keeps the first, so a managed "Web" wins over a
    /// configured "web"). It sorts the result and flags each alias by whether `_files` manages it.
    /// </summary>
    public async Task<IReadOnlyList<(string Alias, bool Managed)>> HostsAsync()
    {
        var configured = await Task.Run(() => ssh.ConfigTargets(
            System.IO.Path.Combine(sshFolder, "config")));
        return _files.ManagedAliases().Concat(configured.Targets.Select(t => t.Alias))
            .Where(SshHostForm.IsAlias).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(a => (a, _files.IsManaged(a)))
            .ToArray();
    }

    /// <summary>
    /// Each call takes a fresh snapshot; callers use it for the vault-unlocked check and for
    /// polling whether a key is loaded.
    /// </summary>
    public Task<SshKeyList> KeysAsync() => Task.Run(ssh.Keys);

    public async Task<SshHostForm> ReadAliasAsync(string alias)
    {
        if (!SshHostForm.IsAlias(alias)) throw new ArgumentException("无效的 SSH 别名。");
        // Reads the alias through `ssh -G`, so the form shows what OpenSSH would actually use,
        // including options inherited from other blocks.
        return (await EffectiveAsync(alias)).ToForm(alias);
    }

    public async Task SaveAliasAsync(SshHostForm form, SshKeyInfo? selectedKey)
    {
        // The semaphore is static, so saves, provisioning and revocation are serialized across
        // every instance in the process.
        await EditLock.WaitAsync();
        try
        {
            await ValidateAliasAsync(form);
            var previous = _files.Identity(form.Alias);
            // An alias already bound to a key may not silently move to another host, user, port or
            // HostKeyAlias compared with its current effective config.
            if (previous != null && selectedKey == null)
            {
                var current = await ReadAliasAsync(form.Alias);
                if (!SameEndpoint(form, current)) throw new InvalidOperationException(
                    "此别名已绑定密钥。更换服务器、账号或端口时请新建别名。");
            }
            // With no key selected, the existing binding (possibly null) is kept; choosing a key
            // requires the agent pipe to be listening.
            var identity = selectedKey == null ? previous : await IdentityAsync(selectedKey.EntryId);
            using var edit = _files.Begin();
            // Prefers the selected key's known public key, fetches it from the agent when that is
            // empty, and passes null when no key was chosen.
            edit.Set(form, identity, selectedKey?.PublicKey is {Length: > 0} known ? known
                : selectedKey == null ? null : await Task.Run(() =>
                    ssh.PublicKey(selectedKey.EntryId)));
            // Runs before Commit, so a mismatch found in OpenSSH's effective config throws and
            // leaves the edit uncommitted.
            await CheckEffectiveAsync(form, identity);
            edit.Commit();
        }
        finally { EditLock.Release(); }
    }

    public async Task<SshProvisionedHost> ProvisionAsync(SshHostForm form, string sourceAlias,
        Action<string> status, bool keepSourceAlias = false)
    {
        await EditLock.WaitAsync();
        // Failure-path state: newId is set once a key exists, installed once the remote append
        // succeeded, and backup once a takeover rewrote the original config.
        string? newId = null;
        var installed = false;
        var backup = "";
        try
        {
            // Keeping the source alias means the new managed block replaces that same alias, so
            // the two names must match case-insensitively.
            if (keepSourceAlias && !form.Alias.Equals(sourceAlias,
                StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("请先选择要沿用的原 SSH 别名。");
            await ValidateAliasAsync(form, keepSourceAlias);
            if (_files.Identity(form.Alias) != null) throw new InvalidOperationException(
                "该别名已经关联密钥。请为另一台服务器或账号创建新别名。");
            if (IsHostedGit(form)) throw new InvalidOperationException(
                "GitHub 和 Codeberg 的公钥需要在网页账户设置里添加。请使用「保存别名」关联已有密钥。");
            await ValidateBootstrapAsync(form, sourceAlias);
            // The takeover plan is worked out before any key is generated, so a config OpenSSH
            // cannot parse aborts with nothing created.
            var takeover = keepSourceAlias ? await PlanTakeoverAsync(sourceAlias) : null;

            var agent = await Task.Run(ssh.Status);
            if (!agent.Listening || !SshHostFiles.ValidPipe(agent.Pipe))
                throw new InvalidOperationException("请先启用 LorbeLia SSH 代理，并确保管道正在监听。");
            if (!(await KeysAsync()).VaultUnlocked)
                throw new InvalidOperationException("请先解锁密码库，再配置专属密钥。");

            status("正在生成只用于此服务器的密钥…");
            var key = await Task.Run(() => ssh.Generate("ed25519", 0, form.Alias, "", "", false));
            newId = key.Id;
            var identity = new SshManagedIdentity(key.Id, agent.Pipe);
            var auth = AuthorizedLine(key);

            status("请在打开的 OpenSSH 窗口确认主机指纹或输入登录密码。");
            // Opens a visible ssh window; it returns the server fingerprint seen and, if that
            // login itself used a public key, the fingerprint of the key the server accepted.
            var (fingerprint, oldKey) = await BootstrapAsync(form, sourceAlias, auth);
            installed = true;

            status("正在用新密钥单独验证登录…");
            await Task.Run(() =>
            {
                // Records the bootstrap's host fingerprint against the new key and enables it in
                // the agent, then waits until the agent reports it loaded.
                ssh.SetHosts(key.Id, new[] { fingerprint });
                ssh.SetAgent(key.Id, true);
            });
            await WaitForKeyAsync(key.Id);
            using var edit = _files.Begin();
            // For a takeover, the new key is first proven through the untouched source alias,
            // using an explicit identity file, agent and IdentitiesOnly so no other key is
            // offered. Only after that proof is the original config backed up and switched.
            if (takeover != null)
            {
                edit.WritePublicKey(key.Id, key.PublicKey);
                // Backslashes are doubled so OpenSSH's -o argument parsing keeps the Windows pipe
                // path intact.
                var agentOption = "IdentityAgent=" + identity.Pipe.Replace("\\", "\\\\");
                string[] proof = { "-i", _files.PublicPath(key.Id), "-o", agentOption,
                    "-o", "IdentitiesOnly=yes" };
                if (!await AuthenticateNewKeyAsync(sourceAlias, key.Fingerprint, "true", proof))
                    throw new System.IO.IOException(
                        "新密钥登录验证未通过，尚未切换原别名。");
                status("新密钥验证通过，正在备份并切换原别名…");
                backup = edit.ApplyTakeover(takeover);
            }
            edit.Set(form, identity, key.PublicKey, takeover != null);
            await CheckEffectiveAsync(form, identity);
            // The final login goes through the alias itself, so it proves the committed block and
            // the remote authorized_keys entry together.
            if (!await AuthenticateNewKeyAsync(form.Alias, key.Fingerprint))
                throw new System.IO.IOException((takeover == null
                    ? "新密钥登录验证未通过。" : "切换后的别名未能用新密钥登录。")
                    + "请检查服务器是否使用此账号的 ~/.ssh/authorized_keys。");
            edit.Commit();
            return new SshProvisionedHost(form, key.Fingerprint, oldKey, backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or CoreException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types reach here. The new key is disabled in the agent,
            // and a CoreException from that is swallowed so the original error is the one
            // reported.
            if (newId != null) { try { await Task.Run(() => ssh.SetAgent(newId, false)); }
                catch (CoreException) { } }
            // Once a key exists, the error is rewrapped to say the old authorization remains, the
            // key stays in the vault and the remote may hold its public line; the backup path is
            // appended if one was made.
            if (installed || newId != null)
                throw new System.IO.IOException(ex.Message
                    + "\n旧授权未被移除。本次生成的密钥保留在密码库中，远端可能已添加对应公钥。"
                    + (backup.Length > 0 ? "\n配置备份：" + backup : ""), ex);
            throw;
        }
        finally { EditLock.Release(); }
    }

    public async Task RevokePreviousAsync(SshProvisionedHost setup)
    {
        // Both fingerprints must be exact SHA256 strings and differ; an OldKey of "" from a
        // password bootstrap fails here, so nothing is revoked.
        if (!Fingerprint.IsMatch(setup.NewKey) || !Fingerprint.IsMatch(setup.OldKey)
            || setup.NewKey == setup.OldKey)
            throw new InvalidOperationException("没有可安全识别的旧公钥。");
        await EditLock.WaitAsync();
        try
        {
            var identity = _files.Identity(setup.Form.Alias) ?? throw new System.IO.IOException(
                "找不到已验证的别名配置。");
            await CheckEffectiveAsync(setup.Form, identity);
            // SingleOrDefault throws if the agent lists the id twice; the key must be present,
            // loaded and carry the expected fingerprint.
            var loaded = (await KeysAsync()).Keys.SingleOrDefault(k => k.EntryId ==
                identity.PublicId);
            if (loaded?.Fingerprint != setup.NewKey || !loaded.Loaded)
                throw new InvalidOperationException("请先解锁密码库，确保这把新密钥已加载。");
            // A plain login proves the new key still works before the revocation script runs over
            // the same publickey-only path.
            if (!await AuthenticateNewKeyAsync(setup.Form.Alias, setup.NewKey))
                throw new System.IO.IOException("无法再次用新密钥登录，旧授权尚未移除。");
            if (!await AuthenticateNewKeyAsync(setup.Form.Alias, setup.NewKey,
                    RevokeCommand(setup.OldKey, setup.NewKey)))
                throw new System.IO.IOException("服务器未确认撤销。请检查旧公钥是否还在授权文件中。");
        }
        finally { EditLock.Release(); }
    }

    // Public-key-only login through the alias's configuration; proof may add an
    // explicit identity file and agent for the key under test.
    private async Task<bool> AuthenticateNewKeyAsync(string alias, string expected,
        string command = "true", string[]? proof = null)
    {
        // SafeConnection comes first; -v feeds the diagnostics checked below, and BatchMode with
        // StrictHostKeyChecking=yes turns any prompt or unknown host key into failure. Proof
        // options go before "--", and the alias and remote command after.
        var args = SafeConnection.Concat(new[] { "-v", "-o", "BatchMode=yes",
            "-o", "StrictHostKeyChecking=yes", "-o", "PubkeyAuthentication=yes",
            "-o", "PreferredAuthentications=publickey" }).Concat(proof ?? Array.Empty<string>())
            .Concat(new[] { "--", alias, command }).ToArray();
        var (code, _, diag) = await SshEnvProbe.RunAsync(sshExe, ClientArgs(args));
        // Success needs exit code 0, a publickey authentication line, and the last accepted-key
        // fingerprint equal to expected, so a login that worked with a different key does not
        // count.
        return code == 0 && diag.Contains("using \"publickey\"", StringComparison.Ordinal)
            && AcceptedKey.Matches(diag).LastOrDefault()?.Groups[1].Value == expected;
    }

    // GitHub and Codeberg keys are added in the account's web settings, so no
    // shell bootstrap applies. Their supported path is saving and loading the
    // generated key without bootstrap.
    public static bool IsHostedGit(SshHostForm form)
    {
        // Strips a trailing dot and lower-cases, so "GitHub.com." is compared as "github.com".
        var host = form.Host.TrimEnd('.').ToLowerInvariant();
        return host is "github.com" or "ssh.github.com" or "codeberg.org"
            or "ssh.codeberg.org";
    }

    private async Task ValidateAliasAsync(SshHostForm form, bool keepSourceAlias = false)
    {
        SshHostForm.Check(form);
        if (!System.IO.File.Exists(sshExe)) throw new System.IO.IOException(
            OperatingSystem.IsWindows() ? "找不到 Windows OpenSSH 客户端。" : "找不到 OpenSSH 客户端（ssh）。");
        // Existing means an unmanaged alias of the same name. Taking over requires one, while a
        // fresh alias must not collide with one.
        var existing = (await HostsAsync()).Any(h => h.Alias.Equals(form.Alias,
            StringComparison.OrdinalIgnoreCase) && !h.Managed);
        if (keepSourceAlias && !existing)
            throw new InvalidOperationException("原 SSH 别名已变化，请重新选择。");
        if (existing && !keepSourceAlias)
            throw new InvalidOperationException(
                "同名别名由现有 SSH 配置管理。可在迁移时勾选「迁移后沿用原别名」。");
    }

    private async Task<SshHostFiles.Takeover> PlanTakeoverAsync(string alias)
    {
        // `-v -G` resolves without connecting, and its "line N: Applying options for" debug lines
        // reveal which config blocks matched the alias.
        var (code, _, diag) = await SshEnvProbe.RunAsync(sshExe, ClientArgs(
            new[] { "-v", "-G", "--", alias }));
        if (code != 0) throw new System.IO.IOException("OpenSSH 无法解析原别名的配置。");
        // Doubled backslashes in logged paths are undone, and line numbers are parsed
        // culture-invariantly.
        var blocks = AppliedHostBlock.Matches(diag).Select(m => new SshHostFiles.SourceBlock(
            m.Groups["path"].Value.Replace("\\\\", "\\"),
            int.Parse(m.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture)));
        return _files.PlanTakeover(alias, blocks);
    }

    private async Task<SshManagedIdentity> IdentityAsync(string id)
    {
        var status = await Task.Run(ssh.Status);
        if (!status.Listening || !SshHostFiles.ValidPipe(status.Pipe))
            throw new InvalidOperationException("请先启用 LorbeLia SSH 代理。");
        return new SshManagedIdentity(id, status.Pipe);
    }

    private async Task<SshEffectiveHost> EffectiveAsync(string alias)
    {
        // `-G` prints the fully resolved options without connecting; SshEffectiveHost.Split parses
        // that output.
        var (code, config, diag) = await SshEnvProbe.RunAsync(sshExe,
            ClientArgs(new[] { "-G", "--", alias }));
        if (code != 0) throw new System.IO.IOException("OpenSSH 无法解析当前配置，请检查 ~/.ssh/config。");
        return SshEffectiveHost.Split(config);
    }

    private async Task CheckEffectiveAsync(SshHostForm form, SshManagedIdentity? key)
    {
        var actual = await EffectiveAsync(form.Alias);
        // The endpoint and ProxyJump must match the form, otherwise an earlier Host or Match rule
        // is overriding the managed block.
        if (!SameEndpoint(form, actual.ToForm(form.Alias)) || !form.Jump.Equals(
            actual.Optional("proxyjump"), StringComparison.OrdinalIgnoreCase))
            throw new System.IO.IOException(
                "OpenSSH 的实际连接配置与表单不一致，可能存在更早匹配的 Host 或 Match 规则。");
        if (key == null) return;
        var identities = actual.Values("identityfile").ToArray();
        // With a key, OpenSSH must resolve IdentitiesOnly yes, the agent pipe, no real
        // certificate, and exactly one IdentityFile equal to the public-key path. A global
        // `IdentityFile ~/.ssh/id_rsa` would give two values and be rejected.
        if (actual.First("identitiesonly") != "yes" || !actual.First("identityagent")
            .Equals(key.Pipe, StringComparison.OrdinalIgnoreCase)
            || actual.Values("certificatefile").Any(cert => !cert.Equals("none",
                StringComparison.OrdinalIgnoreCase))
            || identities.Length != 1 || !identities[0].Replace('\\', '/')
                .Equals(_files.PublicPath(key.PublicId), StringComparison.OrdinalIgnoreCase))
            throw new System.IO.IOException(
                "此别名继承了其他 IdentityFile 或 IdentityAgent。请调整现有 SSH 配置后重试。");
    }

    /// <summary>
    /// Host and HostKeyAlias compare case-insensitively, User exactly and Port numerically; Jump is
    /// compared separately by callers.
    /// </summary>
    private static bool SameEndpoint(SshHostForm x, SshHostForm y) =>
        x.Host.Equals(y.Host, StringComparison.OrdinalIgnoreCase) && x.User == y.User
        && x.Port == y.Port && x.HostKeyAlias.Equals(y.HostKeyAlias,
            StringComparison.OrdinalIgnoreCase);

    private async Task ValidateBootstrapAsync(SshHostForm form, string source)
    {
        // An empty source means BootstrapAsync logs in directly to form.Host.
        if (source.Length == 0) return;
        if (!SshHostForm.IsAlias(source)) throw new ArgumentException("无效的登录来源别名。");
        var effective = await EffectiveAsync(source);
        var sourceForm = effective.ToForm(source);
        if (!SameEndpoint(form, sourceForm) || !form.Jump.Equals(
            sourceForm.Jump, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "登录来源的主机、账号、端口或跳板机与表单不同。请重新选取来源，或清空来源后直接登录。");
        // BootstrapAsync replaces the proxy with -J or ProxyCommand=none, so a source that depends
        // on ProxyCommand would not connect the same way.
        if (effective.Optional("proxycommand").Length > 0)
            throw new InvalidOperationException(
                "此来源使用自定义 ProxyCommand。请用 ProxyJump 别名或直接连接。");
    }

    private async Task<(string Fingerprint, string OldKey)> BootstrapAsync(SshHostForm form,
        string source, string publicKey)
    {
        // Diagnostics go to a temporary log rather than the terminal; with
        // StrictHostKeyChecking=ask the user decides on the host fingerprint.
        var log = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            $"lorbelia-ssh-{Guid.NewGuid():N}.log");
        try
        {
            // HostName, user and port are forced to the form's values even when a source alias is
            // the destination, so the source contributes only its other options, such as
            // credentials.
            var args = SafeConnection.Concat(new[] {
                "-v", "-E", log, "-o", "BatchMode=no", "-o", "StrictHostKeyChecking=ask",
                "-o", "HostName=" + form.Host, "-l", form.User, "-p"
            }).Concat(new[] { form.Port.ToString(
                System.Globalization.CultureInfo.InvariantCulture) }).ToList();
            if (form.Jump.Length > 0) { args.Add("-J"); args.Add(form.Jump); }
            else { args.Add("-o"); args.Add("ProxyCommand=none"); }
            if (form.HostKeyAlias.Length > 0)
            { args.Add("-o"); args.Add("HostKeyAlias=" + form.HostKeyAlias); }
            args.Add("--"); args.Add(source.Length > 0 ? source : form.Host);
            args.Add(InstallerCommand(publicKey));
            // UseShellExecute with a normal window gives the user a console for the password and
            // host-key prompts.
            var start = new System.Diagnostics.ProcessStartInfo(sshExe) {
                UseShellExecute = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal };
            foreach (string argument in ClientArgs(args)) start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start)
                ?? throw new System.IO.IOException("无法启动 OpenSSH 登录窗口。");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0 || !System.IO.File.Exists(log))
                throw new System.IO.IOException("旧凭据登录或公钥写入失败。如果打开了 SSH 窗口，请核对登录和服务器指纹。");
            // Logs larger than 256 KiB are refused before being read into memory.
            if (new System.IO.FileInfo(log).Length > 256 * 1024)
                throw new System.IO.IOException("OpenSSH 诊断过大，无法确认服务器指纹。");
            var diag = await System.IO.File.ReadAllTextAsync(log);
            // The server must show exactly one distinct host-key fingerprint; none or several
            // abort.
            var fingerprints = HostFingerprint.Matches(diag)
                .Select(m => m.Groups[1].Value).Distinct().ToArray();
            if (fingerprints.Length != 1) throw new System.IO.IOException(
                "无法从 OpenSSH 确认唯一的服务器指纹。");
            var accepted = AcceptedKey.Matches(diag).Select(m => m.Groups[1].Value).Distinct()
                .ToArray();
            // An old key is reported only if exactly one distinct key was accepted and publickey
            // was used; otherwise it is "", which later blocks revocation.
            var oldKey = accepted.Length == 1 && diag.Contains(
                "using \"publickey\"", StringComparison.Ordinal) ? accepted[0] : "";
            // The optional trailing '=' is dropped so the value matches the 43-character form the
            // Fingerprint pattern expects.
            return (fingerprints[0].TrimEnd('='), oldKey);
        }
        finally { System.IO.File.Delete(log); }
    }

    private string[] ClientArgs(IEnumerable<string> args)
    {
        // Without the default config, -F points at the folder's config or "none", which also makes
        // ssh skip the system-wide file.
        if (!useDefaultConfig) return new[] { "-F", File.Exists(Path.Combine(sshFolder,
            "config")) ? Path.Combine(sshFolder, "config") : "none" }.Concat(args).ToArray();
        return args.ToArray();
    }

    private static readonly System.Text.RegularExpressions.Regex HostFingerprint = new System.Text.RegularExpressions.Regex(
        @"^debug1: Server host key: \S+ (SHA256:[A-Za-z0-9+/]{43}=?)\s*$", RegexOptions.Multiline);
    private static readonly System.Text.RegularExpressions.Regex AcceptedKey = new System.Text.RegularExpressions.Regex(
        @"^debug1: Server accepts key: [^\r\n]*? (SHA256:[A-Za-z0-9+/]{43})(?:=)?(?:\s|$)", RegexOptions.Multiline);
    private static readonly Regex AppliedHostBlock = new Regex(
        @"^debug1: (?<path>.+) line (?<line>[0-9]+): Applying options for [^\r\n]+", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored with \A and \z, so only a bare fingerprint passes; this keeps quotes out of
    /// RevokeCommand's single-quoted strings.
    /// </summary>
    private static readonly Regex Fingerprint = new Regex(@"\ASHA256:[A-Za-z0-9+/]{43}\z");
    /// <summary>
    /// Accepts just the type and base64 body, with no comment field.
    /// </summary>
    private static readonly Regex Ed25519 = new Regex(@"\Assh-ed25519 [A-Za-z0-9+/]+={0,2}\z");
    private static readonly SemaphoreSlim EditLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Keeps the first two fields and replaces any comment with a LorbeLia tag, e.g. "ssh-ed25519
    /// AAAA… user@pc" becomes "ssh-ed25519 AAAA… LorbeLia-&lt;id&gt;". The pattern and ValidId
    /// checks keep single quotes out of InstallerCommand.
    /// </summary>
    private static string AuthorizedLine(SshStored key)
    {
        var parts = key.PublicKey.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = parts.Length >= 2 ? parts[0] + " " + parts[1] : "";
        if (!Ed25519.IsMatch(line) || !SshHostFiles.ValidId(key.Id))
            throw new System.IO.IOException("无法识别生成的 SSH 公钥。");
        return line + " LorbeLia-" + key.Id;
    }

    /// <summary>
    /// A remote POSIX script that aborts on any error and refuses a symlinked ~/.ssh or
    /// authorized_keys. It requires a regular file or creates an empty one, then appends the line
    /// only if an identical whole line is absent, so reruns do not duplicate it. The leading
    /// newline keeps it off an unterminated last line.
    /// </summary>
    internal static string InstallerCommand(string line) =>
        "set -eu; umask 077; d=\"$HOME/.ssh\"; f=\"$d/authorized_keys\"; " +
        "test ! -L \"$d\"; test ! -L \"$f\"; mkdir -p \"$d\"; " +
        "if test -e \"$f\"; then test -f \"$f\"; else : > \"$f\"; fi; " +
        "line='" + line + "'; " +
        "if ! grep -Fqx -- \"$line\" \"$f\"; then " +
        "printf '\\n%s\\n' \"$line\" >> \"$f\"; fi";
    /// <summary>
    /// Filters a private copy of authorized_keys by ssh-keygen fingerprint, dropping old-key lines
    /// and exiting nonzero unless a new-key line survives. It replaces the file only when something
    /// was removed and the original is unchanged since the copy. `|| test -n` also reads an
    /// unterminated final line, and the trap removes the temporary files.
    /// </summary>
    private static string RevokeCommand(string oldKey, string newKey) =>
        "set -eu; umask 077; command -v ssh-keygen >/dev/null; " +
        "d=\"$HOME/.ssh\"; f=\"$d/authorized_keys\"; test ! -L \"$d\"; " +
        "test ! -L \"$f\"; test -f \"$f\"; " +
        "src=$(mktemp \"$d/.lorbelia-src.XXXXXX\"); " +
        "trap 'rm -f \"$src\" \"${out:-}\"' EXIT; " +
        "out=$(mktemp \"$d/.lorbelia-out.XXXXXX\"); " +
        "cp -p \"$f\" \"$src\"; cp -p \"$src\" \"$out\"; kept=0; removed=0; " +
        "while IFS= read -r line || test -n \"$line\"; do " +
        "fp=$(printf '%s\\n' \"$line\" | ssh-keygen -lf - 2>/dev/null | awk 'NR == 1 {print $2}'); " +
        "if test \"$fp\" = '" + oldKey + "'; then removed=1; continue; fi; " +
        "if test \"$fp\" = '" + newKey + "'; then kept=1; fi; " +
        "printf '%s\\n' \"$line\"; done < \"$src\" > \"$out\"; " +
        "test \"$kept\" = 1; " +
        "if test \"$removed\" = 1; then cmp -s \"$f\" \"$src\"; mv -f \"$out\" \"$f\"; fi";

    private async Task WaitForKeyAsync(string id)
    {
        // Polls 20 times at 150 ms, so the agent has about three seconds to load the key.
        for (var i = 0; i < 20; i++)
        {
            if ((await KeysAsync()).Keys.Any(k => k.EntryId == id && k.Loaded)) return;
            await Task.Delay(150);
        }
        throw new System.IO.IOException("代理没有加载新密钥。请确认密码库保持解锁。");
    }
    /// <summary>
    /// Disables forwarding, local and remote commands, and connection sharing, so each verification
    /// opens its own connection and must authenticate itself; -n and -T keep stdin and the terminal
    /// out of it.
    /// </summary>
    private static readonly string[] SafeConnection =
    [
        "-n", "-T", "-o", "ForwardAgent=no", "-o", "ForwardX11=no",
        "-o", "ClearAllForwardings=yes", "-o", "PermitLocalCommand=no",
        "-o", "RemoteCommand=none", "-o", "ControlMaster=no", "-o", "ControlPath=none",
        "-o", "ControlPersist=no", "-o", "ConnectTimeout=8"
    ];
}
