namespace LorbeLia.Windows.Services;

/// <summary>How a short status message reads (ShowStatus; MainWindow maps it to a toast severity).</summary>
public enum StatusKind
{
    Info,
    Success,
    Warning,
    Error,
}
