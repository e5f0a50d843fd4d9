using System.Security.Cryptography;
using System.Text;
using LorbeLia.Windows.Interop;

namespace LorbeLia.Mac.Platform;

/// <summary>The device key (32 random bytes as hex, the core's sync_key_hex) kept as a generic
/// password in the login Keychain through /usr/bin/security, one item per data folder. Like
/// DpapiKeyStore it fails closed: an item that exists but cannot be read is never replaced.</summary>
static class MacKeyStore
{
    private const string Security = "/usr/bin/security";
    private const string Service = "LorbeLia";
    private const int ItemNotFound = 44; // errSecItemNotFound, the tool's exit status

    public static string LoadOrCreate(string dataDir)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir)));
        var account = "devkey-" + Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
        if (Find(account) is { } existing) return existing;
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Sent as a command on stdin (interactive mode) so the key never shows in a process list.
        // That mode's exit status says nothing about the command, so the item is read back; when
        // two first starts race, the item the Keychain kept wins.
        Run(["-i"], $"add-generic-password -a {account} -s {Service} -l {Service} -w {key}\n");
        return Find(account) ?? throw new DevKeyException("The device key could not be stored in the Keychain.");
    }

    private static string? Find(string account)
    {
        var (exit, output) = Run(["find-generic-password", "-a", account, "-s", Service, "-w"], null);
        if (exit == ItemNotFound) return null;
        var hex = output.Trim();
        if (exit != 0 || hex.Length != 64 || !hex.All(Uri.IsHexDigit))
            throw new DevKeyException($"The Keychain item {Service}/{account} cannot be read (security exit {exit}); " +
                "refusing to replace it because the existing database could no longer be opened.");
        return hex;
    }

    private static (int Exit, string Out) Run(string[] args, string? stdin)
    {
        try
        {
            var (exit, output, _) = MacTool.Run(Security, args, stdin);
            return (exit, output);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new DevKeyException("The Keychain tool cannot be started: " + ex.Message);
        }
    }
}
