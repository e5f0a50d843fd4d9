/*
 * Shows a modal prompt after vault creation that offers an immediate backup export or lets the
 * user skip it. Both buttons close the window. The export button also sets a local flag, and once
 * the modal await returns, that flag decides whether ExportWindow opens over the same owner.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Lumen.UI.Controls;
using LorbeLia.Windows.Services;
using System.Threading.Tasks;

namespace LorbeLia.Windows.Views;

internal static class CreatedPrompt
{
    public static async Task ShowAsync(Window owner, ShellController shell)
    {
        var export = DialogKit.Btn("现在导出备份…", 150, "primary");
        export.IsDefault = true;
        var skip = DialogKit.Btn("暂时跳过", 110);
        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                Ui.Text("密码库已创建", "title"),
                Ui.Text("现在导出一份加密备份吧：万一这台电脑出问题，凭备份文件和主密码仍能恢复全部内容。\n备份文件用你另外设定的密码加密。", "secondary"),
                new InfoBar { Severity = Severity.Error, Message = "主密码不会保存在任何地方，也没有“找回密码”功能。\n如果忘记主密码（以及你选用的密钥文件），密码库里的所有内容将永远无法打开，开发者和本程序都帮不上忙。\n建议创建后立刻导出一份加密备份，并把主密码记在安全的地方。" },
                DialogKit.ButtonRow(skip, export),
            },
        };
        var window = DialogKit.Create(shell, "密码库已创建", 520, content);
        bool exportNow = false;
        export.Click += (_, _) => { exportNow = true; window.Close(); };
        skip.Click += (_, _) => window.Close();
        await window.ShowModalAsync(owner);
        // The export dialog opens only after this prompt has closed, so the two modals never stack
        // on the owner.
        if (exportNow) await ExportWindow.ShowAsync(owner, shell);
    }
}
