using System.Diagnostics;
using System.IO.Compression;

namespace LorbeLia.Mac.Platform;

/// <summary>Installs a downloaded update: a zip holding LorbeLia.app, unpacked by ditto (which keeps the
/// bundle's permissions, symlinks and signature), then swapped in for the running bundle after
/// this process has exited.</summary>
static class MacUpdateApplier
{
    private const string BundleName = "LorbeLia.app";
    private const long MaxExtractedBytes = 1L << 30;
    private const int MaxEntries = 20000;

    /// <summary>Unpacks the package into a new folder under stagingDir and returns the staged
    /// LorbeLia.app. The entries are checked first against a count and a size limit.</summary>
    public static string Stage(string readyPath, string stagingDir)
    {
        var dir = Path.Combine(stagingDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            using (var zip = ZipFile.OpenRead(readyPath))
            {
                if (zip.Entries.Count > MaxEntries) throw new InvalidDataException("update package has too many files");
                if (zip.Entries.Sum(e => e.Length) > MaxExtractedBytes) throw new InvalidDataException("update package is too large");
                var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
                if (zip.Entries.FirstOrDefault(e => !Path.GetFullPath(Path.Combine(dir, e.FullName)).StartsWith(root, StringComparison.Ordinal)) is { } bad)
                    throw new InvalidDataException("update package entry escapes the folder: " + bad.FullName);
            }
            var (exit, _, err) = MacTool.Run("/usr/bin/ditto", ["-x", "-k", readyPath, dir]);
            if (exit != 0) throw new InvalidDataException("update package cannot be unpacked: " + err.Trim());
            var app = Path.Combine(dir, BundleName);
            if (!File.Exists(Path.Combine(app, "Contents", "MacOS", "LorbeLia")))
                throw new InvalidDataException("update package does not contain " + BundleName);
            return app;
        }
        catch
        {
            try { Directory.Delete(dir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Starts a detached shell that waits for pid to end, moves the old bundle aside, moves
    /// the staged one into its place (putting the old one back if that fails) and opens the result.</summary>
    public static void LaunchSwap(string stagedPath, string targetBundle, int pid)
    {
        const string script = """
            while kill -0 "$1" 2>/dev/null; do sleep 0.2; done
            rm -rf "$3.old"
            if mv "$3" "$3.old"; then
              if mv "$2" "$3"; then rm -rf "$3.old"; else mv "$3.old" "$3"; fi
            fi
            bundle=$3; shift 3
            exec "$@" "$bundle"
            """;
        // The arguments after the bundle are the open command (MacTool: the stand-in off macOS).
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var arg in new[] { "-c", script, "lorbelia-update", pid.ToString(), stagedPath, targetBundle }.Concat(MacTool.Command("/usr/bin/open")))
            psi.ArgumentList.Add(arg);
        using var _ = Process.Start(psi) ?? throw new InvalidOperationException("could not start the updater");
    }
}
