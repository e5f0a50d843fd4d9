/*
 * Builds the copy-diagnostics text line by line from the core's diagnostics JSON, the app version
 * and a supplied time. A missing core or platform value prints "?". The SSH and update lines
 * appear only when those members are JSON objects.
 */
namespace LorbeLia.Windows.Logic;

using System.Text;
using System.Text.Json;

/// <summary>
/// 「复制诊断」的文本 —— 写在逻辑层,测得到,别落在样板 UI 里。
/// 只含大概状态,不含密钥、口令、公钥指纹。
/// </summary>
public static class DiagnosticsText
{
    public static string Build(JsonElement diag, string appVersion, DateTimeOffset now)
    {
        var sb = new StringBuilder();
        sb.AppendLine("LorbeLia 诊断信息");
        // The zzz specifier prints the supplied value's own offset, such as +08:00, so the time is
        // not converted to UTC.
        sb.AppendLine($"时间: {now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"应用版本: {appVersion}");
        sb.AppendLine($"核心版本: {JsonRead.Str(diag, "core", "?")}");
        sb.AppendLine($"平台: {JsonRead.Str(diag, "platform", "?")}");
        sb.AppendLine($"丢弃的事件数: {JsonRead.Long(diag, "events_dropped")}");

        var ssh = JsonRead.Obj(diag, "ssh");
        if (ssh.ValueKind == JsonValueKind.Object)
        {
            // The error suffix is appended only when this string is non-empty.
            var err = JsonRead.Str(ssh, "error");
            sb.AppendLine(
                $"SSH 代理: {(JsonRead.Bool(ssh, "enabled") ? "开" : "关")}" +
                $"，状态 {JsonRead.Str(ssh, "state")}，管道 {JsonRead.Str(ssh, "pipe")}，"
                + $"已加载 {JsonRead.Long(ssh, "keys_loaded")} 把（{JsonRead.Str(ssh, "keys_state")}）"
                + (err.Length > 0 ? "，错误: " + err : ""));
        }
        var upd = JsonRead.Obj(diag, "update");
        if (upd.ValueKind == JsonValueKind.Object)
        {
            sb.AppendLine(
                $"更新: 状态 {JsonRead.Str(upd, "state")}，当前 {JsonRead.Str(upd, "current_name")}"
                + $"（{JsonRead.Long(upd, "current_code")}），{(JsonRead.Bool(upd, "enabled") ? "已启用" : "未启用")}");
        }
        return sb.ToString();
    }
}
