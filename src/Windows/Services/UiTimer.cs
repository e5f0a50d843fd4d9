using Avalonia.Threading;

namespace LorbeLia.Windows.Services;

internal static class UiTimer
{
    /// <summary>
    /// Starts a timer on the UI thread's dispatcher that runs <paramref name="tick"/> every
    /// <paramref name="interval"/> until the caller stops it.
    /// </summary>
    public static DispatcherTimer Start(TimeSpan interval, Action tick) =>
        new(interval, DispatcherPriority.Normal, (_, _) => tick());
}
