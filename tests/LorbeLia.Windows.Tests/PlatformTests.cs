using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Tests;

/// <summary>Rules of the Windows platform classes (on Linux they run over stubs/windows-host).</summary>
public class PlatformTests
{
    [Fact]
    public void SecondLaunchAsksTheFirstToShowItsWindow()
    {
        // A unique suffix keeps parallel runs off each other's mutex.
        string suffix = ".test-" + Guid.NewGuid().ToString("N")[..8];
        using var activated = new ManualResetEventSlim();
        var first = new SingleInstance(suffix);
        first.ActivationRequested += activated.Set;
        Assert.True(first.TryAcquire());

        // The refused launch signals the first instance. That signal arrives on another thread,
        // hence the wait.
        Assert.False(LaunchOnOwnThread(suffix));
        Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));

        // Once the first instance is disposed, a new launch takes over.
        first.Dispose();
        Assert.True(LaunchOnOwnThread(suffix));
    }

    // A mutex belongs to a thread (and a thread may take it again), so each later launch gets a
    // thread of its own.
    private static bool LaunchOnOwnThread(string suffix)
    {
        bool acquired = false;
        var thread = new Thread(() => { using var instance = new SingleInstance(suffix); acquired = instance.TryAcquire(); });
        thread.Start();
        thread.Join();
        return acquired;
    }

    [Fact]
    public void LogFileRotatesBeforePassingItsLimit()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lorbelia-log-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "sub", "app.log");
        try
        {
            // A 300-byte limit forces several rotations over 20 lines. Neither file may pass it.
            var log = new LogFile(path, 300);
            for (int i = 0; i < 20; i++) log.Write("line " + i);

            Assert.True(new FileInfo(path).Length <= 300);
            Assert.True(new FileInfo(path + ".1").Length <= 300);
            Assert.EndsWith(" line 19", File.ReadAllLines(path)[^1]);
            // Older rotations are dropped: the kept lines are the newest, in order.
            var kept = File.ReadAllLines(path + ".1").Concat(File.ReadAllLines(path))
                .Select(l => int.Parse(l[(l.LastIndexOf(' ') + 1)..])).ToArray();
            // The kept numbers must be one run ending at 19, with nothing missing or reordered.
            Assert.Equal(Enumerable.Range(20 - kept.Length, kept.Length), kept);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void LogFileKeepsLinesWholeAcrossThreads()
    {
        string path = Path.Combine(Path.GetTempPath(), "lorbelia-log-" + Guid.NewGuid().ToString("N") + ".log");
        try
        {
            var log = new LogFile(path, 1 << 20);
            // 400 concurrent writers. Every line must parse to one number, and the sorted set must
            // be exactly 0..399: no torn, lost or doubled lines.
            Parallel.For(0, 400, i => log.Write("entry " + i));
            var numbers = File.ReadAllLines(path).Select(l => int.Parse(l[(l.LastIndexOf(' ') + 1)..])).Order();
            Assert.Equal(Enumerable.Range(0, 400), numbers);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ClipboardWriteChangesTheSequenceAndClearEmptiesIt()
    {
        using var owner = new ClipboardOwnerWindow();
        var clip = new ClipboardAccess();
        uint before = ClipboardAccess.SequenceNumber();

        // CRLF and non-ASCII text must round-trip. Both the write and the clear change the
        // sequence number.
        Assert.True(clip.WriteText(owner.Handle, "s3cret 密码\r\nline", sensitive: true));
        uint written = ClipboardAccess.SequenceNumber();
        Assert.NotEqual(before, written);
        Assert.Equal(new ClipReadResult(ClipReadStatus.Ok, "s3cret 密码\r\nline"), clip.Read(owner.Handle));

        Assert.True(clip.Clear(owner.Handle));
        Assert.NotEqual(written, ClipboardAccess.SequenceNumber());
        Assert.Equal(ClipReadStatus.Empty, clip.Read(owner.Handle).Status);
    }
}
