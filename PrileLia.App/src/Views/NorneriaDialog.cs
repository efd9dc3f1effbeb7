using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;
using WpfUi = Wpf.Ui.Controls;

namespace PrileLia.App.Views;

/// <summary>
/// The program's dialog frame: a body, a footer note and Primary/Cancel buttons. The dialog
/// closes with true only when <see cref="OnPrimary"/> returns true; Cancel and Escape close with false.
/// </summary>
public abstract class NorneriaDialog : WpfUi.FluentWindow
{
    private readonly ContentControl _body = new() { Margin = new Thickness(22, 8, 22, 14) };

    protected WpfUi.Button PrimaryButton { get; }
    protected WpfUi.Button CancelButton { get; }
    protected TextBlock FooterNote { get; }

    protected NorneriaDialog(string title, double width, double height)
    {
        Title = title;
        Width = width;
        Height = height;
        Frame(this);

        var root = new DockPanel();
        var titleBar = new WpfUi.TitleBar { Title = title, ShowMinimize = false, ShowMaximize = false };
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);

        PrimaryButton = new WpfUi.Button
        {
            Content = Loc.T("Common.Ok"), Appearance = WpfUi.ControlAppearance.Primary,
            IsDefault = true, MinWidth = 96, Height = 34, Margin = new Thickness(8, 0, 0, 0),
        };
        PrimaryButton.Click += async (_, _) =>
        {
            // The dialog may have been closed while OnPrimary awaited.
            if (await OnPrimary() && IsVisible) DialogResult = true;
        };
        CancelButton = new WpfUi.Button
        {
            Content = Loc.T("Common.Cancel"), Appearance = WpfUi.ControlAppearance.Secondary,
            MinWidth = 96, Height = 34, Margin = new Thickness(8, 0, 0, 0),
        };
        CancelButton.Click += (_, _) => DialogResult = false;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { DialogResult = false; e.Handled = true; }
        };

        FooterNote = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
        FooterNote.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
        buttons.Children.Add(PrimaryButton);
        buttons.Children.Add(CancelButton);
        var footerRow = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        footerRow.Children.Add(buttons);
        footerRow.Children.Add(FooterNote);
        root.Children.Add(Footer(footerRow));

        root.Children.Add(_body);
        Content = root;
    }

    /// <summary>
    /// The dialog's content. A Grid lays out its own scrolling areas and gets the whole space;
    /// anything else scrolls as one.
    /// </summary>
    protected UIElement Body
    {
        set => _body.Content = value is Grid ? value
            : new ScrollViewer { Content = value, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>What every dialog window sets up, MessageDialog included: palette, font, flow and owner.</summary>
    internal static void Frame(WpfUi.FluentWindow dialog)
    {
        dialog.ShowInTaskbar = false;
        dialog.WindowBackdropType = WpfUi.WindowBackdropType.None;
        dialog.FlowDirection = Loc.Flow;
        dialog.SetResourceReference(BackgroundProperty, "NorneriaWindowBackgroundBrush");
        dialog.SetResourceReference(FontFamilyProperty, "UiFont");
        // An owner is used only when it is loaded and is not this window. Otherwise the dialog
        // centers on the screen, because CenterOwner needs an owner.
        var owner = Dialogs.Owner;
        dialog.Owner = owner is not null && !ReferenceEquals(owner, dialog) && owner.IsLoaded ? owner : null;
        dialog.WindowStartupLocation = dialog.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
    }

    /// <summary>The divided strip along the bottom that holds a dialog's buttons.</summary>
    internal static Border Footer(UIElement content)
    {
        var footer = new Border { Padding = new Thickness(20, 12, 20, 16), BorderThickness = new Thickness(0, 1, 0, 0), Child = content };
        footer.SetResourceReference(Border.BorderBrushProperty, "NorneriaDividerBrush");
        footer.SetResourceReference(Border.BackgroundProperty, "NorneriaSidebarBackgroundBrush");
        DockPanel.SetDock(footer, Dock.Bottom);
        return footer;
    }

    /// <summary>The primary action; true closes the dialog with DialogResult true.</summary>
    protected virtual Task<bool> OnPrimary() => Task.FromResult(true);

    /// <summary>A muted explanatory line.</summary>
    protected TextBlock Hint(string text)
    {
        var hint = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        return hint;
    }

    /// <summary>A field or section label.</summary>
    protected TextBlock Label(string text, bool bold = false, double size = 13)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 4),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextPrimaryBrush");
        return label;
    }

    /// <summary>One choice of the radio group <paramref name="group"/>.</summary>
    protected RadioButton Radio(string text, string group, bool isChecked = false) =>
        new() { Content = text, GroupName = group, IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 4) };
}
