/*
 * An info bar that stays closed until a message arrives: Say shows success or error, Busy shows
 * progress, and Hide closes it.
 */
using Lumen.UI.Controls;

namespace LorbeLia.Windows.Views;

/// <summary>流程状态条。</summary>
internal sealed class StatusBar : InfoBar
{
    public StatusBar() => IsOpen = false;

    public void Say(string text, bool ok)
    {
        Severity = ok ? Severity.Success : Severity.Error;
        Message = text;
        // An empty message closes the bar, though the severity is still updated; a null text
        // throws here.
        IsOpen = text.Length > 0;
    }

    public void Busy(string text)
    {
        Severity = Severity.Info;
        Message = text;
        IsOpen = true;
    }

    public void Hide() => IsOpen = false;
}
