namespace LorbeLia.Windows.Views;

/// <summary>
/// Pages of the main window, in the order of its navigation list (Snapshots names its files
/// "{(int)page}-{page}").
/// </summary>
internal enum MainPage
{
    Vault,
    Settings,
    Diagnostics,
}
