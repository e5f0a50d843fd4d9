/*
 * Tests DpapiKeyStore, which loads a 32-byte key from a protected file in a directory, creates
 * one, or migrates a plaintext base64 key into protected form, and reports which of these
 * happened. A fake protector wraps keys with a marker byte and XOR, so tests can write unreadable
 * files and force protection to fail. An injected generator fixes the key that creation would
 * produce. One test interleaves two concurrent first loads through the protector's Unprotect calls
 * and checks that they settle on a single key and file.
 */
using System.Security.Cryptography;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

public sealed class KeyStoreTests : IDisposable
{
    /// <summary>Reversible wrapping with a marker byte; Unprotect refuses data it did not wrap.</summary>
    private sealed class FakeProtector(bool failProtect = false) : IKeyProtector
    {
        /// <summary>
        /// Marker 0xD1, then each byte XOR 0x5A; with failProtect set, Protect throws
        /// CryptographicException as a DPAPI failure would.
        /// </summary>
        public byte[] Protect(byte[] plaintext) =>
            failProtect ? throw new CryptographicException("no DPAPI") : [0xD1, .. plaintext.Select(b => (byte)(b ^ 0x5A))];

        public byte[] Unprotect(byte[] wrapped) =>
            wrapped.Length > 0 && wrapped[0] == 0xD1 ? [.. wrapped.Skip(1).Select(b => (byte)(b ^ 0x5A))] : throw new CryptographicException("not ours");
    }

    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp directory, which
    /// Dispose removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lorbelia-key-").FullName;
    private string Protected => Path.Combine(_dir, DpapiKeyStore.FileName);
    private string Plain => Path.Combine(_dir, "devkey.b64");
    /// <summary>
    /// Bytes seed through seed+31, so different seeds give keys that can be told apart.
    /// </summary>
    private static byte[] Key(byte seed) => [.. Enumerable.Range(0, 32).Select(i => (byte)(i + seed))];

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void CreatesProtectedKeyThenReadsItBack()
    {
        // The first load finds no file and wraps Key(1); the second load has a different
        // generator, so getting Key(1) back shows that it read the file.
        var first = new DpapiKeyStore(new FakeProtector(), () => Key(1)).LoadOrCreate(_dir);
        Assert.Equal(KeySource.Created, first.Source);
        Assert.Equal(Convert.ToBase64String(Key(1)), first.KeyBase64);
        var again = new DpapiKeyStore(new FakeProtector(), () => Key(9)).LoadOrCreate(_dir);
        Assert.Equal((KeySource.Dpapi, first.KeyBase64), (again.Source, again.KeyBase64));
    }

    /// <summary>
    /// Both contents make the load throw rather than fall back to the valid plaintext key beside
    /// them, and both files stay as they were.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1, 2, 3 })]          // not decryptable
    [InlineData(new byte[] { 0xD1, 1, 2, 3 })]    // decrypts to the wrong size
    public void UnreadableProtectedKeyFailsClosedAndIsKept(byte[] content)
    {
        File.WriteAllBytes(Protected, content);
        File.WriteAllText(Plain, Convert.ToBase64String(Key(2)));
        Assert.Throws<DevKeyException>(() => new DpapiKeyStore(new FakeProtector(), () => Key(3)).LoadOrCreate(_dir));
        Assert.Equal(content, File.ReadAllBytes(Protected));
        Assert.True(File.Exists(Plain));
    }

    [Fact]
    public void PlaintextKeyIsMigratedAndRemoved()
    {
        // The trailing newline is tolerated; no generator is passed, since migration reuses the
        // existing key.
        File.WriteAllText(Plain, Convert.ToBase64String(Key(4)) + "\n");
        var r = new DpapiKeyStore(new FakeProtector()).LoadOrCreate(_dir);
        Assert.Equal((KeySource.Migrated, Convert.ToBase64String(Key(4))), (r.Source, r.KeyBase64));
        Assert.False(File.Exists(Plain));
        // After migration, the next load reads the protected file.
        Assert.Equal(KeySource.Dpapi, new DpapiKeyStore(new FakeProtector()).LoadOrCreate(_dir).Source);
    }

    [Fact]
    public void PlaintextKeyStaysInUseWithWarningWhenProtectFails()
    {
        File.WriteAllText(Plain, Convert.ToBase64String(Key(5)));
        // Protection fails, so the plaintext key is still returned with a warning and kept on
        // disk, and no protected file is written.
        var r = new DpapiKeyStore(new FakeProtector(failProtect: true)).LoadOrCreate(_dir);
        Assert.Equal(KeySource.PlaintextFallback, r.Source);
        Assert.NotNull(r.Warning);
        Assert.True(File.Exists(Plain));
        Assert.False(File.Exists(Protected));
    }

    [Theory]
    [InlineData("not base64!", false)]
    [InlineData("AAAA", false)]                 // valid base64, wrong size
    [InlineData(null, true)]                   // no files: a new key that cannot be protected
    public void BadPlaintextOrUnprotectableNewKeyThrows(string? plain, bool failProtect)
    {
        // "AAAA" decodes to 3 bytes instead of 32; in every row nothing protected is left behind.
        if (plain is not null) File.WriteAllText(Plain, plain);
        Assert.Throws<DevKeyException>(() => new DpapiKeyStore(new FakeProtector(failProtect), () => Key(6)).LoadOrCreate(_dir));
        Assert.False(File.Exists(Protected));
    }

    /// <summary>The first load's read-back lets a second load write and read back its copy; that second load
    /// then moves its copy only once the first load is done.</summary>
    private sealed class SecondLoadInside(string dir) : IKeyProtector
    {
        private readonly FakeProtector _inner = new();
        /// <summary>
        /// The first load's read-back waits on _secondReadBack and the second's on _firstDone; the
        /// 10-second timeouts keep a deadlock from hanging the run.
        /// </summary>
        private readonly ManualResetEventSlim _secondReadBack = new(), _firstDone = new();
        private int _readBacks;
        public Task<KeyLoadResult>? Second;
        public void FirstDone() => _firstDone.Set();
        public byte[] Protect(byte[] plaintext) => _inner.Protect(plaintext);

        public byte[] Unprotect(byte[] wrapped)
        {
            // Interlocked numbering tells the loads apart: call 1 is the first load's read-back
            // and call 2 the second's, while later calls only unwrap.
            switch (Interlocked.Increment(ref _readBacks))
            {
                case 1:
                    Second = Task.Run(() => new DpapiKeyStore(this, () => Key(8)).LoadOrCreate(dir));
                    _secondReadBack.Wait(TimeSpan.FromSeconds(10));
                    break;
                case 2:
                    _secondReadBack.Set();
                    _firstDone.Wait(TimeSpan.FromSeconds(10));
                    break;
            }
            return _inner.Unprotect(wrapped);
        }
    }

    [Fact]
    public async Task TwoFirstLoadsAtOnceAgreeOnOneKey()
    {
        var protector = new SecondLoadInside(_dir);
        // Key(7) and Key(8) differ, so equal results mean one load adopted the other's key.
        var first = new DpapiKeyStore(protector, () => Key(7)).LoadOrCreate(_dir);
        protector.FirstDone();
        var second = await protector.Second!;
        Assert.Equal(first.KeyBase64, second.KeyBase64);
        Assert.Equal(first.KeyBase64, new DpapiKeyStore(new FakeProtector()).LoadOrCreate(_dir).KeyBase64);
        // Only the protected file remains, so neither load leaves its own copy or a temporary file
        // behind.
        Assert.Equal([DpapiKeyStore.FileName], Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Fact]
    public void WrongSizedGeneratorIsRefused()
    {
        // A 16-byte generated key is refused before anything is written.
        Assert.Throws<DevKeyException>(() => new DpapiKeyStore(new FakeProtector(), () => new byte[16]).LoadOrCreate(_dir));
        Assert.False(File.Exists(Protected));
    }
}
