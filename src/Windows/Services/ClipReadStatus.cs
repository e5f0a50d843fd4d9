namespace LorbeLia.Windows.Services;

/// <summary>The outcome of <see cref="ClipboardAccess.Read"/>.</summary>
internal enum ClipReadStatus
{
    /// <summary>The clipboard held text.</summary>
    Ok,
    /// <summary>The clipboard held no text.</summary>
    Empty,
    /// <summary>Another program kept the clipboard open.</summary>
    Busy,
}
