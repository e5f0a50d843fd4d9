// Replaces the native core library (lorbelia_core): SSH wire encoding (RFC 4251 strings, mpints) and
// bcrypt_pbkdf, the key derivation of encrypted OpenSSH private keys.
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace LorbeLia.Core;

/// <summary>Reads SSH wire data: uint32, string, mpint.</summary>
sealed class SshReader(byte[] data, int pos = 0)
{
    int _pos = pos;
    public int Remaining => data.Length - _pos;

    public uint U32()
    {
        if (Remaining < 4) throw new FormatException("truncated");
        var v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_pos));
        _pos += 4;
        return v;
    }
    public byte Byte() => Remaining < 1 ? throw new FormatException("truncated") : data[_pos++];
    public byte[] Bytes(int n)
    {
        if (n < 0 || Remaining < n) throw new FormatException("truncated");
        var v = data.AsSpan(_pos, n).ToArray();
        _pos += n;
        return v;
    }
    public byte[] Str() => Bytes(checked((int)U32()));
    public string Text() => System.Text.Encoding.UTF8.GetString(Str());
    public Org.BouncyCastle.Math.BigInteger Mpint() => new(1, Str());
}

/// <summary>Writes SSH wire data.</summary>
sealed class SshWriter
{
    readonly MemoryStream _s = new();
    public SshWriter U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); _s.Write(b); return this; }
    public SshWriter Byte(byte v) { _s.WriteByte(v); return this; }
    public SshWriter Raw(ReadOnlySpan<byte> v) { _s.Write(v); return this; }
    public SshWriter Str(ReadOnlySpan<byte> v) => U32((uint)v.Length).Raw(v);
    public SshWriter Str(string v) => Str(System.Text.Encoding.UTF8.GetBytes(v));
    public SshWriter Mpint(Org.BouncyCastle.Math.BigInteger v) => Str(v.SignValue == 0 ? [] : v.ToByteArray());
    public byte[] ToArray() => _s.ToArray();
    public int Length => (int)_s.Length;
}

/// <summary>OpenBSD's bcrypt_pbkdf (SHA-512 + Eksblowfish), as used by "openssh-key-v1" files.</summary>
static class BcryptPbkdf
{
    static uint[]? _pi;

    /// <summary>The Blowfish initial state is the fraction of pi: 18 P words then 4 × 256 S words.</summary>
    static uint[] Pi()
    {
        if (_pi is { } done) return done;
        const int words = 18 + 1024, bits = words * 32, guard = 64;
        var one = BigInteger.One << (bits + guard);
        static BigInteger Atan(BigInteger one, int x)
        {
            BigInteger term = one / x, sum = term, xx = x * x;
            for (int k = 1; !term.IsZero; k++)
            {
                term /= xx;
                var t = term / (2 * k + 1);
                sum += (k & 1) == 1 ? -t : t;
            }
            return sum;
        }
        var pi = (16 * Atan(one, 5) - 4 * Atan(one, 239)) >> guard;
        var frac = (pi - (new BigInteger(3) << bits)).ToByteArray(isUnsigned: true, isBigEndian: true);
        var padded = new byte[words * 4];
        frac.CopyTo(padded, padded.Length - frac.Length);
        var w = new uint[words];
        for (int i = 0; i < words; i++) w[i] = BinaryPrimitives.ReadUInt32BigEndian(padded.AsSpan(i * 4));
        return _pi = w;
    }

    sealed class Blowfish
    {
        public readonly uint[] P = new uint[18], S = new uint[1024];
        public Blowfish() { var pi = Pi(); Array.Copy(pi, P, 18); Array.Copy(pi, 18, S, 0, 1024); }

        uint F(uint x) => ((S[x >> 24] + S[256 + ((x >> 16) & 0xff)]) ^ S[512 + ((x >> 8) & 0xff)]) + S[768 + (x & 0xff)];

        public void Encipher(ref uint l, ref uint r)
        {
            uint xl = l ^ P[0], xr = r;
            for (int i = 1; i <= 16; i += 2)
            {
                xr ^= F(xl) ^ P[i];
                xl ^= F(xr) ^ P[i + 1];
            }
            l = xr ^ P[17];
            r = xl;
        }

        static uint Word(byte[] d, ref int j)
        {
            uint v = 0;
            for (int i = 0; i < 4; i++, j = (j + 1) % d.Length) v = (v << 8) | d[j];
            return v;
        }

        /// <summary>Expand0state when data is null, expandstate otherwise.</summary>
        public void Expand(byte[]? data, byte[] key)
        {
            int j = 0;
            for (int i = 0; i < 18; i++) P[i] ^= Word(key, ref j);
            j = 0;
            uint l = 0, r = 0;
            for (int i = 0; i < 18 + 1024; i += 2)
            {
                if (data is not null) { l ^= Word(data, ref j); r ^= Word(data, ref j); }
                Encipher(ref l, ref r);
                if (i < 18) { P[i] = l; P[i + 1] = r; }
                else { S[i - 18] = l; S[i - 17] = r; }
            }
        }
    }

    static byte[] Hash(byte[] sha2pass, byte[] sha2salt)
    {
        var bf = new Blowfish();
        bf.Expand(sha2salt, sha2pass);
        for (int i = 0; i < 64; i++) { bf.Expand(null, sha2salt); bf.Expand(null, sha2pass); }
        var magic = "OxychromaticBlowfishSwatDynamite"u8;
        var c = new uint[8];
        for (int i = 0; i < 8; i++) c[i] = BinaryPrimitives.ReadUInt32BigEndian(magic[(i * 4)..]);
        for (int n = 0; n < 64; n++)
            for (int i = 0; i < 8; i += 2) bf.Encipher(ref c[i], ref c[i + 1]);
        var o = new byte[32];
        for (int i = 0; i < 8; i++) BinaryPrimitives.WriteUInt32LittleEndian(o.AsSpan(i * 4), c[i]);
        return o;
    }

    public static byte[] Derive(byte[] pass, byte[] salt, int rounds, int keyLen)
    {
        // Accepts an empty pass, an empty salt and a salt over 1 MiB, all of which OpenBSD's
        // bcrypt_pbkdf rejects by returning -1. The checks on rounds and on a key length from 1 to
        // 1024 bytes match OpenBSD.
        if (rounds < 1 || keyLen < 1 || keyLen > 1024) throw new FormatException("bad kdf parameters");
        var key = new byte[keyLen];
        int stride = (keyLen + 31) / 32, amt = (keyLen + stride - 1) / stride;
        var sha2pass = SHA512.HashData(pass);
        var countsalt = new byte[salt.Length + 4];
        salt.CopyTo(countsalt, 0);
        int left = keyLen;
        for (uint count = 1; left > 0; count++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(countsalt.AsSpan(salt.Length), count);
            var tmp = Hash(sha2pass, SHA512.HashData(countsalt));
            var output = (byte[])tmp.Clone();
            for (int r = 1; r < rounds; r++)
            {
                tmp = Hash(sha2pass, SHA512.HashData(tmp));
                for (int k = 0; k < 32; k++) output[k] ^= tmp[k];
            }
            amt = Math.Min(amt, left);
            int i;
            for (i = 0; i < amt; i++)
            {
                int dest = i * stride + (int)(count - 1);
                if (dest >= keyLen) break;
                key[dest] = output[i];
            }
            left -= i;
        }
        return key;
    }
}
