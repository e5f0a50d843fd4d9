/*
 * Wraps a page control in a grid with a notice strip above it, holding a warning bar and an update
 * bar driven by a BannerModel. Each model property change reruns Apply, which copies the model's
 * text, severity and visibility into the bars. Button clicks and closing the update bar call back
 * into the model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Lumen.UI.Controls;

namespace LorbeLia.Windows.Views;

// The frame around a page body: a strip of visible-only notices above the page.
internal sealed class PageFrame : UserControl
{
    private readonly BannerModel _model;
    private readonly InfoBar _warning;
    private readonly InfoBar _update;
    private readonly Button _updateButton;
    private readonly StackPanel _strip;

    public PageFrame(Control page, BannerModel model)
    {
        _model = model;
        Page = page;

        Button diag = new() { Content = "查看诊断" };  // 查看诊断 — View diagnostics
        diag.Classes.Add("sm");
        diag.Click += (_, _) => _model.OpenDiagnostics();
        _warning = new InfoBar { Severity = Severity.Warning, Actions = diag, IsOpen = false };

        _updateButton = new Button();
        _updateButton.Classes.Add("primary");
        _updateButton.Classes.Add("sm");
        _updateButton.Click += async (_, _) =>
        {
            // Disabling the button while the action is awaited stops repeated clicks from starting
            // overlapping runs; finally re-enables it even if the action throws.
            _updateButton.IsEnabled = false;
            try { await _model.RunUpdateActionAsync(this); }
            finally { _updateButton.IsEnabled = true; }
        };
        _update = new InfoBar { Severity = Severity.Info, Actions = _updateButton, IsClosable = true, IsOpen = false };
        // Closing only notifies the model; the bar's open state is set again from ShowUpdate on
        // the next Apply.
        _update.Closed += (_, _) => _model.DismissUpdate();

        _strip = new StackPanel { Spacing = 8, Margin = new Thickness(28, 16, 28, 0) };
        _strip.Children.Add(_warning);
        _strip.Children.Add(_update);

        Grid root = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(_strip);
        // The page sits in the star row and fills whatever height the Auto strip row leaves.
        Grid.SetRow(page, 1);
        root.Children.Add(page);
        Content = root;

        model.PropertyChanged += (_, _) => Apply();
        // Syncs the bars once before any property change arrives.
        Apply();
    }

    public Control Page { get; }

    private void Apply()
    {
        _warning.Message = _model.Warning;
        _warning.IsOpen = _model.Warning is not null;

        _update.Title = _model.UpdateTitle;
        _update.Message = _model.UpdateText;
        _update.Severity = _model.UpdateMandatory ? Severity.Warning : Severity.Info;
        _update.IsClosable = !_model.UpdateMandatory;   // non-mandatory = dismissible
        _update.IsOpen = _model.ShowUpdate;
        _updateButton.Content = _model.UpdateButton;

        // Hiding the strip when both bars are closed also drops its margin, so the page moves to
        // the top.
        _strip.IsVisible = _warning.IsOpen || _update.IsOpen;
    }
}
