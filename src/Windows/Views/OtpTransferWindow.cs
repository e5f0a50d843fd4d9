/*
 * Provides the OTP import and export dialogs, a helper that reads one TOTP link from a QR image,
 * and a bindable model for the update and warning banner. Import collects otpauth text from
 * pasting, text files or decoded QR images, then passes the non-empty lines to the vault's
 * ImportOtp. It reports whether anything was added. Export first re-checks the master password
 * through ExportOtp, then shows one QR code per returned link and lets the user copy a link or
 * write all links to a new text file. Each dialog keeps a local closed flag, and every await
 * checks it before touching controls. BannerModel derives its properties from the shell's update
 * state and raises one change notification per Refresh.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using Lumen.UI.Controls;

using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

using SkiaSharp;

using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace LorbeLia.Windows.Views;

internal static class OtpTransferWindow {
    private const string ImportTitle = "添加验证码（OTP）";
    private const string ExportTitle = "导出与迁移验证码";
    /// <summary>
    /// Image filter, also used by AddQrToEntryAsync.
    /// </summary>
    internal static readonly FilePickerFileType Images = new("二维码图片") {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"]
    };
    private static readonly FilePickerFileType TextFile = new("OTP 链接文件") { Patterns = ["*.txt"] };

    public static async Task<bool> ImportAsync(Avalonia.Controls.Window owner, ShellController shell, string groupId) {
        // Text is masked and undo is off, so pasted secrets are not shown or kept in an undo
        // history; the 4 MiB MaxLength matches the byte cap in ReadLinks.
        var links = new TextBox {
            AcceptsReturn = true,
            PasswordChar = '•',
            IsUndoEnabled = false,
            MinHeight = 100,
            MaxLength = 4 * 1024 * 1024,
            PlaceholderText = "粘贴 otpauth:// 或 otpauth-migration:// 链接，每行一个"
        };
        var error = Ui.Text("", "caption", "danger");
        var count = Ui.Text("", "caption", "secondary");
        var scan = DialogKit.Btn("扫描图片");
        var open = DialogKit.Btn("打开链接文件");
        var import = DialogKit.Btn("导入", 88, "primary");
        var cancel = DialogKit.Btn("取消", 88);
        var w = DialogKit.Create(shell, ImportTitle, 540, new StackPanel {
            Spacing = 12,
            Children = {
                Ui.Text(ImportTitle, "title"),
                Ui.Text("支持普通验证码和 Google Authenticator 迁移。多张迁移二维码请全部加入，再点导入。", "secondary"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { scan, open } },
                links,
                count,
                error,
                DialogKit.ButtonRow(cancel, import)
            }
        });
        // closed stops async continuations from touching the dialog after it closes; added becomes
        // the method's result.
        bool closed = false, added = false;
        // Clearing on close drops pasted secrets from the box.
        w.Closed += (_, _) => {
            closed = true;
            links.Clear();
        };
        cancel.Click += (_, _) => w.Close();
        links.TextChanged += (_, _) => count.Text = $"已添加 {Lines().Length} 条链接";

        // Reads the picked file on a worker thread and appends its text to the box as new lines.
        async Task AddFile(bool image) {
            error.Text = "";
            var path = await VaultUi.PickOpenFileAsync(w, ImportTitle, image ? Images : TextFile);
            if (path is null || closed) return;
            try {
                var text = await Task.Run(() => image ? ReadQr(path) : ReadLinks(path));
                if (closed) return;
                if (text.Length == 0) { error.Text = "图片中没有找到验证码二维码。"; return; }
                // The +1 counts the joining newline: with a 4,194,304 limit, 4,194,000 existing
                // chars plus 400 new gives 4,194,401 and is rejected.
                if ((links.Text?.Length ?? 0) + text.Length + 1 > links.MaxLength) {
                    error.Text = "链接文件过大。";
                    return;
                }
                // Trailing whitespace is trimmed first, so a single newline separates the old and
                // new text.
                links.Text = string.IsNullOrWhiteSpace(links.Text) ? text : links.Text.TrimEnd() + "\n" + text;
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
                if (!closed) error.Text = "无法读取所选文件，请检查文件格式和大小。";
            }
        }

        scan.Click += async (_, _) => await AddFile(true);
        open.Click += async (_, _) => await AddFile(false);
        import.Click += async (_, _) => {
            var values = Lines();
            if (values.Length == 0) { error.Text = "请先扫描二维码或粘贴链接。"; return; }
            import.IsEnabled = scan.IsEnabled = open.IsEnabled = links.IsEnabled = false;
            error.Text = "";
            var result = await shell.VaultCallAsync(vault => vault.ImportOtp(values, groupId));
            if (closed) return;
            import.IsEnabled = scan.IsEnabled = open.IsEnabled = links.IsEnabled = true;
            if (!result.Ok) { error.Text = result.Error; return; }
            var (imported, duplicate, unsupported) = result.Value;
            // Only newly imported items count; a run made up entirely of duplicates returns false.
            added = imported > 0;
            links.Clear();
            await VaultUi.InfoAsync(w, $"已添加 {imported} 项，跳过重复 {duplicate} 项，不支持的验证码 {unsupported} 项。", ImportTitle);
            // The user may have closed the window while the info dialog was open.
            if (!closed) w.Close();
        };
        // Returns once the modal closes by any path.
        await w.ShowModalAsync(owner);
        return added;

        string[] Lines() => (links.Text ?? "").TrimStart('\uFEFF').Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// A null id exports every OTP item; otherwise only that entry.
    /// </summary>
    public static async Task ExportAsync(Avalonia.Controls.Window owner, ShellController shell, string? id = null) {
        var creds = new CredsBox { Caption = "当前主密码（再次确认）" };
        var confirm = DialogKit.Btn("验证并查看", 100, "primary");
        var close = DialogKit.Btn("关闭", 80);
        var copy = DialogKit.Btn("复制所选链接");
        var export = DialogKit.Btn(id is null ? "导出所有链接…" : "导出链接…");
        var qr = new Image { Width = 248, Height = 248, HorizontalAlignment = HorizontalAlignment.Center };
        var entries = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Hidden until the password has been verified and items exist.
        var preview = new StackPanel {
            Spacing = 10,
            IsVisible = false,
            Children = {
                entries,
                qr,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { copy, export } }
            }
        };
        var message = Ui.Text("", "caption", "secondary");
        var w = DialogKit.Create(shell, ExportTitle, 520, new StackPanel {
            Spacing = 12,
            Children = {
                Ui.Text(ExportTitle, "title"),
                Ui.Text("二维码和导出文件含验证码密钥。请只交给你信任的设备或应用，迁移后妥善保管或删除文件。", "secondary"),
                creds,
                preview,
                message,
                DialogKit.ButtonRow(close, confirm)
            }
        });
        bool closed = false;
        // Owned by this dialog and disposed whenever the selection changes or the window closes.
        Bitmap? qrBitmap = null;
        OtpExportItem[] items = [];
        close.Click += (_, _) => w.Close();
        // The image source is detached before disposal so the control never holds a disposed
        // bitmap; when CreateQr returns null, the image is hidden.
        entries.SelectionChanged += (_, _) => {
            qr.Source = null;
            qrBitmap?.Dispose();
            qrBitmap = null;
            if (entries.SelectedItem is not OtpExportItem item) return;
            qrBitmap = CreateQr(item.Link);
            qr.Source = qrBitmap;
            qr.IsVisible = qrBitmap is not null;
        };
        // Clears the password box, the QR bitmap and the exported links once the dialog closes.
        w.Closed += (_, _) => {
            closed = true;
            creds.Clear(true);
            qr.Source = null;
            qrBitmap?.Dispose();
            qrBitmap = null;
            items = [];
            entries.ItemsSource = null;
        };
        confirm.Click += async (_, _) => {
            if (creds.Password.Length == 0) { creds.FocusPassword(); return; }
            confirm.IsEnabled = false;
            // The credentials are captured and the field cleared before the await, so the password
            // box is empty during the call.
            var credentials = creds.Creds;
            creds.Clear(false);
            var result = await shell.VaultCallAsync(vault => vault.ExportOtp(credentials, id));
            if (closed) return;
            confirm.IsEnabled = true;
            if (!result.Ok) { message.Text = result.Error; return; }
            (items, var unsupported) = result.Value;
            // After success, the password step is hidden for the rest of the dialog's life.
            creds.IsVisible = confirm.IsVisible = false;
            message.Text = items.Length == 0 ? "密码库中没有可导出的验证码。"
                : unsupported == 0 ? "用另一款验证器扫描当前二维码，或导出文本文件在 LorbeLia 中批量导入。"
                : $"已找到 {items.Length} 项，另有 {unsupported} 项无法导出。";
            preview.IsVisible = items.Length > 0;
            entries.ItemsSource = items;
            // Selecting index 0 fires SelectionChanged, which renders the first QR.
            entries.SelectedIndex = items.Length > 0 ? 0 : -1;
        };
        copy.Click += async (_, _) => {
            if (entries.SelectedItem is OtpExportItem item)
                message.Text = await shell.CopySensitiveTextAsync(item.Link, "验证码链接", 30, false) ?? "链接已复制，30 秒后自动清除。";
        };
        export.Click += async (_, _) => {
            var path = await VaultUi.PickSaveFileAsync(w, ExportTitle, "lorbelia-otp.txt", TextFile);
            // Nothing is written if the dialog closed during the picker or there are no items.
            if (path is null || closed || items.Length == 0) return;
            try {
                // CreateNew throws IOException if the file exists, so an existing file is never
                // overwritten; the catch below reports it.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);
                // One link per line, the same format that import splits on.
                foreach (var item in items) writer.WriteLine(item.Link);
                message.Text = "已导出验证码链接文件。";
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                message.Text = "无法写入导出文件。";
            }
        };
        await w.ShowModalAsync(owner);
    }

    internal static async Task AddQrToEntryAsync(Window owner, Action<string> apply) {
        var path = await VaultUi.PickOpenFileAsync(owner, ImportTitle, Images);
        if (path is null || !owner.IsVisible) return;
        string text;
        try { text = await Task.Run(() => ReadQr(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { text = ""; }
        if (!owner.IsVisible) return;
        if (text.StartsWith("otpauth://totp/", StringComparison.OrdinalIgnoreCase)) apply(text);
        else await VaultUi.ErrorAsync(owner, "请选择含一条 TOTP 链接的二维码。多个账号请从「添加验证码」导入。");
    }

    /// <summary>
    /// The 4 MiB cap is in bytes; exceeding it throws the IOException that AddFile reports.
    /// </summary>
    private static string ReadLinks(string path) {
        using var stream = File.OpenRead(path);
        if (stream.Length > 4 * 1024 * 1024) throw new IOException();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // 用户选择的本地图片；内存仍受解码像素上限保护。
    [SuppressMessage("Security", "CA5394:Do not use insecure randomness",
        Justification = "ZXing internal random color; not security-sensitive")]
    internal static string ReadQr(string path) {
        using var stream = File.OpenRead(path);
        // A 32 MiB file-size cap, checked before any decoding.
        if (stream.Length > 32 * 1024 * 1024) throw new IOException();
        using var codec = SKCodec.Create(stream);
        // The long product avoids int overflow; 4000×4000 = 16,000,000 passes, but 4001×4000 is
        // rejected.
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0
            || (long)codec.Info.Width * codec.Info.Height > 16_000_000) return "";

        // The BGRA8888 layout matches the BGRA32 format passed to Decode below.
        using var bitmap = new SKBitmap(new SKImageInfo(
            codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) return "";
        var reader = new BarcodeReaderGeneric {
            AutoRotate = true,
            Options = { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true, TryInverted = true }
        };
#pragma warning disable S3900 // SKBitmap.Bytes exposes its backing buffer, not a defensive copy
        // Decode returns null when no QR code is found, and that becomes an empty string.
        return reader.Decode(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32)?.Text ?? "";
#pragma warning restore S3900
    }

    /// <summary>
    /// Renders the link as a 496-pixel QR code with a margin of 4, encodes it as PNG, and loads it
    /// as an Avalonia Bitmap.
    /// </summary>
    private static Bitmap? CreateQr(string link) {
        try {
            var writer = new BarcodeWriterPixelData {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 496, Height = 496, Margin = 4 }
            };
            PixelData data = writer.Write(link);
            using var bitmap = new SKBitmap(new SKImageInfo(
                data.Width, data.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            System.Runtime.InteropServices.Marshal.Copy(data.Pixels, 0, bitmap.GetPixels(), data.Pixels.Length);
            using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            using Stream stream = encoded.AsStream();
            return new Bitmap(stream);
        } catch (WriterException) {
            return null;
        }
    }
}

internal sealed class BannerModel : System.ComponentModel.INotifyPropertyChanged {
    private readonly ShellController _shell;
    /// <summary>
    /// Holds the UpdateKey of the last dismissed banner; empty until dismissed.
    /// </summary>
    private string _dismissedUpdate = "";

    public BannerModel(ShellController shell) { _shell = shell; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Warning { get; private set; }
    public bool ShowUpdate { get; private set; }
    public bool UpdateMandatory { get; private set; }
    public string UpdateTitle { get; private set; } = "";
    public string UpdateText { get; private set; } = "";
    public string UpdateButton { get; private set; } = "";
    /// <summary>
    /// Joins state and name, so a dismissal stops matching when either changes; moving to "ready"
    /// brings the banner back.
    /// </summary>
    private string UpdateKey => _shell.Update.State + ":" + _shell.Update.LatestName;

    public void Refresh() {
        Warning = _shell.BannerWarning;
        var update = _shell.Update;
        // A mandatory update shows even after dismissal.
        ShowUpdate = Logic.UpdateView.IsActionable(update) && (update.Mandatory || UpdateKey != _dismissedUpdate);
        UpdateMandatory = update.Mandatory;
        UpdateTitle = update.State == "ready" ? "新版本已下载" : "有新版本";
        UpdateText = (update.State == "ready" ? Strings.UpdateBannerReady(update.LatestName)
            : Strings.UpdateBannerAvailable(update.LatestName)) + (update.Mandatory ? "（必须更新）" : "");
        UpdateButton = Logic.UpdateView.ButtonText(update);
        // A null property name tells bindings that every property changed.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    }

    public void DismissUpdate() {
        _dismissedUpdate = UpdateKey;
        Refresh();
    }

    /// <summary>
    /// Does nothing for Action.None; a failed Install shows a modal alert, while other failures go
    /// to the status bar.
    /// </summary>
    public async Task RunUpdateActionAsync(Avalonia.Visual anchor) {
        var action = _shell.Update.ButtonAction;
        if (action == Update.UpdateInfo.Action.None) return;
        var error = await _shell.UpdateActionAsync(action);
        if (error is null) return;
        if (action == Update.UpdateInfo.Action.Install)
            await Lumen.UI.Controls.Dialog.AlertAsync("无法安装更新", error, "确定", anchor);
        else _shell.ShowStatus(error, StatusKind.Error);
    }

    /// <summary>
    /// Opens the main window on the diagnostics page.
    /// </summary>
    public void OpenDiagnostics() => _shell.ShowMainWindow(MainPage.Diagnostics);
}
