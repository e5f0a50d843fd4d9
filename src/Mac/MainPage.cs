namespace LorbeLia.Mac;

/// <summary>Pages of the main window, in the order of its navigation list ("密码库", "设置").</summary>
public enum MainPage
{
    Vault,
    Settings,
}
