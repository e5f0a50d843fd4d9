using System.Security.Cryptography;
using LorbeLia.Windows.Interop;

namespace LorbeLia.Windows.Logic;

/// <summary>
/// The result of asking for the vault's encryption key.
/// </summary>
/// <param name="KeyBase64">The 32-byte key, base64-encoded for the core (`mp_open` takes the key as a base64 string; see `ffi.rs`).
/// It lives in managed memory for the rest of the process — unavoidable, since it is handed to Rust as
/// text over the C ABI, and hardware encryption (DPAPI) is what protects it at rest. It is never logged;
/// <see cref="Source"/> and <see cref="Warning"/> are all UI need ever see.</param>
/// <param name="Source">How the key is being held.</param>
/// <param name="Warning">Non-null when the key is usable but weaker than it should be — shown to the user rather than thrown,
/// because refusing to start over it would leave people locked out of a vault they can otherwise open.</param>
public sealed record KeyLoadResult(string KeyBase64, KeySource Source, string? Warning);

/// <summary>
/// Where the vault's encryption key comes from, in priority order.
///
/// 1. **The DPAPI-wrapped file.**
/// This is the normal Windows case. The key is encrypted by <see cref="IKeyProtector"/> and written as raw
/// bytes. It remains tied to the current Windows account. The user's app-data folder may be redirected or
/// restored to another profile; in that case DPAPI safely refuses to decrypt it.
///
/// 2. **A plaintext file left by macos/linux/CLI.** The same vault folder can be opened on another platform;
/// those builds keep the key as base64 text with nothing but permissions protecting it (`platform/DevKey.swift`).
/// It is read, then protected with DPAPI and given DPAPI as its format. If protecting it fails, the plaintext
/// file is kept in use and a warning is returned.
///
/// A protected key can become unreadable after a profile migration or disk change. The vault is then
/// <b>not</b> overwritten with a new key: doing so would make the existing database permanently
/// undecryptable. This is the same fail-closed rule as the Swift and Linux key stores.
/// </summary>
public sealed class DpapiKeyStore
{
    public const string FileName = "devkey.dpapi";
    /// <summary>Each store writes through a temp name of its own, so two loads at once never write,
    /// read back, move or delete each other's copy.</summary>
    private readonly string _tempSuffix = ".tmp." + Guid.NewGuid().ToString("N");

    private readonly IKeyProtector _protector;

    private readonly Func<byte[]> _random;

    /// <param name="random">Where a new key's bytes come from. Windows fills this from the system CSPRNG;
    /// a test substitutes fixed bytes and asserts they round-trip.</param>
    public DpapiKeyStore(IKeyProtector protector, Func<byte[]>? random = null)
    {
        _protector = protector;
        _random = random ?? (() => RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>
    /// Load the existing key, migrate a plaintext one, or create a fresh key. Fails closed when an existing
    /// protected key cannot be read or decrypted — the one case where overwriting it would lose data — or
    /// when a new key cannot be protected.
    /// </summary>
    public KeyLoadResult LoadOrCreate(string dataDir)
    {
        // Creating a directory that already exists does nothing, so this is safe to run on every
        // load.
        Directory.CreateDirectory(dataDir);

        var protectedPath = Path.Combine(dataDir, FileName);
        // Only this file name is looked for as a plaintext key; any other name in the folder is
        // ignored.
        var plaintextPath = Path.Combine(dataDir, "devkey.b64");

        // The protected file wins even when a plaintext key also exists. That plaintext key is
        // never used to replace or repair it.
        if (File.Exists(protectedPath))
        {
            // Throws DevKeyException rather than returning on any read, decrypt or size failure,
            // so nothing below can overwrite an existing protected key.
            var key = ReadProtected(protectedPath);

            // A plaintext file found next to a healthy protected key. A usable key is already in hand, so
            // a file that will not read, is the wrong size, or is already gone is not worth reporting.
            try
            {
                if (File.Exists(plaintextPath))
                {
                    var stale = TryReadPlain(plaintextPath);
                    if (stale is not null)
                    {
                        // The file is deleted only when it holds exactly the protected key. A
                        // plaintext file with a different key is left alone, because deleting it
                        // could lose a key nothing else holds.
                        if (CryptographicOperations.FixedTimeEquals(stale, key))
                        {
                            File.Delete(plaintextPath);
                        }
                        // The plaintext copy is no longer needed after the compare, so it is wiped
                        // whether or not the file was deleted.
                        CryptographicOperations.ZeroMemory(stale);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Left in place; the protected key is still usable.
            }

            // Done wipes key, so it must not be touched after this call; the same holds on every
            // return path.
            return Done(key, KeySource.Dpapi, warning: null);
        }

        if (File.Exists(plaintextPath))
        {
            // Convert a macOS/Linux/CLI plaintext key into this Windows user's DPAPI-protected file.
            //
            // Written as a temporary file and then `File.Move`d into place, so an interruption leaves
            // either the old plaintext key or a complete new one, never a torn file.
            var key = ReadPlain(plaintextPath);
            try
            {
                // If another load put the protected file in place meanwhile, the non-overwriting
                // move throws IOException, and this load reports the plaintext fallback.
                WriteProtected(protectedPath, key);
                try
                {
                    // The plaintext file is deleted only once the protected copy is in place. A
                    // failure earlier leaves it as the key's only copy.
                    File.Delete(plaintextPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The protected copy now exists, so the next start finds it and removes this.
                }

                return Done(key, KeySource.Migrated, warning: null);
            }
            catch (Exception ex) when (ex is not DevKeyException)
            {
                // Still usable, but the key is sitting in plaintext, which is the bug DPAPI exists to fix. Say
                // so rather than silently carrying on: the user may be able to do something about it (move the
                // folder somewhere they can protect), and a vault that quietly stopped being encrypted at rest
                // is exactly the kind of thing that otherwise goes unnoticed.
                //
                // The exception type is kept (not the message): a DPAPI failure can name the blocked path.
                SafeDelete(protectedPath + _tempSuffix);
                // Only the exception's type name goes into the warning. The key is still wiped by
                // Done.
                return Done(key, KeySource.PlaintextFallback,
                    $"数据库密钥尚未迁移到 DPAPI，已暂时继续使用旧的密钥文件。 ({ex.GetType().Name})");
            }
        }

        var created = _random();
        try
        {
            // Guards a substituted generator. DevKeyException passes the filter below unwrapped,
            // so the caller sees this message.
            if (created.Length != 32)
            {
                throw new DevKeyException("internal: wrong key size");
            }

            // Two loads can run at once on first launch, so two callers can reach here together.
            // Writing through a temp name with `File.Move(overwrite: false)` makes exactly one of them open
            // the vault and the other re-read it rather than each opening with their own random key —
            // which would leave the second one locked out of a vault just created under the first's.
            try
            {
                WriteProtected(protectedPath, created);
            }
            catch (IOException) when (File.Exists(protectedPath))
            {
                // The other caller's move won, so its key is the vault's key. KeySource is Dpapi
                // because this load did not create the file it returns. Its own temp copy is removed.
                SafeDelete(protectedPath + _tempSuffix);
                return Done(ReadProtected(protectedPath), KeySource.Dpapi, warning: null);
            }

            return Done(created, KeySource.Created, warning: null);
        }
        catch (Exception ex) when (ex is not DevKeyException)
        {
            // Do NOT fall back to plaintext for a brand-new key. Fail hard now and allow a future retry instead.
            SafeDelete(protectedPath + _tempSuffix);
            // A new key is never returned unprotected. The next start finds no protected file and
            // generates again.
            throw new DevKeyException(
                $"Cannot protect the new database key with Windows DPAPI: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes ownership of key and zeroes it. Example: 32 bytes become a 44-character base64 string.
    /// </summary>
    private static KeyLoadResult Done(byte[] key, KeySource source, string? warning)
    {
        var base64 = Convert.ToBase64String(key);
        CryptographicOperations.ZeroMemory(key);

        return new KeyLoadResult(base64, source, warning);
    }

    /// <summary>
    /// Reads and decrypts the protected key.
    ///
    /// Deliberately has no fall-back: DPAPI being unable to decrypt this file is the ordinary
    /// after-a-restore case, and silently replacing the key would turn a recoverable situation into a
    /// destroyed vault. Fail closed instead.
    /// </summary>
    private byte[] ReadProtected(string path)
    {
        byte[] wrapped;
        try
        {
            // A read failure is fatal here, rather than treated as no key, so an unreadable file
            // is never followed by creation of a new one.
            wrapped = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DevKeyException(
                $"{path} cannot be read ({ex.Message}); refusing to replace it.");
        }

        byte[] key;
        try
        {
            // Any exception from the protector counts as "cannot decrypt", including ones not
            // typed as CryptographicException.
            key = _protector.Unprotect(wrapped);
        }
        catch (Exception ex)
        {
            // The type is enough for the log and the user to act on; the message can carry a path under
            // the user's data folder.
            throw new DevKeyException(
                $"{path} cannot be decrypted for this Windows user ({ex.GetType().Name}); refusing to "
                + "replace it because the existing database could no longer be opened.");
        }

        // Checked after decryption, so a file that decrypts to the wrong length is rejected the
        // same way as one that does not decrypt.
        if (key.Length != 32)
        {
            // Decrypted fine, but is not 32 bytes — something else in this folder belongs there.
            CryptographicOperations.ZeroMemory(key);
            throw new DevKeyException(
                $"{path} does not contain a 32-byte key; refusing to replace it.");
        }

        return key;
    }

    /// <summary>Protect the key and persist it: temp file, then a non-overwriting move.</summary>
    private void WriteProtected(string path, byte[] key)
    {
        var temp = path + _tempSuffix;
        var wrapped = _protector.Protect(key);

        // The temp name is this store's own, so another load's write cannot replace it here.
        File.WriteAllBytes(temp, wrapped);

        // Prove the wrapped copy round-trips BEFORE it is moved to `path`.
        // If a buggy or fake protector ever returned ciphertext it could not reverse, the write fails now
        // rather than producing a "protected" vault no build can open.
        var readBack = _protector.Unprotect(File.ReadAllBytes(temp));

        var same = CryptographicOperations.FixedTimeEquals(readBack, key);
        // The decrypted copy is wiped as soon as the comparison result is taken.
        CryptographicOperations.ZeroMemory(readBack);

        if (!same)
        {
            throw new CryptographicException("DPAPI round trip returned a different key");
        }

        // `overwrite: false`: see LoadOrCreate — a file that appears here meanwhile must win rather than
        // be clobbered.
        File.Move(temp, path, overwrite: false);
    }

    private static byte[] ReadPlain(string path)
    {
        // Trimming accepts a trailing newline or spaces around the base64 text.
        var text = File.ReadAllText(path).Trim();
        byte[] key;
        try
        {
            key = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            throw Corrupt(path);
        }

        // 32 bytes is 44 base64 characters ending in one '='. Text that decodes to any other
        // length is rejected.
        if (key.Length != 32)
        {
            throw Corrupt(path);
        }

        return key;
    }

    /// <summary>
    /// Only DevKeyException is turned into null. An IOException reading the file still propagates,
    /// to the catch around the stale-file check.
    /// </summary>
    private static byte[]? TryReadPlain(string path)
    {
        try
        {
            return ReadPlain(path);
        }
        catch (DevKeyException)
        {
            return null;
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so calling this when no temp exists is
    /// harmless.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort only.
        }
    }

    private static DevKeyException Corrupt(string path)
        => new($"{path} is not a valid 32-byte base64 key; refusing to replace it " +
               "because the existing database could no longer be opened.");
}
