// Replaces the sync server's device pairing (CORE-PROTOCOL §1.4) with one kept in the sync store:
// <account store>/pair.json holds the one pairing in progress,
//   {id, expires, state: waiting|compare|sent|cancelled, requester: {device, key}, approver: {device, key}, grant}.
// The new device (pair_start) publishes an ECDH P-256 key; an old device (pair_prepare) adds its own.
// Both then show the same 6-digit code, a hash of the id and both keys, so a swapped key shows
// another code. pair_approve {pin} checks the pin against that code (a wrong one ends the pairing)
// and leaves the sync key sealed under the ECDH secret; the new device's pair_status opens it, joins
// the cloud vault (a merge, as sync.enable join) and removes the pairing. A pairing lives 5 minutes.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

sealed class PairSession
{
    public string Id = "", Account = "";
    public bool Requester;
    public ECDiffieHellman Key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
}

static partial class Core
{
    const int PairTtlS = 300;
    static PairSession? _pair;

    static readonly bool PairingArea = Area(("sync.pair_start", PairStart), ("sync.pair_prepare", PairPrepare),
        ("sync.pair_status", PairStatus), ("sync.pair_approve", PairApprove), ("sync.pair_cancel", PairCancel));

    static void EndPairing()
    {
        _pair?.Key.Dispose();
        _pair = null;
    }

    static string PairPath(string dir) => Path.Combine(dir, "pair.json");

    static JsonObject? ReadPair(string dir)
    {
        try { return File.Exists(PairPath(dir)) ? JsonNode.Parse(File.ReadAllText(PairPath(dir))) as JsonObject : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static void WritePair(string dir, JsonObject pair)
    {
        File.WriteAllText(PairPath(dir) + ".tmp", pair.ToJsonString());
        File.Move(PairPath(dir) + ".tmp", PairPath(dir), true);
    }

    static bool Live(JsonObject? pair) => pair is not null && Long(pair, "expires") > Now() && Str(pair, "state") is "waiting" or "compare";
    static string Side(JsonObject pair, string side, string key) => pair[side] is JsonObject o ? Str(o, key) : "";
    static JsonObject PairReply(string state, string code = "", string device = "")
        => new() { ["state"] = state, ["code"] = code, ["device"] = device };
    static JsonObject Party(PairSession s)
        => new() { ["device"] = Str(Config, "device_name"), ["key"] = Convert.ToBase64String(s.Key.ExportSubjectPublicKeyInfo()) };

    static string PairCode(JsonObject pair)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes($"{Str(pair, "id")}\n{Side(pair, "requester", "key")}\n{Side(pair, "approver", "key")}"));
        return (BinaryPrimitives.ReadUInt32BigEndian(h) % 1_000_000).ToString("D6");
    }

    /// <summary>The key both sides derive from their ECDH secret, bound to the pairing id.</summary>
    static byte[] PairSecret(PairSession s, JsonObject pair, string peer)
    {
        using var other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Side(pair, peer, "key")), out _);
        return s.Key.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes("lorbelia pair " + s.Id), null);
    }

    static JsonNode PairStart(JsonObject _)
    {
        var account = SignedInAccount();
        V();
        if (LoadLink() is not null) throw new CoreError("PAIR_STATE", "this device already syncs");
        var dir = AccountStore(account);
        return WithStoreLock(dir, () =>
        {
            if (!File.Exists(Path.Combine(dir, "vault.sync"))) throw new CoreError("SYNC_MISSING", "no cloud vault for this account");
            var current = ReadPair(dir);
            if (Live(current) && Str(current!, "id") != _pair?.Id) throw new CoreError("PAIR_BUSY", "another pairing is in progress");
            EndPairing();
            var s = new PairSession { Id = NewId(), Account = account, Requester = true };
            WritePair(dir, new JsonObject { ["id"] = s.Id, ["expires"] = Now() + PairTtlS, ["state"] = "waiting", ["requester"] = Party(s) });
            _pair = s;
            return PairReply("waiting");
        });
    }

    static JsonNode PairPrepare(JsonObject _)
    {
        var account = SignedInAccount();
        Linked(account);
        V();
        var dir = AccountStore(account);
        return WithStoreLock(dir, () =>
        {
            var pair = ReadPair(dir);
            if (!Live(pair)) throw new CoreError("PAIR_MISSING", "no pairing is waiting");
            var id = Str(pair!, "id");
            if (Str(pair!, "state") == "compare")
                return _pair is { Requester: false } mine && mine.Id == id
                    ? PairReply("compare", PairCode(pair!), Side(pair!, "requester", "device"))
                    : throw new CoreError("PAIR_STATE", "another device is approving this pairing");
            EndPairing();
            var s = new PairSession { Id = id, Account = account };
            pair!["approver"] = Party(s);
            pair["state"] = "compare";
            WritePair(dir, pair);
            _pair = s;
            return PairReply("compare", PairCode(pair), Side(pair, "requester", "device"));
        });
    }

    static JsonNode PairStatus(JsonObject _)
    {
        if (_pair is not { } s) return PairReply("idle");
        var dir = AccountStore(s.Account);
        var pair = StoreIo(() => ReadPair(dir));
        if (pair is null || Str(pair, "id") != s.Id || Str(pair, "state") == "cancelled")
        {
            EndPairing();
            return PairReply("cancelled");
        }
        if (Long(pair, "expires") <= Now())
        {
            EndPairing();
            return PairReply("expired");
        }
        var peer = s.Requester ? "approver" : "requester";
        if (Side(pair, peer, "key").Length == 0) return PairReply("waiting");
        var (code, device) = (PairCode(pair), Side(pair, peer, "device"));
        if (!s.Requester || Str(pair, "grant").Length == 0) return PairReply("compare", code, device);
        // The old device approved: open the sync key, join the cloud vault, end the pairing.
        byte[] key;
        try { key = Unseal(PairSecret(s, pair, peer), Convert.FromBase64String(Str(pair, "grant")), "pair " + s.Id); }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            throw new CoreError("PAIR_INVALID", "the pairing grant does not open");
        }
        SyncWith(new SyncLink { Account = s.Account, Key = key }, V());
        StoreIo(() => { File.Delete(PairPath(dir)); return true; });
        EndPairing();
        return PairReply("connected", code, device);
    }

    static JsonNode PairApprove(JsonObject p)
    {
        if (_pair is not { Requester: false } s) throw new CoreError("PAIR_STATE", "no pairing to approve on this device");
        var link = Linked(SignedInAccount());
        V();
        var dir = AccountStore(s.Account);
        return WithStoreLock(dir, () =>
        {
            var pair = ReadPair(dir);
            if (!Live(pair) || Str(pair!, "id") != s.Id || Side(pair!, "approver", "key") != Str(Party(s), "key"))
            {
                EndPairing();
                throw new CoreError("PAIR_INVALID", "the pairing is no longer valid");
            }
            var code = PairCode(pair!);
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Str(p, "pin")), Encoding.UTF8.GetBytes(code)))
            {
                // A pin other than the code both screens show ends the pairing; it is started anew.
                pair!["state"] = "cancelled";
                WritePair(dir, pair);
                EndPairing();
                throw new CoreError("PAIR_CONFIRM", "the pin is not the pairing code");
            }
            pair!["grant"] = Convert.ToBase64String(Seal(PairSecret(s, pair, "requester"), link.Key, "pair " + s.Id));
            pair["state"] = "sent";
            WritePair(dir, pair);
            EndPairing();
            return PairReply("sent", code, Side(pair, "requester", "device"));
        });
    }

    static JsonNode? PairCancel(JsonObject _)
    {
        if (_pair is not { } s) return null;
        EndPairing();
        var dir = AccountStore(s.Account);
        return WithStoreLock<JsonNode?>(dir, () =>
        {
            if (ReadPair(dir) is { } pair && Str(pair, "id") == s.Id && Live(pair))
            {
                pair["state"] = "cancelled";
                WritePair(dir, pair);
            }
            return null;
        });
    }
}
