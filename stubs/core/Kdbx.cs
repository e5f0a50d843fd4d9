// Replaces the native core library (lorbelia_core): the KeePass KDBX 4 format, read and written
// for the vault file, import and export. Outer header + SHA-256 + HMAC-SHA256, HMAC block stream, AES-256-CBC or
// ChaCha20, gzip, inner header (ChaCha20 protected-value stream, binaries), XML. KDF Argon2d,
// Argon2id or AES-KDF; composite key = SHA-256(SHA-256(password) [+ key-file key]).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Konscious.Security.Cryptography;

namespace LorbeLia.Core;

/// <summary>One KeePass entry as the KDBX file holds it (times are Unix seconds).</summary>
sealed class KdbxEntry
{
    public byte[] Uuid = Guid.NewGuid().ToByteArray();
    public List<(string Key, string Value, bool Protected)> Strings = new();
    public List<(string Name, byte[] Data)> Binaries = new();
    public string Tags = "";
    public long Created, Modified, Expiry;
    public bool Expires;
    public List<KdbxEntry> History = new();
    public Dictionary<string, string> CustomData = new();

    public string Get(string key) => Strings.FirstOrDefault(s => s.Key == key).Value ?? "";
}

sealed class KdbxGroup
{
    public byte[] Uuid = Guid.NewGuid().ToByteArray();
    public string Name = "", Notes = "";
    public long Created, Modified;
    public List<KdbxGroup> Groups = new();
    public List<KdbxEntry> Entries = new();
}

sealed class KdbxDb
{
    public string Name = "";
    public KdbxGroup Root = new();
    public byte[]? RecycleBin;
    /// <summary>The header's KDF parameters (as read) and public custom data (read and written), both variant dictionaries.</summary>
    public Dictionary<string, object> Kdf = new(), Public = new();
}

/// <summary>KeePass KDBX 4 reader and writer.</summary>
static class Kdbx
{
    const uint Sig1 = 0x9AA2D903, Sig2 = 0xB54BFB67;
    static readonly byte[] AesCipher = Convert.FromHexString("31C1F2E6BF714350BE5805216AFC5AFF");
    static readonly byte[] ChaChaCipher = Convert.FromHexString("D6038A2B8B6F4CB5A524339A31DBB59A");
    static readonly byte[] AesKdf = Convert.FromHexString("C9D9F39A628A4460BF740D08C18A4FEA");
    static readonly byte[] Argon2d = Convert.FromHexString("EF636DDF8C29444B91F7A9A403E30A0C");
    static readonly byte[] Argon2id = Convert.FromHexString("9E298B1956DB4773B23DFC3EC6F0A1E6");
    const long EpochSeconds = 62135596800; // 0001-01-01 to 1970-01-01

    static readonly XmlReaderSettings Safe = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

    static CoreError Bad(string why) => new("INVALID_FORMAT", "not a readable KDBX 4 file: " + why);

    // ---- keys ----

    /// <summary>The 32-byte key of a key file: XML v1/v2, 32 raw bytes, 64 hex digits, else SHA-256 of the file.</summary>
    public static byte[] KeyFileKey(byte[] file)
    {
        var text = Encoding.UTF8.GetString(file).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith('<'))
        {
            try
            {
                var x = XDocument.Load(XmlReader.Create(new StringReader(text), Safe)).Root;
                var data = x?.Element("Key")?.Element("Data");
                if (x?.Name == "KeyFile" && data != null)
                {
                    var version = x.Element("Meta")?.Element("Version")?.Value.Trim() ?? "1.0";
                    if (!version.StartsWith("2")) return Convert.FromBase64String(data.Value.Trim());
                    var key = Convert.FromHexString(string.Concat(data.Value.Where(c => !char.IsWhiteSpace(c))));
                    var hash = (string?)data.Attribute("Hash");
                    if (hash != null && !Convert.ToHexString(SHA256.HashData(key), 0, 4).Equals(hash, StringComparison.OrdinalIgnoreCase))
                        throw Bad("key file checksum mismatch");
                    return key;
                }
            }
            catch (XmlException) { }
            catch (FormatException) { throw Bad("key file data is invalid"); }
        }
        if (file.Length == 32) return file;
        if (file.Length == 64 && file.All(b => Uri.IsHexDigit((char)b))) return Convert.FromHexString(Encoding.ASCII.GetString(file));
        return SHA256.HashData(file);
    }

    static byte[] Composite(string password, byte[]? keyFile)
    {
        var parts = new List<byte>();
        if (password.Length > 0 || keyFile is not { Length: > 0 }) parts.AddRange(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        if (keyFile is { Length: > 0 }) parts.AddRange(KeyFileKey(keyFile));
        return SHA256.HashData(parts.ToArray());
    }

    /// <summary>Argon2d (version 0x13) KDF parameters.</summary>
    public static Dictionary<string, object> Argon2dParams(byte[] salt, ulong memoryBytes, ulong iterations, uint parallelism) => new()
    {
        ["$UUID"] = Argon2d, ["S"] = salt, ["P"] = parallelism, ["M"] = memoryBytes, ["I"] = iterations, ["V"] = 0x13u,
    };

    /// <summary>The key that a password and key file become under these KDF parameters.</summary>
    public static byte[] TransformKey(string password, byte[]? keyFile, Dictionary<string, object> kdf) => Transform(Composite(password, keyFile), kdf);

    static byte[] Transform(byte[] composite, Dictionary<string, object> kdf)
    {
        var id = kdf.GetValueOrDefault("$UUID") as byte[] ?? throw Bad("no KDF parameters");
        if (id.AsSpan().SequenceEqual(AesKdf))
        {
            var seed = (byte[])kdf["S"];
            var rounds = Convert.ToUInt64(kdf["R"]);
            using var aes = Aes.Create();
            aes.Key = seed;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var enc = aes.CreateEncryptor();
            var k = (byte[])composite.Clone();
            for (ulong i = 0; i < rounds; i++) enc.TransformBlock(k, 0, 32, k, 0);
            return SHA256.HashData(k);
        }
        bool d = id.AsSpan().SequenceEqual(Argon2d);
        if (!d && !id.AsSpan().SequenceEqual(Argon2id)) throw Bad("unsupported KDF");
        Argon2 a = d ? new Konscious.Security.Cryptography.Argon2d(composite) : new Konscious.Security.Cryptography.Argon2id(composite);
        using (a)
        {
            a.Salt = (byte[])kdf["S"];
            a.DegreeOfParallelism = (int)Convert.ToUInt32(kdf["P"]);
            a.MemorySize = checked((int)(Convert.ToUInt64(kdf["M"]) / 1024));
            a.Iterations = checked((int)Convert.ToUInt64(kdf["I"]));
            if (kdf.GetValueOrDefault("K") is byte[] secret) a.KnownSecret = secret;
            if (kdf.GetValueOrDefault("A") is byte[] ad) a.AssociatedData = ad;
            return a.GetBytes(32);
        }
    }

    static byte[] BlockKey(byte[] hmacKey, ulong index)
    {
        var buf = new byte[8 + 64];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, index);
        hmacKey.CopyTo(buf, 8);
        return SHA512.HashData(buf);
    }

    // ---- variant dictionary (KDF parameters) ----

    static Dictionary<string, object> ReadVariants(byte[] b)
    {
        var r = new BinaryReader(new MemoryStream(b));
        if ((r.ReadUInt16() >> 8) != 1) throw Bad("variant dictionary version");
        var d = new Dictionary<string, object>();
        for (byte type; (type = r.ReadByte()) != 0;)
        {
            var name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
            var v = r.ReadBytes(r.ReadInt32());
            d[name] = type switch
            {
                0x04 => BinaryPrimitives.ReadUInt32LittleEndian(v),
                0x05 => BinaryPrimitives.ReadUInt64LittleEndian(v),
                0x08 => v[0] != 0,
                0x0C => BinaryPrimitives.ReadInt32LittleEndian(v),
                0x0D => BinaryPrimitives.ReadInt64LittleEndian(v),
                0x18 => Encoding.UTF8.GetString(v),
                _ => v,
            };
        }
        return d;
    }

    static byte[] WriteVariants(IEnumerable<KeyValuePair<string, object>> items)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((ushort)0x0100);
        foreach (var (name, value) in items)
        {
            var (type, bytes) = value switch
            {
                uint u => ((byte)0x04, BitConverter.GetBytes(u)),
                ulong u => ((byte)0x05, BitConverter.GetBytes(u)),
                bool b => ((byte)0x08, [(byte)(b ? 1 : 0)]),
                _ => ((byte)0x42, (byte[])value),
            };
            var n = Encoding.UTF8.GetBytes(name);
            w.Write(type); w.Write(n.Length); w.Write(n); w.Write(bytes.Length); w.Write(bytes);
        }
        w.Write((byte)0);
        return ms.ToArray();
    }

    // ---- stream ciphers ----

    static byte[] Crypt(byte[] cipherId, byte[] key, byte[] iv, byte[] data, bool encrypt)
    {
        if (cipherId.AsSpan().SequenceEqual(ChaChaCipher))
        {
            var copy = (byte[])data.Clone();
            new ChaCha20(key, iv).Xor(copy);
            return copy;
        }
        // Only the AES-256-CBC and ChaCha20 cipher UUIDs are handled. A Twofish file, which
        // KeePassXC opens, fails here with "unsupported cipher".
        if (!cipherId.AsSpan().SequenceEqual(AesCipher)) throw Bad("unsupported cipher");
        using var aes = Aes.Create();
        aes.Key = key;
        try { return encrypt ? aes.EncryptCbc(data, iv) : aes.DecryptCbc(data, iv); }
        catch (CryptographicException) { throw Bad("damaged data"); }
    }

    // ---- read ----

    public static KdbxDb Read(byte[] file, string password, byte[]? keyFile)
        => Read(file, kdf => Transform(Composite(password, keyFile), kdf));

    /// <summary>Reads with the key that key() gives for the file's KDF parameters; without key() only the header (Kdf, Public).</summary>
    public static KdbxDb Read(byte[] file, Func<Dictionary<string, object>, byte[]>? key)
    {
        try { return ReadCore(file, key); }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException or InvalidCastException
                                      or KeyNotFoundException or InvalidDataException or FormatException
                                      or XmlException or OverflowException or IndexOutOfRangeException)
        {
            throw Bad(e.Message);
        }
    }

    static KdbxDb ReadCore(byte[] file, Func<Dictionary<string, object>, byte[]>? key)
    {
        var r = new BinaryReader(new MemoryStream(file));
        if (file.Length < 12 || r.ReadUInt32() != Sig1 || r.ReadUInt32() != Sig2) throw Bad("bad signature");
        var version = r.ReadUInt32();
        // Only major version 4 is accepted here. KeePass also opens KDBX 3.x files, so a 3.1 file
        // that KeePass reads is rejected with "bad signature" or a version error.
        if (version >> 16 != 4) throw Bad($"version {version >> 16} (only KDBX 4 is read)");
        byte[] cipher = [], seed = [], iv = [];
        Dictionary<string, object> kdf = new(), pub = new();
        uint compression = 0;
        for (;;)
        {
            byte id = r.ReadByte();
            var data = r.ReadBytes(r.ReadInt32());
            if (id == 0) break;
            switch (id)
            {
                case 2: cipher = data; break;
                case 3: compression = BinaryPrimitives.ReadUInt32LittleEndian(data); break;
                case 4: seed = data; break;
                case 7: iv = data; break;
                case 11: kdf = ReadVariants(data); break;
                case 12: pub = ReadVariants(data); break;
            }
        }
        int headerLen = (int)r.BaseStream.Position;
        var header = file.AsSpan(0, headerLen);
        if (!SHA256.HashData(header).AsSpan().SequenceEqual(r.ReadBytes(32))) throw Bad("header checksum mismatch");
        if (key is null) return new KdbxDb { Kdf = kdf, Public = pub };
        var transformed = key(kdf);
        var hmacKey = SHA512.HashData([.. seed, .. transformed, 1]);
        if (!HMACSHA256.HashData(BlockKey(hmacKey, ulong.MaxValue), header).AsSpan().SequenceEqual(r.ReadBytes(32)))
            throw new CoreError("VAULT_WRONG_CREDENTIALS", "wrong password or key file for this KDBX file");

        // HMAC block stream
        var payload = new MemoryStream();
        for (ulong index = 0; ; index++)
        {
            var mac = r.ReadBytes(32);
            int size = r.ReadInt32();
            var block = r.ReadBytes(size);
            if (block.Length != size) throw Bad("truncated");
            var buf = new byte[12 + size];
            BinaryPrimitives.WriteUInt64LittleEndian(buf, index);
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(8), size);
            block.CopyTo(buf, 12);
            if (!HMACSHA256.HashData(BlockKey(hmacKey, index), buf).AsSpan().SequenceEqual(mac)) throw Bad("block checksum mismatch");
            if (size == 0) break;
            payload.Write(block);
        }
        var plain = Crypt(cipher, SHA256.HashData([.. seed, .. transformed]), iv, payload.ToArray(), false);
        Stream inner = new MemoryStream(plain);
        if (compression == 1) inner = new GZipStream(inner, CompressionMode.Decompress);
        var ir = new BinaryReader(inner);

        // inner header
        uint streamId = 0;
        byte[] streamKey = [];
        var binaries = new List<byte[]>();
        for (;;)
        {
            byte id = ir.ReadByte();
            var data = ir.ReadBytes(ir.ReadInt32());
            if (id == 0) break;
            if (id == 1) streamId = BinaryPrimitives.ReadUInt32LittleEndian(data);
            else if (id == 2) streamKey = data;
            else if (id == 3) binaries.Add(data[1..]);
        }
        // KDBX 4 also allows the Salsa20 inner stream (id 2), and KeePass reads it. This code
        // accepts only ChaCha20 (3) or no stream (0).
        if (streamId != 3 && streamId != 0) throw Bad("unsupported inner stream (ChaCha20 only)");

        var doc = XDocument.Load(XmlReader.Create(inner, Safe));
        ChaCha20? stream = null;
        if (streamId == 3)
        {
            var h = SHA512.HashData(streamKey);
            stream = new ChaCha20(h[..32], h[32..44]);
        }
        foreach (var v in doc.Descendants("Value"))
        {
            if (!IsProtected(v)) continue;
            var bytes = Convert.FromBase64String(v.Value);
            stream?.Xor(bytes);
            v.Value = Encoding.UTF8.GetString(bytes);
        }

        var root = doc.Root ?? throw Bad("empty document");
        // From Meta, only DatabaseName and the recycle bin are kept. KeePass carries the other
        // Meta fields through a save, such as custom icons, Meta custom data, history settings and
        // deleted objects. A file read and written here loses them.
        var meta = root.Element("Meta");
        var db = new KdbxDb { Name = meta?.Element("DatabaseName")?.Value ?? "", Kdf = kdf, Public = pub };
        if (meta?.Element("RecycleBinEnabled")?.Value != "False" && meta?.Element("RecycleBinUUID") is { } rb)
            db.RecycleBin = Convert.FromBase64String(rb.Value);
        var top = root.Element("Root")?.Element("Group") ?? throw Bad("no root group");
        db.Root = ReadGroup(top, binaries);
        return db;
    }

    static bool IsProtected(XElement v) => string.Equals((string?)v.Attribute("Protected"), "True", StringComparison.OrdinalIgnoreCase);

    static long Time(XElement? times, string name)
    {
        var s = times?.Element(name)?.Value.Trim();
        if (string.IsNullOrEmpty(s)) return 0;
        if (s.Contains('-') && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds();
        var b = Convert.FromBase64String(s);
        return b.Length == 8 ? BinaryPrimitives.ReadInt64LittleEndian(b) - EpochSeconds : 0;
    }

    static byte[] Uuid(XElement x)
    {
        var b = Convert.FromBase64String(x.Element("UUID")?.Value ?? "");
        return b.Length == 16 ? b : Guid.NewGuid().ToByteArray();
    }

    /// <summary>
    /// Group reading keeps only UUID, Name, Notes, the two times, child groups and entries. The
    /// icon, IsExpanded, auto-type defaults and group custom data that KeePass preserves are
    /// dropped.
    /// </summary>
    static KdbxGroup ReadGroup(XElement x, List<byte[]> binaries)
    {
        var t = x.Element("Times");
        var g = new KdbxGroup
        {
            Uuid = Uuid(x), Name = x.Element("Name")?.Value ?? "", Notes = x.Element("Notes")?.Value ?? "",
            Created = Time(t, "CreationTime"), Modified = Time(t, "LastModificationTime"),
        };
        foreach (var c in x.Elements("Group")) g.Groups.Add(ReadGroup(c, binaries));
        foreach (var c in x.Elements("Entry")) g.Entries.Add(ReadEntry(c, binaries));
        return g;
    }

    /// <summary>
    /// Entry reading keeps strings, binary references, tags, times, custom data and history. The
    /// icon, colours, override URL, auto-type and quality flags are dropped, unlike in KeePass,
    /// which keeps them across a save.
    /// </summary>
    static KdbxEntry ReadEntry(XElement x, List<byte[]> binaries)
    {
        var t = x.Element("Times");
        var e = new KdbxEntry
        {
            Uuid = Uuid(x), Tags = x.Element("Tags")?.Value ?? "",
            Created = Time(t, "CreationTime"), Modified = Time(t, "LastModificationTime"),
            Expires = t?.Element("Expires")?.Value == "True", Expiry = Time(t, "ExpiryTime"),
        };
        foreach (var s in x.Elements("String"))
        {
            var v = s.Element("Value");
            e.Strings.Add((s.Element("Key")?.Value ?? "", v?.Value ?? "", v != null && IsProtected(v)));
        }
        foreach (var b in x.Elements("Binary"))
            if (int.TryParse((string?)b.Element("Value")?.Attribute("Ref"), out var i) && i >= 0 && i < binaries.Count)
                e.Binaries.Add((b.Element("Key")?.Value ?? "", binaries[i]));
        foreach (var i in x.Element("CustomData")?.Elements("Item") ?? [])
            e.CustomData[i.Element("Key")?.Value ?? ""] = i.Element("Value")?.Value ?? "";
        foreach (var h in x.Element("History")?.Elements("Entry") ?? [])
            e.History.Add(ReadEntry(h, binaries));
        return e;
    }

    // ---- write ----

    /// <summary>Argon2d with the given cost; cipher AES-256-CBC or ChaCha20; gzip; ChaCha20 inner stream.</summary>
    public static byte[] Write(KdbxDb db, string password, byte[]? keyFile, ulong memoryBytes, ulong iterations,
        uint parallelism = 2, bool chacha = false)
    {
        var kdf = Argon2dParams(RandomNumberGenerator.GetBytes(32), memoryBytes, iterations, parallelism);
        return Write(db, kdf, TransformKey(password, keyFile, kdf), chacha);
    }

    /// <summary>Writes under these KDF parameters with the key already transformed by them; db.Public goes into the header.</summary>
    public static byte[] Write(KdbxDb db, Dictionary<string, object> kdf, byte[] transformed, bool chacha = false)
    {
        var cipher = chacha ? ChaChaCipher : AesCipher;
        var seed = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(chacha ? 12 : 16);

        var hs = new MemoryStream();
        var hw = new BinaryWriter(hs);
        hw.Write(Sig1); hw.Write(Sig2); hw.Write(0x00040001u);
        void Field(byte id, byte[] data) { hw.Write(id); hw.Write(data.Length); hw.Write(data); }
        Field(2, cipher);
        Field(3, BitConverter.GetBytes(1u));
        Field(4, seed);
        Field(7, iv);
        Field(11, WriteVariants(kdf));
        if (db.Public.Count > 0) Field(12, WriteVariants(db.Public));
        Field(0, "\r\n\r\n"u8.ToArray());
        var header = hs.ToArray();

        var hmacKey = SHA512.HashData([.. seed, .. transformed, 1]);
        var key = SHA256.HashData([.. seed, .. transformed]);

        // inner header + XML
        var binaries = new List<byte[]>();
        var streamKey = RandomNumberGenerator.GetBytes(64);
        var h = SHA512.HashData(streamKey);
        var doc = BuildXml(db, binaries);
        var stream = new ChaCha20(h[..32], h[32..44]);
        foreach (var v in doc.Descendants("Value"))
        {
            if (!IsProtected(v)) continue;
            var bytes = Encoding.UTF8.GetBytes(v.Value);
            stream.Xor(bytes);
            v.Value = Convert.ToBase64String(bytes);
        }
        // XML 1.0 cannot hold control characters: they are left out, as KeePass and KeePassXC do
        foreach (var t in doc.DescendantNodes().OfType<XText>().Where(t => t.Value.Any(c => !XmlConvert.IsXmlChar(c) && !char.IsSurrogate(c))).ToList())
            t.Value = string.Concat(t.Value.Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)));
        var raw = new MemoryStream();
        using (var gz = new GZipStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            var iw = new BinaryWriter(gz);
            void Inner(byte id, byte[] data) { iw.Write(id); iw.Write(data.Length); iw.Write(data); }
            Inner(1, BitConverter.GetBytes(3u));
            Inner(2, streamKey);
            foreach (var b in binaries) Inner(3, [0, .. b]);
            Inner(0, []);
            iw.Flush();
            using var xw = XmlWriter.Create(gz, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, NewLineHandling = NewLineHandling.Entitize });
            doc.Save(xw);
        }
        var payload = Crypt(cipher, key, iv, raw.ToArray(), true);

        var o = new MemoryStream();
        o.Write(header);
        o.Write(SHA256.HashData(header));
        o.Write(HMACSHA256.HashData(BlockKey(hmacKey, ulong.MaxValue), header));
        const int Block = 1 << 20;
        ulong index = 0;
        for (int off = 0; ; off += Block, index++)
        {
            off = Math.Min(off, payload.Length);
            int size = Math.Min(payload.Length - off, Block);
            var buf = new byte[12 + size];
            BinaryPrimitives.WriteUInt64LittleEndian(buf, index);
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(8), size);
            payload.AsSpan(off, size).CopyTo(buf.AsSpan(12));
            o.Write(HMACSHA256.HashData(BlockKey(hmacKey, index), buf));
            o.Write(buf.AsSpan(8));
            if (size == 0) break;
        }
        return o.ToArray();
    }

    static string B64Time(long unix)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(b, Math.Max(unix, 0) + EpochSeconds);
        return Convert.ToBase64String(b);
    }

    static XElement Times(long created, long modified, bool expires = false, long expiry = 0) => new("Times",
        new XElement("CreationTime", B64Time(created)), new XElement("LastModificationTime", B64Time(modified)),
        new XElement("LastAccessTime", B64Time(modified)), new XElement("ExpiryTime", B64Time(expiry)),
        new XElement("Expires", expires ? "True" : "False"), new XElement("UsageCount", 0),
        new XElement("LocationChanged", B64Time(modified)));

    static XDocument BuildXml(KdbxDb db, List<byte[]> binaries)
    {
        var meta = new XElement("Meta", new XElement("Generator", "LorbeLia"), new XElement("DatabaseName", db.Name),
            new XElement("RecycleBinEnabled", db.RecycleBin != null ? "True" : "False"),
            new XElement("RecycleBinUUID", Convert.ToBase64String(db.RecycleBin ?? new byte[16])));
        return new XDocument(new XElement("KeePassFile", meta, new XElement("Root", GroupXml(db.Root, binaries))));
    }

    static XElement GroupXml(KdbxGroup g, List<byte[]> binaries) => new("Group",
        new XElement("UUID", Convert.ToBase64String(g.Uuid)), new XElement("Name", g.Name),
        new XElement("Notes", g.Notes), new XElement("IconID", 48), Times(g.Created, g.Modified),
        new XElement("IsExpanded", "True"),
        g.Entries.Select(e => EntryXml(e, binaries, true)), g.Groups.Select(c => GroupXml(c, binaries)));

    static XElement EntryXml(KdbxEntry e, List<byte[]> binaries, bool withHistory) => new("Entry",
        new XElement("UUID", Convert.ToBase64String(e.Uuid)), new XElement("IconID", 0),
        new XElement("Tags", e.Tags), Times(e.Created, e.Modified, e.Expires, e.Expiry),
        e.Strings.Select(s => new XElement("String", new XElement("Key", s.Key),
            new XElement("Value", s.Protected ? new XAttribute("Protected", "True") : null, s.Value))),
        e.Binaries.Select(b =>
        {
            binaries.Add(b.Data);
            return new XElement("Binary", new XElement("Key", b.Name),
                new XElement("Value", new XAttribute("Ref", binaries.Count - 1)));
        }),
        e.CustomData.Count > 0 ? new XElement("CustomData", e.CustomData.Select(c =>
            new XElement("Item", new XElement("Key", c.Key), new XElement("Value", c.Value)))) : null,
        withHistory ? new XElement("History", e.History.Select(h => EntryXml(h, binaries, false))) : null);
}

/// <summary>Plain ChaCha20 keystream (RFC 8439, 32-bit block counter from 0).</summary>
sealed class ChaCha20
{
    readonly uint[] _state = new uint[16];
    readonly byte[] _block = new byte[64];
    int _pos = 64;

    public ChaCha20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce)
    {
        _state[0] = 0x61707865; _state[1] = 0x3320646e; _state[2] = 0x79622d32; _state[3] = 0x6b206574;
        for (int i = 0; i < 8; i++) _state[4 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key[(i * 4)..]);
        for (int i = 0; i < 3; i++) _state[13 + i] = BinaryPrimitives.ReadUInt32LittleEndian(nonce[(i * 4)..]);
    }

    public void Xor(Span<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (_pos == 64) Next();
            data[i] ^= _block[_pos++];
        }
    }

    void Next()
    {
        Span<uint> x = stackalloc uint[16];
        _state.CopyTo(x);
        for (int i = 0; i < 10; i++)
        {
            Q(x, 0, 4, 8, 12); Q(x, 1, 5, 9, 13); Q(x, 2, 6, 10, 14); Q(x, 3, 7, 11, 15);
            Q(x, 0, 5, 10, 15); Q(x, 1, 6, 11, 12); Q(x, 2, 7, 8, 13); Q(x, 3, 4, 9, 14);
        }
        for (int i = 0; i < 16; i++) BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(i * 4), x[i] + _state[i]);
        _state[12]++;
        _pos = 0;
    }

    static void Q(Span<uint> x, int a, int b, int c, int d)
    {
        x[a] += x[b]; x[d] = uint.RotateLeft(x[d] ^ x[a], 16);
        x[c] += x[d]; x[b] = uint.RotateLeft(x[b] ^ x[c], 12);
        x[a] += x[b]; x[d] = uint.RotateLeft(x[d] ^ x[a], 8);
        x[c] += x[d]; x[b] = uint.RotateLeft(x[b] ^ x[c], 7);
    }
}
