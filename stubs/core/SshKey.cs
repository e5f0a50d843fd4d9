// Replaces the native core library (lorbelia_core): SSH private keys — generation, fingerprints,
// signatures, and the OpenSSH / PKCS#1 / SEC1 / PKCS#8 file formats (read and write).
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace LorbeLia.Core;

/// <summary>A key file that can't be used; Reason is a short code for the UI.</summary>
sealed class SshKeyException(string code, string reason, bool wrong = false) : Exception(reason)
{
    public string Code { get; } = code;
    public string Reason { get; } = reason;
    public bool Wrong { get; } = wrong;
}

/// <summary>A private key with its OpenSSH public form.</summary>
sealed class SshKey
{
    public AsymmetricKeyParameter Private { get; }
    public AsymmetricKeyParameter Public { get; }
    public string Comment { get; set; }
    public byte[] Blob { get; }
    public string Algo { get; }
    public int Bits { get; }

    public SshKey(AsymmetricKeyParameter priv, string comment)
    {
        Private = priv;
        Comment = comment;
        Public = priv switch
        {
            Ed25519PrivateKeyParameters e => e.GeneratePublicKey(),
            RsaPrivateCrtKeyParameters r => new RsaKeyParameters(false, r.Modulus, r.PublicExponent),
            ECPrivateKeyParameters ec => new ECPublicKeyParameters(ec.AlgorithmName,
                ec.Parameters.G.Multiply(ec.D).Normalize(), Named(ec)),
            _ => throw new SshKeyException("SSH_KEY_UNSUPPORTED", "unsupported_algorithm"),
        };
        Blob = OpenSshPublicKeyUtilities.EncodePublicKey(Public);
        (Algo, Bits) = Describe(Blob);
    }

    /// <summary>The curve of an EC key as a named-curve OID (P-256/384/521 only).</summary>
    static DerObjectIdentifier Named(ECPrivateKeyParameters ec)
    {
        DerObjectIdentifier[] nist = [SecObjectIdentifiers.SecP256r1, SecObjectIdentifiers.SecP384r1, SecObjectIdentifiers.SecP521r1];
        var oid = ec.PublicKeyParamSet ?? nist.FirstOrDefault(o => ECNamedCurveTable.GetByOid(o).Curve.Equals(ec.Parameters.Curve));
        return oid is not null && nist.Contains(oid) ? oid : throw new SshKeyException("SSH_KEY_UNSUPPORTED", "unsupported_curve");
    }

    /// <summary>Algorithm name and size of a public key blob.</summary>
    public static (string Algo, int Bits) Describe(byte[] blob)
    {
        var algo = new SshReader(blob).Text();
        return algo switch
        {
            "ssh-ed25519" => (algo, 256),
            "ssh-rsa" => (algo, ((RsaKeyParameters)OpenSshPublicKeyUtilities.ParsePublicKey(blob)).Modulus.BitLength),
            "ecdsa-sha2-nistp256" => (algo, 256),
            "ecdsa-sha2-nistp384" => (algo, 384),
            "ecdsa-sha2-nistp521" => (algo, 521),
            _ => throw new SshKeyException("SSH_KEY_UNSUPPORTED", "unsupported_algorithm"),
        };
    }

    public string Fingerprint => Fp(Blob);
    public static string Fp(byte[] blob) => "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
    public string PublicLine => (Algo + " " + Convert.ToBase64String(Blob) + " " + Comment).TrimEnd();

    public static SshKey Generate(string type, int bits, string comment)
    {
        var random = new SecureRandom();
        switch (type)
        {
            case "ed25519":
                if (bits is not (0 or 256)) break;
                return new(new Ed25519PrivateKeyParameters(random), comment);
            case "rsa":
                if (bits == 0) bits = 3072;
                if (bits is not (3072 or 4096)) break;
                // The platform's generator is much faster than a managed one for 4096 bits.
                using (var rsa = RSA.Create(bits))
                {
                    var p = rsa.ExportParameters(true);
                    static BigInteger N(byte[]? b) => new(1, b!);
                    return new(new RsaPrivateCrtKeyParameters(N(p.Modulus), N(p.Exponent), N(p.D), N(p.P), N(p.Q),
                        N(p.DP), N(p.DQ), N(p.InverseQ)), comment);
                }
            case "ecdsa":
                if (bits == 0) bits = 256;
                var oid = bits switch
                {
                    256 => SecObjectIdentifiers.SecP256r1,
                    384 => SecObjectIdentifiers.SecP384r1,
                    521 => SecObjectIdentifiers.SecP521r1,
                    _ => null,
                };
                if (oid is null) break;
                var gen = new ECKeyPairGenerator("EC");
                gen.Init(new ECKeyGenerationParameters(oid, random));
                return new(gen.GenerateKeyPair().Private, comment);
        }
        throw new SshKeyException("SSH_KEY_UNSUPPORTED", "bad_type_or_bits");
    }

    /// <summary>An agent signature blob; flags 2 / 4 ask RSA keys for rsa-sha2-256 / -512.</summary>
    public byte[] Sign(byte[] data, uint flags)
    {
        switch (Private)
        {
            case Ed25519PrivateKeyParameters:
            {
                var s = new Ed25519Signer();
                s.Init(true, Private);
                s.BlockUpdate(data, 0, data.Length);
                return new SshWriter().Str(Algo).Str(s.GenerateSignature()).ToArray();
            }
            case RsaPrivateCrtKeyParameters:
            {
                var (name, digest) = (flags & 4) != 0 ? ("rsa-sha2-512", "SHA-512")
                    : (flags & 2) != 0 ? ("rsa-sha2-256", "SHA-256") : ("ssh-rsa", "SHA-1");
                var s = SignerUtilities.GetSigner(digest + "withRSA");
                s.Init(true, Private);
                s.BlockUpdate(data, 0, data.Length);
                return new SshWriter().Str(name).Str(s.GenerateSignature()).ToArray();
            }
            default:
            {
                var s = new ECDsaSigner(new HMacDsaKCalculator(DigestUtilities.GetDigest(EcDigest(Bits))));
                s.Init(true, Private);
                var hash = DigestUtilities.CalculateDigest(EcDigest(Bits), data);
                var rs = s.GenerateSignature(hash);
                return new SshWriter().Str(Algo).Str(new SshWriter().Mpint(rs[0]).Mpint(rs[1]).ToArray()).ToArray();
            }
        }
    }

    static string EcDigest(int bits) => bits switch { 256 => "SHA-256", 384 => "SHA-384", _ => "SHA-512" };

    /// <summary>Checks an SSH signature blob made by the key in blob over data.</summary>
    public static bool Verify(byte[] blob, byte[] data, byte[] signature)
    {
        try
        {
            var key = OpenSshPublicKeyUtilities.ParsePublicKey(blob);
            var (algo, bits) = Describe(blob);
            var r = new SshReader(signature);
            var name = r.Text();
            var sig = r.Str();
            switch (key)
            {
                case Ed25519PublicKeyParameters:
                {
                    var s = new Ed25519Signer();
                    s.Init(false, key);
                    s.BlockUpdate(data, 0, data.Length);
                    return name == algo && s.VerifySignature(sig);
                }
                case RsaKeyParameters:
                {
                    var digest = name switch { "rsa-sha2-512" => "SHA-512", "rsa-sha2-256" => "SHA-256", "ssh-rsa" => "SHA-1", _ => "" };
                    if (digest.Length == 0) return false;
                    var s = SignerUtilities.GetSigner(digest + "withRSA");
                    s.Init(false, key);
                    s.BlockUpdate(data, 0, data.Length);
                    return s.VerifySignature(sig);
                }
                default:
                {
                    var rs = new SshReader(sig);
                    var s = new ECDsaSigner();
                    s.Init(false, key);
                    return name == algo && s.VerifySignature(DigestUtilities.CalculateDigest(EcDigest(bits), data), rs.Mpint(), rs.Mpint());
                }
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or SshKeyException or InvalidOperationException)
        {
            return false;
        }
    }

    // ---- OpenSSH "openssh-key-v1" private section ----

    void WritePrivate(SshWriter w)
    {
        w.Str(Algo);
        switch (Private)
        {
            case Ed25519PrivateKeyParameters e:
                var pub = ((Ed25519PublicKeyParameters)Public).GetEncoded();
                w.Str(pub).Str([.. e.GetEncoded(), .. pub]);
                break;
            case RsaPrivateCrtKeyParameters r:
                w.Mpint(r.Modulus).Mpint(r.PublicExponent).Mpint(r.Exponent).Mpint(r.QInv).Mpint(r.P).Mpint(r.Q);
                break;
            case ECPrivateKeyParameters ec:
                w.Str(Algo["ecdsa-sha2-".Length..]).Str(((ECPublicKeyParameters)Public).Q.GetEncoded(false)).Mpint(ec.D);
                break;
        }
        w.Str(Comment);
    }

    static SshKey ReadPrivate(SshReader r)
    {
        var algo = r.Text();
        AsymmetricKeyParameter key;
        switch (algo)
        {
            case "ssh-ed25519":
                r.Str();
                var both = r.Str();
                if (both.Length != 64) throw new FormatException("ed25519 length");
                key = new Ed25519PrivateKeyParameters(both, 0);
                break;
            case "ssh-rsa":
                BigInteger n = r.Mpint(), e = r.Mpint(), d = r.Mpint(), iqmp = r.Mpint(), p = r.Mpint(), q = r.Mpint();
                key = new RsaPrivateCrtKeyParameters(n, e, d, p, q, d.Mod(p.Subtract(BigInteger.One)),
                    d.Mod(q.Subtract(BigInteger.One)), iqmp);
                break;
            case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
                var oid = algo[^3..] switch { "256" => SecObjectIdentifiers.SecP256r1, "384" => SecObjectIdentifiers.SecP384r1, _ => SecObjectIdentifiers.SecP521r1 };
                r.Str();
                r.Str();
                key = new ECPrivateKeyParameters("EC", r.Mpint(), oid);
                break;
            default:
                throw new SshKeyException("SSH_KEY_UNSUPPORTED", "unsupported_algorithm");
        }
        return new SshKey(key, r.Text());
    }

    static readonly byte[] Magic = "openssh-key-v1\0"u8.ToArray();

    /// <summary>Key and IV lengths of the OpenSSH ciphers read here.</summary>
    static (int Key, int Iv, string Bc)? CipherInfo(string name) => name switch
    {
        "aes128-ctr" => (16, 16, "AES/CTR/NoPadding"),
        "aes192-ctr" => (24, 16, "AES/CTR/NoPadding"),
        "aes256-ctr" => (32, 16, "AES/CTR/NoPadding"),
        "aes128-cbc" => (16, 16, "AES/CBC/NoPadding"),
        "aes192-cbc" => (24, 16, "AES/CBC/NoPadding"),
        "aes256-cbc" => (32, 16, "AES/CBC/NoPadding"),
        "aes256-gcm@openssh.com" => (32, 12, "AES/GCM/NoPadding"),
        _ => null,
    };

    static byte[] Crypt(bool encrypt, string cipher, byte[] kdfOptions, string pass, byte[] data)
    {
        var info = CipherInfo(cipher)!.Value;
        var o = new SshReader(kdfOptions);
        var salt = o.Str();
        var rounds = (int)o.U32();
        var km = BcryptPbkdf.Derive(Encoding.UTF8.GetBytes(pass), salt, rounds, info.Key + info.Iv);
        var c = CipherUtilities.GetCipher(info.Bc);
        var keyParam = new KeyParameter(km, 0, info.Key);
        c.Init(encrypt, info.Bc.Contains("GCM")
            ? new AeadParameters(keyParam, 128, km[info.Key..])
            : new ParametersWithIV(keyParam, km, info.Key, info.Iv));
        return c.DoFinal(data);
    }

    public string ToOpenSsh(string passphrase = "")
    {
        var cipher = passphrase.Length > 0 ? "aes256-ctr" : "none";
        var kdfOpts = passphrase.Length > 0
            ? new SshWriter().Str(RandomNumberGenerator.GetBytes(16)).U32(16).ToArray() : [];
        var check = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
        var sec = new SshWriter().U32(check).U32(check);
        WritePrivate(sec);
        int block = passphrase.Length > 0 ? 16 : 8;
        for (byte pad = 1; sec.Length % block != 0; pad++) sec.Byte(pad);
        var body = sec.ToArray();
        if (passphrase.Length > 0) body = Crypt(true, cipher, kdfOpts, passphrase, body);
        var all = new SshWriter().Raw(Magic).Str(cipher).Str(passphrase.Length > 0 ? "bcrypt" : "none")
            .Str(kdfOpts).U32(1).Str(Blob).Str(body).ToArray();
        return Armor("OPENSSH PRIVATE KEY", all, 70);
    }

    static string Armor(string label, byte[] der, int width)
    {
        var b64 = Convert.ToBase64String(der);
        var sb = new StringBuilder($"-----BEGIN {label}-----\n");
        for (int i = 0; i < b64.Length; i += width) sb.Append(b64, i, Math.Min(width, b64.Length - i)).Append('\n');
        return sb.Append($"-----END {label}-----\n").ToString();
    }

    /// <summary>PKCS#8 ("PRIVATE KEY", or "ENCRYPTED PRIVATE KEY" with PBES2: PBKDF2-SHA256, AES-256-CBC).</summary>
    public string ToPkcs8(string passphrase = "")
    {
        // Ed25519 as a version 1 structure without the public key: OpenSSL 3.0 reads only that.
        var der = (Private is Ed25519PrivateKeyParameters e
            ? new PrivateKeyInfo(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(
                Org.BouncyCastle.Asn1.EdEC.EdECObjectIdentifiers.id_Ed25519), new DerOctetString(e.GetEncoded()))
            : Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(Private)).GetDerEncoded();
        if (passphrase.Length == 0) return Armor("PRIVATE KEY", der, 64);
        byte[] salt = RandomNumberGenerator.GetBytes(16), iv = RandomNumberGenerator.GetBytes(16);
        const int iterations = 100_000;
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, 32);
        using var aes = Aes.Create();
        aes.Key = key;
        var enc = aes.EncryptCbc(der, iv);
        var alg = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(PkcsObjectIdentifiers.IdPbeS2, new PbeS2Parameters(
            new KeyDerivationFunc(PkcsObjectIdentifiers.IdPbkdf2, new Pbkdf2Params(salt, iterations,
                new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(PkcsObjectIdentifiers.IdHmacWithSha256, DerNull.Instance))),
            new EncryptionScheme(NistObjectIdentifiers.IdAes256Cbc, new DerOctetString(iv))));
        return Armor("ENCRYPTED PRIVATE KEY", new EncryptedPrivateKeyInfo(alg, enc).GetDerEncoded(), 64);
    }

    /// <summary>Traditional PEM: PKCS#1 for RSA, SEC1 for ECDSA.</summary>
    public string ToPem()
    {
        if (Private is Ed25519PrivateKeyParameters) throw new SshKeyException("SSH_KEY_UNSUPPORTED", "pem_ed25519");
        return Pem(new MiscPemGenerator(Private));
    }

    static string Pem(Org.BouncyCastle.Utilities.IO.Pem.PemObjectGenerator gen)
    {
        using var sw = new StringWriter { NewLine = "\n" };
        new PemWriter(sw).WriteObject(gen);
        return sw.ToString();
    }

    // ---- reading any supported file ----

    /// <summary>What a key file holds; Key is null while a passphrase is missing or wrong.</summary>
    public sealed record Parsed(string Format, bool Encrypted, string Cipher, string Kdf,
        byte[]? Blob, string Comment, SshKey? Key, bool NeedsPassphrase, bool WrongPassphrase);

    sealed class Pass(string p) : IPasswordFinder { public char[] GetPassword() => p.ToCharArray(); }

    /// <summary>Parses a key file; throws SshKeyException for data that is no usable private key.</summary>
    public static Parsed Read(byte[] data, string passphrase = "")
    {
        if (data.Length > 64 * 1024) throw new SshKeyException("SSH_KEY_INVALID", "too_large");
        string text;
        try { text = new UTF8Encoding(false, true).GetString(data).Replace("\r", ""); }
        catch (DecoderFallbackException) { throw new SshKeyException("SSH_KEY_INVALID", "corrupt"); }
        var begin = text.IndexOf("-----BEGIN ", StringComparison.Ordinal);
        if (text.TrimStart().StartsWith("PuTTY-User-Key-File", StringComparison.Ordinal))
            throw new SshKeyException("SSH_KEY_UNSUPPORTED", "putty");
        if (begin < 0)
        {
            var t = text.TrimStart();
            throw t.StartsWith("ssh-", StringComparison.Ordinal) || t.StartsWith("ecdsa-", StringComparison.Ordinal)
                ? new SshKeyException("SSH_KEY_UNSUPPORTED", "public_key")
                : new SshKeyException("SSH_KEY_INVALID", "corrupt");
        }
        text = text[begin..];
        var label = text[11..Math.Max(11, text.IndexOf("-----", 11, StringComparison.Ordinal))];
        try
        {
            return label switch
            {
                "OPENSSH PRIVATE KEY" => ReadOpenSsh(text, passphrase),
                "RSA PRIVATE KEY" or "EC PRIVATE KEY" => ReadPem(text, passphrase, "pem"),
                "PRIVATE KEY" or "ENCRYPTED PRIVATE KEY" => ReadPem(text, passphrase, "pkcs8"),
                "DSA PRIVATE KEY" => throw new SshKeyException("SSH_KEY_UNSUPPORTED", "dsa"),
                _ => throw new SshKeyException("SSH_KEY_INVALID", "corrupt"),
            };
        }
        catch (Exception e) when (e is FormatException or IOException or ArgumentException or InvalidCastException
            or OverflowException or Org.BouncyCastle.Security.SecurityUtilityException)
        {
            throw new SshKeyException("SSH_KEY_INVALID", "corrupt");
        }
    }

    static byte[] Unarmor(string text)
    {
        var lines = text.Split('\n').Skip(1).TakeWhile(l => !l.StartsWith("-----END", StringComparison.Ordinal));
        return Convert.FromBase64String(string.Concat(lines.Select(l => l.Trim())));
    }

    static Parsed ReadOpenSsh(string text, string passphrase)
    {
        var raw = Unarmor(text);
        if (raw.Length < Magic.Length || !raw.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new FormatException("magic");
        var r = new SshReader(raw, Magic.Length);
        string cipher = r.Text(), kdf = r.Text();
        var kdfOpts = r.Str();
        if (r.U32() != 1) throw new SshKeyException("SSH_KEY_UNSUPPORTED", "multiple_keys");
        var blob = r.Str();
        var body = r.Str();
        Describe(blob);
        bool encrypted = cipher != "none";
        if (encrypted)
        {
            if (kdf != "bcrypt" || CipherInfo(cipher) is not { } info)
                throw new SshKeyException("SSH_KEY_UNSUPPORTED", "cipher " + cipher);
            if (passphrase.Length == 0) return new("openssh", true, cipher, kdf, blob, "", null, true, false);
            if (info.Bc.Contains("GCM")) body = [.. body, .. r.Bytes(16)];
            try { body = Crypt(false, cipher, kdfOpts, passphrase, body); }
            catch (InvalidCipherTextException) { return new("openssh", true, cipher, kdf, blob, "", null, true, true); }
        }
        var s = new SshReader(body);
        if (s.U32() != s.U32())
            return encrypted ? new("openssh", true, cipher, kdf, blob, "", null, true, true) : throw new FormatException("check");
        var key = ReadPrivate(s);
        if (!key.Blob.AsSpan().SequenceEqual(blob)) throw new FormatException("public key mismatch");
        return new("openssh", encrypted, encrypted ? cipher : "", encrypted ? kdf : "", blob, key.Comment, key, false, false);
    }

    static Parsed ReadPem(string text, string passphrase, string format)
    {
        bool encrypted = text.Contains("Proc-Type: 4,ENCRYPTED") || text.StartsWith("-----BEGIN ENCRYPTED", StringComparison.Ordinal);
        string cipher = "", kdf = "";
        if (encrypted)
        {
            var dek = text.Split('\n').FirstOrDefault(l => l.StartsWith("DEK-Info:", StringComparison.Ordinal));
            if (dek is not null) (cipher, kdf) = (dek[9..].Split(',')[0].Trim().ToLowerInvariant(), "md5");
            else (cipher, kdf) = Pbes(Unarmor(text));
            if (passphrase.Length == 0) return new(format, true, cipher, kdf, null, "", null, true, false);
        }
        object? obj;
        try { obj = new PemReader(new StringReader(text), new Pass(passphrase)).ReadObject(); }
        catch (Exception e) when (encrypted && e is PemException or InvalidCipherTextException or ArgumentException
            or FormatException or IOException or InvalidCastException or Org.BouncyCastle.OpenSsl.PasswordException)
        {
            return new(format, true, cipher, kdf, null, "", null, true, true);
        }
        var priv = obj switch
        {
            AsymmetricCipherKeyPair kp => kp.Private,
            AsymmetricKeyParameter { IsPrivate: true } k => k,
            _ => throw new FormatException("not a private key"),
        };
        if (priv is DsaPrivateKeyParameters) throw new SshKeyException("SSH_KEY_UNSUPPORTED", "dsa");
        var key = new SshKey(priv, "");
        return new(format, encrypted, cipher, kdf, key.Blob, "", key, false, false);
    }

    /// <summary>KDF and cipher names of an encrypted PKCS#8 structure.</summary>
    static (string Cipher, string Kdf) Pbes(byte[] der)
    {
        var alg = EncryptedPrivateKeyInfo.GetInstance(Asn1Object.FromByteArray(der)).EncryptionAlgorithm;
        if (!alg.Algorithm.Equals(PkcsObjectIdentifiers.IdPbeS2)) return (alg.Algorithm.Id, "pbes1");
        var p = PbeS2Parameters.GetInstance(alg.Parameters);
        var enc = p.EncryptionScheme.Algorithm;
        var cipher = enc.Equals(NistObjectIdentifiers.IdAes256Cbc) ? "aes-256-cbc"
            : enc.Equals(NistObjectIdentifiers.IdAes192Cbc) ? "aes-192-cbc"
            : enc.Equals(NistObjectIdentifiers.IdAes128Cbc) ? "aes-128-cbc"
            : enc.Equals(PkcsObjectIdentifiers.DesEde3Cbc) ? "des-ede3-cbc" : enc.Id;
        var kdf = p.KeyDerivationFunc.Algorithm.Equals(PkcsObjectIdentifiers.IdPbkdf2) ? "pbkdf2" : "scrypt";
        return (cipher, kdf);
    }
}
