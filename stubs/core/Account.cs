// Replaces the Moon SSO sign-in service that the native core talks to (CORE-PROTOCOL §1.3) with a
// plain stand-in: account.login hands out an authorization URL on sso.lunar-auth.example and, a
// moment later, counts the local user as signed in (nothing is sent anywhere). The session is kept
// in <data_dir>/account.bin, sealed under a key derived from the device key; one that cannot be
// read is reported as error "session_storage" until account.logout removes it.
// Wire shapes: see the table at the top of Sync.cs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    const int AuthorizeDelayMs = 1500;
    static string? _authState;
    static Timer? _authTimer;

    static readonly bool AccountArea = AccountInit();

    static bool AccountInit()
    {
        Stopping += EndAuthorization;
        return Area(("account.status", AccountStatus), ("account.login", AccountLogin),
            ("account.cancel", _ => { EndAuthorization(); Emit("account.changed"); return null; }),
            ("account.logout", AccountLogout));
    }

    static string AccountPath => Path.Combine(DataDir, "account.bin");

    /// <summary>The saved session: null when signed out; throws CryptographicException or JsonException when unreadable.</summary>
    static JsonObject? Session()
    {
        if (!File.Exists(AccountPath)) return null;
        var plain = Unseal(SubKey("account"), File.ReadAllBytes(AccountPath), "account");
        return JsonNode.Parse(plain) as JsonObject ?? throw new CryptographicException("session is not an object");
    }

    /// <summary>The signed-in account name, as the sync store and the relay know it; SYNC_SIGN_IN otherwise.</summary>
    internal static string SignedInAccount()
    {
        try
        {
            if (Session() is { } s && Str(s, "username") is { Length: > 0 } u) return u;
        }
        catch (Exception e) when (e is CryptographicException or System.Text.Json.JsonException) { }
        throw new CoreError("SYNC_SIGN_IN", "not signed in");
    }

    internal static string SignedInAccountOrNone()
    {
        try { return SignedInAccount(); }
        catch (CoreError) { return ""; }
    }

    static JsonNode AccountStatus(JsonObject _)
    {
        JsonObject? s;
        try { s = Session(); }
        catch (Exception e) when (e is CryptographicException or System.Text.Json.JsonException)
        {
            return new JsonObject { ["state"] = "signed_out", ["name"] = "", ["username"] = "", ["error"] = "session_storage" };
        }
        var state = s is not null ? "signed_in" : _authState is not null ? "authorizing" : "signed_out";
        return new JsonObject
        {
            ["state"] = state, ["name"] = s is null ? "" : Str(s, "name"), ["username"] = s is null ? "" : Str(s, "username"),
            ["error"] = "",
        };
    }

    static JsonNode AccountLogin(JsonObject _)
    {
        // An unreadable session is replaced when the new sign-in completes.
        try { if (Session() is not null) throw Bad("already signed in"); }
        catch (Exception e) when (e is CryptographicException or System.Text.Json.JsonException) { }
        EndAuthorization();
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _authState = state;
        // The stand-in authorizes by itself once the browser had a moment to open the page.
        _authTimer = new Timer(_ => CompleteAuthorization(state), null, AuthorizeDelayMs, Timeout.Infinite);
        Emit("account.changed");
        return new JsonObject
        {
            ["authorization_url"] = "https://sso.lunar-auth.example/oauth2/authorize?response_type=code&client_id=lorbelia-desktop&state=" + state,
        };
    }

    static void CompleteAuthorization(string state)
    {
        lock (Gate)
        {
            if (!_started || _authState != state) return;
            EndAuthorization();
            var user = Environment.UserName;
            var session = new JsonObject { ["username"] = user, ["name"] = user, ["signed_in_at"] = Now() };
            try { File.WriteAllBytes(AccountPath, Seal(SubKey("account"), Encoding.UTF8.GetBytes(session.ToJsonString()), "account")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // stays signed out
            Emit("account.changed");
        }
    }

    static void EndAuthorization()
    {
        _authTimer?.Dispose();
        (_authTimer, _authState) = (null, null);
    }

    static JsonNode? AccountLogout(JsonObject _)
    {
        EndAuthorization();
        File.Delete(AccountPath);
        Emit("account.changed");
        return null;
    }

    // ── sealing small local and store files: nonce (12) | tag (16) | AES-256-GCM ciphertext ──

    /// <summary>A 32-byte key for one purpose, derived from the device key.</summary>
    internal static byte[] SubKey(string purpose)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, DeviceKey, 32, info: Encoding.UTF8.GetBytes("lorbelia " + purpose));

    internal static byte[] Seal(byte[] key, byte[] plain, string aad)
    {
        var box = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(box.AsSpan(0, 12), plain, box.AsSpan(28), box.AsSpan(12, 16), Encoding.UTF8.GetBytes(aad));
        return box;
    }

    /// <summary>Opens a sealed box; a wrong key or a damaged box throws CryptographicException.</summary>
    internal static byte[] Unseal(byte[] key, byte[] box, string aad)
    {
        if (box.Length < 28) throw new CryptographicException("sealed data is truncated");
        var plain = new byte[box.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(box.AsSpan(0, 12), box.AsSpan(28), box.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }
}
