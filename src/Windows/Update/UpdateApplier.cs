/*
 * Installs an update package in steps. Stage extracts a zip into a fresh folder under a staging
 * root, checking entry count, total size and paths. LaunchApplier starts the staged executable
 * with --apply-update, --pid and --target, and the helper reads these back with TryParseApplyArgs.
 * Apply then waits for the given process to exit and copies the staged files over the target
 * folder. Each replaced file is first renamed to a .old sibling and restored if copying fails;
 * Cleanup later removes the staging root and any leftover .old files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Update;

public static class UpdateApplier
{
    public const string ExeName = "LorbeLia.exe";
    public const string ApplyFlag = "--apply-update";
    private const string BackupSuffix = ".old";
    /// <summary>
    /// 1L &lt;&lt; 30 is 1 GiB of declared uncompressed size, summed over all entries.
    /// </summary>
    private const long MaxExtractedBytes = 1L << 30;
    private const int MaxEntries = 5000;

    /// <summary>
    /// Extracts the package into a new randomly named folder under stagingRoot and returns that
    /// folder's path. The package must hold LorbeLia.exe at its top level.
    /// </summary>
    public static string Stage(string zipPath, string stagingRoot)
    {
        // The "N" format gives 32 hex digits without hyphens, so each staging call gets its own
        // folder.
        var dir = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            if (zip.Entries.Count > MaxEntries)
                throw new InvalidDataException("update package has too many files");
            long total = 0;
            // The trailing separator makes the prefix check exact, so a sibling folder such as
            // "abc2" cannot pass as inside "abc".
            var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                // Uses each entry's declared length and checks it before extracting, so the entry
                // that crosses the limit is never written.
                total += entry.Length;
                if (total > MaxExtractedBytes)
                    throw new InvalidDataException("update package is too large");
                // GetFullPath resolves ".." segments, so an entry such as "../x" lands outside
                // root and the next check rejects it.
                var dest = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                if (!dest.StartsWith(root, StringComparison.Ordinal))
                    throw new InvalidDataException("update package entry escapes the folder: " + entry.FullName);
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                    Directory.CreateDirectory(dest);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // With overwrite set to false, a duplicate entry name throws instead of
                    // replacing the file extracted earlier.
                    entry.ExtractToFile(dest, overwrite: false);
                }
            }
            if (!File.Exists(Path.Combine(dir, ExeName)))
                throw new InvalidDataException("update package does not contain " + ExeName);
            return dir;
        }
        catch
        {
            // Any failure, including the checks above, removes the partly filled folder before
            // rethrowing.
            TryDeleteDirectory(dir);
            throw;
        }
    }

    /// Starts the staged copy as a helper that installs it over [targetDir] once this
    /// process has exited.
    public static Process LaunchApplier(string stagedDir, string targetDir, int pid, bool startMinimized = false)
    {
        var psi = new ProcessStartInfo(Path.Combine(stagedDir, ExeName))
        {
            WorkingDirectory = stagedDir,
            UseShellExecute = false,
        };
        // ArgumentList quotes each argument on its own, so a target path with spaces arrives as
        // one argument.
        psi.ArgumentList.Add(ApplyFlag);
        psi.ArgumentList.Add("--pid");
        psi.ArgumentList.Add(pid.ToString());
        psi.ArgumentList.Add("--target");
        psi.ArgumentList.Add(targetDir);
        if (startMinimized)
            psi.ArgumentList.Add("--minimized");
        return Process.Start(psi) ?? throw new InvalidOperationException("could not start the updater");
    }

    public static bool TryParseApplyArgs(string[] args, out ApplyArgs? parsed)
    {
        parsed = null;
        if (!args.Contains(ApplyFlag))
            return false;
        string? pid = null, target = null;
        // Stops one short of the end because each flag takes its value from the next slot, so a
        // trailing flag with no value is ignored. A repeated flag keeps its last value.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--pid") pid = args[i + 1];
            else if (args[i] == "--target") target = args[i + 1];
        }
        // A missing or non-numeric pid, a pid of zero or below, or a blank target rejects the
        // arguments and leaves parsed null.
        if (!int.TryParse(pid, out int value) || value <= 0 || string.IsNullOrWhiteSpace(target))
            return false;
        parsed = new ApplyArgs(value, target!, StartupOptions.Parse(args).Minimized);
        return true;
    }

    public static void Apply(string stagedDir, string targetDir, int waitForPid, TimeSpan timeout)
    {
        // Compares normalized full paths without trailing separators, so "C:\a" and "C:\a\" count
        // as equal. Installing a folder onto itself would rename each source file to .old before
        // copying it.
        if (Path.GetFullPath(stagedDir).TrimEnd(Path.DirectorySeparatorChar)
            == Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar))
            throw new InvalidOperationException("staging and target folders are the same");
        if (!File.Exists(Path.Combine(stagedDir, ExeName)))
            throw new InvalidDataException(ExeName + " missing from the staged update");

        // Blocks until the old process exits, or throws TimeoutException before anything in the
        // target has been touched.
        WaitForExit(waitForPid, timeout);
        Directory.CreateDirectory(targetDir);
        // Move every overwritten file aside as .old before touching it, so a failed copy
        // can be rolled back.
        var backedUp = new List<(string Dest, string Backup)>();
        var written = new List<string>();
        try
        {
            // The search is recursive and relative paths keep their subfolders. Files in the
            // target that are not in the package are left alone.
            foreach (var src in Directory.EnumerateFiles(stagedDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(stagedDir, src);
                var dest = Path.Combine(targetDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))
                {
                    var backup = dest + BackupSuffix;
                    // Moving with overwrite also replaces a .old file left behind by an earlier
                    // run.
                    Retry(() => File.Move(dest, backup, overwrite: true)); // also displaces a running old exe
                    backedUp.Add((dest, backup));
                }
                // Overwrite can stay false because the move above has already cleared dest.
                Retry(() => File.Copy(src, dest, overwrite: false));
                written.Add(dest);
            }
        }
        catch
        {
            // Rollback first deletes every newly written file, then moves each backup back to its
            // original name. A backup that cannot be moved back stays as .old.
            foreach (var dest in written)
                TryDelete(dest);
            foreach (var (dest, backup) in backedUp)
            {
                TryDelete(dest);
                try { File.Move(backup, dest, overwrite: true); } catch (IOException) { }
            }
            throw;
        }
        // Backups are deleted only after every file has been copied; a locked .old file is left
        // for Cleanup.
        foreach (var (_, backup) in backedUp)
            TryDelete(backup);
    }

    public static void Cleanup(string stagingRoot, string targetDir)
    {
        // Removes the whole staging root, not just one staged folder, and ignores errors.
        TryDeleteDirectory(stagingRoot);
        try
        {
            // IO and access errors during the search are ignored too.
            foreach (var stale in Directory.EnumerateFiles(targetDir, "*" + BackupSuffix, SearchOption.AllDirectories))
                TryDelete(stale);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which here
            // means the old instance has already exited.
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit(timeout))
                throw new TimeoutException("the running LorbeLia did not exit in time");
        }
        catch (ArgumentException) { /* already gone */ }
    }

    private static void Retry(Action action)
    {
        // Makes up to 10 attempts, sleeping 200 ms between them, so about 1.8 s of waiting in all.
        // The tenth IO or access failure propagates, and any other exception propagates at once.
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 10)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
