using System.Diagnostics;

namespace LorbeLia.Mac.Platform;

/// <summary>Runs the macOS command-line tools the platform classes use, by their macOS path. On any
/// other system the stand-in of the same name runs instead: the build copies stubs/mac-host beside
/// the program as mac-host/ (README).</summary>
static class MacTool
{
    private static readonly string StandIns = Path.Combine(AppContext.BaseDirectory, "mac-host");

    /// <summary>Waits for the tool and returns its exit code and output. Throws Win32Exception when
    /// the tool cannot be started.</summary>
    public static (int Exit, string Out, string Err) Run(string tool, IEnumerable<string> args, string? stdin = null)
    {
        var command = Command(tool);
        var psi = new ProcessStartInfo(command[0]);
        foreach (var arg in command.Skip(1).Concat(args)) psi.ArgumentList.Add(arg);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.RedirectStandardInput = stdin != null;
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("cannot start " + tool);
        if (stdin != null)
        {
            process.StandardInput.Write(stdin);
            process.StandardInput.Close();
        }
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // What a stand-in reports (a notification, an opened URL) shows in the program's terminal.
        if (!OperatingSystem.IsMacOS()) Console.Error.Write(err.Result);
        return (process.ExitCode, output, err.Result);
    }

    /// <summary>The command line that runs the tool: its macOS path, or elsewhere /bin/sh and the stand-in.</summary>
    public static string[] Command(string tool) =>
        OperatingSystem.IsMacOS() ? [tool] : ["/bin/sh", Path.Combine(StandIns, Path.GetFileName(tool))];
}
