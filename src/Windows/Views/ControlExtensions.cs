/*
 * Lets any value be configured inline: it runs the action on the value, then returns the same
 * value.
 */
namespace LorbeLia.Windows.Views;

/// <summary>控件初始化的小扩展。</summary>
internal static class ControlExtensions
{
    /// <summary>链式初始化助手：对控件执行设置后返回它自身。</summary>
    public static T With<T>(this T control, Action<T> set)
    {
        set(control);
        return control;
    }
}
