using System.Text;

namespace LorbeLia.Windows.Services;

/// <summary>
/// An append-only log file that rotates: when a line would take it past maxBytes, the file
/// becomes "&lt;path&gt;.1" (replacing the older one) and a new file starts. Safe to call from
/// any thread; a failed write is dropped, so logging never breaks the caller.
/// </summary>
internal sealed class LogFile
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly object _gate = new();

    public LogFile(string path, long maxBytes)
    {
        _path = path;
        _maxBytes = maxBytes;
    }

    public void Write(string line)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {line}{Environment.NewLine}");
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var info = new FileInfo(_path);
                if (info.Exists && info.Length > 0 && info.Length + bytes.Length > _maxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
