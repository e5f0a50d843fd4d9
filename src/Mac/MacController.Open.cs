using LorbeLia.Mac.Platform;

namespace LorbeLia.Mac;

internal sealed partial class MacController
{
    // Plain text (CopyTextAsync) takes the same guarded, concealed path as a vault secret.
    private bool WriteClipboardOnWorker(string text, int clearAfterSeconds) =>
        WriteVaultSecretOnWorker(text, clearAfterSeconds, normalizeNewlines: false);

    /// <summary>Saves the attachment into its own owner-only folder under
    /// <see cref="OpenedAttachmentsRoot"/> (purged on lock and exit) and opens it in its default
    /// app. Returns an error text, or null.</summary>
    public async Task<string?> OpenVaultAttachmentAsync(string entryId, string attachmentName)
    {
        string path;
        try
        {
            Directory.CreateDirectory(OpenedAttachmentsRoot, OwnerOnly);
            // Throws unless this user owns the folder, so a folder planted in a shared temp dir is refused.
            File.SetUnixFileMode(OpenedAttachmentsRoot, OwnerOnly);
            var dir = Directory.CreateDirectory(Path.Combine(OpenedAttachmentsRoot, Guid.NewGuid().ToString("N")), OwnerOnly);
            var name = Path.GetFileName(attachmentName);
            path = Path.Combine(dir.FullName, name.Length > 0 ? name : "attachment");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MacLog.Error("attachment temp dir", ex);
            return "无法创建临时文件夹，附件没有打开。";
        }
        var saved = await VaultCallAsync(a => a.AttachSave(entryId, attachmentName, path));
        return saved.Ok ? MacOpen.File(path) : saved.Error ?? "密码库操作失败。";
    }
}
