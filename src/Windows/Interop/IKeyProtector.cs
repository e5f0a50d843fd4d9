namespace LorbeLia.Windows.Interop;

/// <summary>Wraps and unwraps the device key for the current user (DPAPI on Windows).</summary>
public interface IKeyProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] wrapped);
}
