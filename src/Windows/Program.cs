/*
 * Main picks one of three modes from the arguments: relaying Firefox native messages, applying an
 * update, or running the normal UI. The first two return 0 before the single-instance mutex is
 * created, so they never block or count as a running copy. In UI mode the mutex is held for the
 * whole Avalonia run and released in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Lumen.UI;
using LorbeLia.Windows.Services;
using LorbeLia.Windows.Update;

namespace LorbeLia.Windows;

/// <summary>
/// 程序入口。单实例以 OS 级互斥量抢占：第二次启动的进程在 Avalonia 启动前就观察到互斥量已被占，
/// 直接退出（不进 Avalonia）。
/// 见 <see cref="SingleInstance"/>。
/// </summary>
internal static class Program
{
    /// <summary>
    /// Readable across the assembly while the UI runs; disposed when Main exits.
    /// </summary>
    internal static SingleInstance? Single { get; private set; }

    /// <summary>
    /// Win32 windowing and COM-based dialogs need a single-threaded apartment main thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Firefox 原生消息通道（放在一切单实例/Avalonia 之前）：此时不能起 App，
        // 只做转发，完成后退出。见 Services/FirefoxBridge.cs。
        if (Services.FirefoxBridge.IsNativeInvocation(args))
        {
            // Blocks synchronously because Main is not async.
            Services.FirefoxBridge.RelayAsync().GetAwaiter().GetResult();
            return 0;
        }

        // 应用更新自调用：exe 自己充当"应用更新器"。先于单实例与 Avalonia 处理——
        // 此进程要等旧进程退出、然后覆盖旧文件、再启动新版，全程不能起 App（否则两份 exe 同时跑）。
        if (UpdateApplier.TryParseApplyArgs(args, out var apply))
        {
            RunApply(apply);
            return 0; // 新版由 RunApply 末尾启动，本进程没有自己的 UI
        }

        Single = new SingleInstance(App.InstanceSuffix);
        if (!Single.TryAcquire())
        {
            // 已有实例在跑：自己静默退出，不抬窗、不占窗口资源。
            Single.Dispose();
            return 0;
        }

        // 持有互斥量直到 Avalonia 退出，finally 中释放。
        try
        {
            // With OnExplicitShutdown, closing the last window does not end the app; the call
            // returns only after an explicit shutdown, and its exit code becomes the process exit
            // code.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        finally
        {
            Single.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UseWin32()
            .UseSkia()
            .UseHarfBuzz()
            .UseLumen()
            .LogToTrace();

    /// <summary>
    /// 更新器模式（exe 自调用）：等旧进程结束 → 用 staging 覆盖旧目录 → 启动新版。
    /// 失败时弹出警告；目标目录中存在新版 exe 时仍会启动它。
    /// </summary>
    private static void RunApply(ApplyArgs apply)
    {
        var newExe = Path.Combine(apply.Target, "LorbeLia.exe");
        try
        {
            // The directory this exe runs from is the source; Apply waits up to 30 seconds for
            // process Pid to exit.
            UpdateApplier.Apply(AppContext.BaseDirectory, apply.Target, apply.Pid, TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            NativeDialogs.Warning("LorbeLia 更新", Strings.UpdateApplyFailed(ex.Message));
        }

        // Also reached after a caught failure, so any exe already in Target is still launched.
        if (File.Exists(newExe))
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(newExe)
            {
                WorkingDirectory = apply.Target,
                UseShellExecute = false,
            };
            if (apply.StartMinimized)
                startInfo.ArgumentList.Add("--minimized");
            // Only the Process handle is disposed; the launched program keeps running.
            using var _ = System.Diagnostics.Process.Start(startInfo);
        }
    }
}
