using System.Security.Cryptography;

namespace LorbeLia.Windows.Interop;

/// <summary>DPAPI for the current Windows user: only this user on this machine can unwrap.</summary>
public sealed class DpapiProtector : IKeyProtector
{
    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] wrapped) =>
        ProtectedData.Unprotect(wrapped, null, DataProtectionScope.CurrentUser);
}
