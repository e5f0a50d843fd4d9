// Stands in for System.Security.Cryptography.ProtectedData (DPAPI, Windows) on Linux: AES-256-GCM
// under a random per-user key kept in the user's config folder ($XDG_CONFIG_HOME/LorbeLia-dpapi.key,
// ~/.config when unset, readable by the user only). A blob is nonce (12) | tag (16) | ciphertext;
// the optional entropy is authenticated with it. Both scopes use the per-user key.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0 }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static string KeyFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LorbeLia-dpapi.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(UserKey(create: true), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize),
            blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    /// <summary>Throws CryptographicException for a blob of another user, key or entropy.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(create: false), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey(bool create)
    {
        if (create && !File.Exists(KeyFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
            // Written aside, then moved in without replacing: when two processes race, the loser
            // drops its key and both read the winner's.
            string temp = KeyFile + "." + Guid.NewGuid().ToString("N");
            using (var file = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
                file.Write(RandomNumberGenerator.GetBytes(32));
            try { File.Move(temp, KeyFile); }
            catch (IOException) when (File.Exists(KeyFile)) { File.Delete(temp); }
        }
        try
        {
            byte[] key = File.ReadAllBytes(KeyFile);
            return key.Length == 32 ? key : throw new CryptographicException("The per-user key is damaged.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new CryptographicException("The per-user key cannot be read.", ex);
        }
    }
}
