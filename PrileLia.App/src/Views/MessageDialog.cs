/*
 * Builds and shows a themed modal message box in code and reports which button closed it. Show
 * constructs the dialog, blocks on ShowDialog and then reads _result, which the button handlers,
 * the Escape handler or DevAnswer set before setting DialogResult to close the window. The window
 * height is computed by Fit from the measured content, both before showing and again on Loaded.
 * Colors come from dynamic resource references, so they follow resource changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WpfUi = Wpf.Ui.Controls;

namespace PrileLia.App.Views;

/// <summary>Fluent styled modal used in place of System.Windows.MessageBox,
/// laid out in the current UI flow direction.</summary>
public sealed class MessageDialog : WpfUi.FluentWindow
{
    /// <summary>
    /// Stays -1 unless a button or DevAnswer overwrites it, so closing from the title bar also
    /// reports -1.
    /// </summary>
    int _result = -1;

    MessageDialog(string title, string message, MessageKind kind,
        IReadOnlyList<string> buttons, int primary, bool danger)
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Manual;
        MinHeight = 170; MaxHeight = 640;
        ResizeMode = ResizeMode.NoResize;
        ExtendsContentIntoTitleBar = true;
        WindowCornerPreference = WpfUi.WindowCornerPreference.Round;
        NorneriaDialog.Frame(this);

        var root = new DockPanel();
        root.SetResourceReference(Panel.BackgroundProperty, "NorneriaWindowBackgroundBrush");

        // The title is left empty here because the caption is drawn as the first line of the body
        // text.
        var titleBar = new WpfUi.TitleBar
        {
            Title = "",
            ShowMinimize = false, ShowMaximize = false,
            Height = 34,
        };
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        WpfUi.Button? focus = null;
        // Iterating backwards while inserting at index 0 keeps the buttons in list order. For
        // example, with ["Delete","Cancel"], primary 0 and danger set, Cancel is visited first and
        // gets focus, and Delete gets the Danger look with no default.
        for (int i = buttons.Count - 1; i >= 0; i--)
        {
            // A per-iteration copy is needed because the loop variable is shared, so every click
            // lambda would otherwise report -1.
            int index = i;
            bool isPrimary = i == primary;
            var b = new WpfUi.Button
            {
                Content = buttons[i],
                MinWidth = 96, Height = 34,
                Margin = new Thickness(8, 0, 0, 0),
                Appearance = isPrimary
                    ? (danger ? WpfUi.ControlAppearance.Danger : WpfUi.ControlAppearance.Primary)
                    : WpfUi.ControlAppearance.Secondary,
            };
            // Setting DialogResult closes the modal window and lets ShowDialog return.
            b.Click += (_, _) => { _result = index; DialogResult = true; };
            buttonRow.Children.Insert(0, b);
            if (isPrimary && !danger) { b.IsDefault = true; focus = b; }
            // In danger mode no button is IsDefault, and focus goes to the last button that is not
            // the primary one, so Enter never fires the danger action.
            if (danger && !isPrimary && focus is null) focus = b;
        }
        // The footer is added before the body so that the body, added last, fills the remaining
        // space of the DockPanel.
        root.Children.Add(NorneriaDialog.Footer(buttonRow));

        var body = new Grid { Margin = new Thickness(22, 10, 22, 18) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        // Any kind other than Error, Warning or Info falls back to the checkmark glyph.
        var (glyph, colorKey) = kind switch
        {
            MessageKind.Error => (WpfUi.SymbolRegular.ErrorCircle24, "NorneriaDangerBrush"),
            MessageKind.Warning => (WpfUi.SymbolRegular.Warning24, "NorneriaWarningBrush"),
            MessageKind.Info => (WpfUi.SymbolRegular.Info24, "NorneriaAccentBrush"),
            _ => (WpfUi.SymbolRegular.CheckmarkCircle24, "NorneriaAccentBrush"),
        };
        var icon = new WpfUi.SymbolIcon
        {
            Symbol = glyph, FontSize = 30,
            Margin = new Thickness(0, 2, 16, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        icon.SetResourceReference(Control.ForegroundProperty, colorKey);
        body.Children.Add(icon);

        var text = new StackPanel();
        Grid.SetColumn(text, 1);
        var titleText = new TextBlock
        {
            Text = title, FontSize = 15.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
        };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextPrimaryBrush");
        text.Children.Add(titleText);
        var messageText = new TextBlock
        {
            Text = message, FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap, LineHeight = 20,
        };
        messageText.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        // Long messages scroll inside 420 pixels rather than growing the window past MaxHeight.
        var scroller = new ScrollViewer
        {
            Content = messageText, MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        text.Children.Add(scroller);
        body.Children.Add(text);
        root.Children.Add(body);
        Content = root;

        Height = Fit(root);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _result = -1; DialogResult = false; e.Handled = true;
            }
        };
        Loaded += (_, _) =>
        {
            // The content is measured again once loaded, since the window is then in place and its
            // styles are applied.
            Height = Fit(root);
            root.InvalidateMeasure();
            UpdateLayout();
            focus?.Focus();
        };
        ContentRendered += (_, _) =>
        {
            root.InvalidateVisual();
            InvalidateVisual();
        };
    }

    // Grow the (non-resizable) window to fit long content.
    double Fit(FrameworkElement root)
    {
        // Measuring at the fixed width with unbounded height gives the height the wrapped text
        // needs. For example, 233.4 becomes 236, 700 is clamped to 640 and 100 is raised to 170.
        root.Measure(new Size(Width, double.PositiveInfinity));
        return Math.Clamp(Math.Ceiling(root.DesiredSize.Height) + 2,
            MinHeight, MaxHeight);
    }

    /// <summary>Dev auto-drive: answer whatever dialog is open.</summary>
    internal static void DevAnswer(int index)
    {
        foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
        {
            // This applies to every open MessageDialog. A negative index closes it as dismissed.
            if (w is MessageDialog d) { d._result = index; d.DialogResult = index >= 0; }
        }
    }

    /// <summary>Shows the dialog modally and returns the picked button index
    /// (-1 when dismissed with Escape / the close button).</summary>
    public static int Show(string title, string message, MessageKind kind,
        IReadOnlyList<string> buttons, int primary = 0, bool danger = false)
    {
        var dialog = new MessageDialog(title, message, kind, buttons, primary, danger);
        dialog.ShowDialog();
        return dialog._result;
    }
}
