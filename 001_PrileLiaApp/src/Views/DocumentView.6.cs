using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.App.Viewer;
using Wpf.Ui.Controls;
using Bookmark = PrileLia.Core.Pdfium.PdfDocument.Bookmark;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace PrileLia.App.Views;

public sealed partial class DocumentView : UserControl
{
    private void SyncTools()
    {
        var t = _viewer.Tool;
        foreach (var (tool, btn) in _toolButtons)
            btn.IsChecked = t == tool;
        // tool-group dropdown faces track whichever variant is in use
        if (t is ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.StrikeOut
            && t != _markupTool)
        {
            // Assigned before the Tag action runs, so the action sees the new variant. Tag must
            // already hold an Action, or the cast throws.
            _markupTool = t;
            ((Action)_markupToggle!.Tag!)();
        }
        if (t is ViewerTool.Rectangle or ViewerTool.Ellipse or ViewerTool.Line or ViewerTool.Arrow
            && t != _shapeTool)
        {
            _shapeTool = t;
            ((Action)_shapesToggle!.Tag!)();
        }
        // The group toggle stays checked for any of its variants, even when the variant did not
        // change.
        _markupToggle!.IsChecked = t is ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.StrikeOut;
        _shapesToggle!.IsChecked = t is ViewerTool.Rectangle or ViewerTool.Ellipse or ViewerTool.Line or ViewerTool.Arrow;
        RefreshProperties();
    }

    // ---- collapsible panel header (VS-style: context title + a single close control) ----
    /// <param name="titleKey">context title shown in the header (Pages / Stamps / Bookmarks).</param>
    /// <param name="close">closes the panel.</param>
    private FrameworkElement PanelHeader(string titleKey, Action close, UIElement? extra = null)
    {
        var dock = new DockPanel { Margin = new Thickness(12, 8, 6, 4) };
        var closeBtn = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("ToolButton"), Height = 28, MinWidth = 28, Padding = new Thickness(4),
            Content = new SymbolIcon { Symbol = SymbolRegular.Dismiss16, FontSize = 14 },
            ToolTip = Loc.T("Panel.Close")
        };
        closeBtn.Click += (_, _) => close();
        // Dock.Right children are added before the title, so the close button sits at the far
        // edge, any extra control sits just inside it, and the title fills what is left.
        DockPanel.SetDock(closeBtn, Dock.Right);
        dock.Children.Add(closeBtn);

        if (extra != null) { DockPanel.SetDock(extra, Dock.Right); dock.Children.Add(extra); }

        dock.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Loc.T(titleKey), FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return dock;
    }

    // ---- panel open/close ----
    public void ShowLeftPanel(bool show)
    {
        _leftColumn.Width = new GridLength(show ? LeftWidth : 0);
        _leftPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _leftReopen.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        _leftToggle!.IsChecked = show;
        AppServices.Settings.ShowPagesPanel = show;
        AppServices.Settings.Save();
        // the panel is back → render the thumbnails now in view
        if (show) Dispatcher.BeginInvoke(new Action(RenderVisibleThumbs), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void ShowStampPanel(bool show)
    {
        _rightColumn.Width = new GridLength(show ? RightWidth : 0);
        _rightPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _stampToggle!.IsChecked = show;
        if (show)
        {
            ShowPages(false);
            SetStatus(Loc.T(AppServices.Library.Assets.Count == 0 ? "Right.EmptyHint" : "Right.PickHint"));
        }
        else if (_viewer.Tool == ViewerTool.Stamp)
        {
            _viewer.Tool = ViewerTool.Select;
        }
    }

    /// <summary>Thin strip shown on the document's leading edge while the Pages panel is closed —
    /// clicking it reopens the panel (a dock-auto-hide tab, one way back).</summary>
    private FrameworkElement BuildLeftReopen()
    {
        var btn = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("ToolButton"), Width = 28, MinWidth = 28, Height = double.NaN,
            VerticalAlignment = VerticalAlignment.Stretch, Padding = new Thickness(0),
            Content = new SymbolIcon
            {
                Symbol = Loc.IsArabic ? SymbolRegular.PanelLeftExpand24 : SymbolRegular.PanelRightExpand24,
                FontSize = 16
            },
            ToolTip = Loc.T("Panel.OpenPages")
        };
        btn.Click += (_, _) => ShowLeftPanel(true);
        var border = new System.Windows.Controls.Border
        {
            Child = btn, BorderThickness = new Thickness(0, 0, 1, 0), Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "NorneriaSidebarBackgroundBrush");
        border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "NorneriaCardBorderBrush");
        return border;
    }

    // ---- contextual properties bar (Word-style: a thin second row that appears only
    // while a tool or a selected item needs its settings) ----
    private void SetPropsBar(params UIElement[] items)
    {
        _propsBarContent.Children.Clear();
        foreach (var u in items)
        {
            // Only elements with a zero margin get the 14 px gap, so margins set by the caller are
            // kept.
            if (u is FrameworkElement fe && fe.Margin == default) fe.Margin = new Thickness(0, 0, 14, 0);
            _propsBarContent.Children.Add(u);
        }
        // An empty call clears and hides the bar.
        _propsBar.Visibility = items.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A labelled inline group for the bar ("Width" ─ slider).</summary>
    private static FrameworkElement Inline(string label, FrameworkElement control)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var caption = new System.Windows.Controls.TextBlock
        {
            Text = label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        caption.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        row.Children.Add(caption);
        row.Children.Add(control);
        return row;
    }

    private static System.Windows.Controls.TextBlock Hint(string key)
    {
        var hint = new System.Windows.Controls.TextBlock
        {
            Text = Loc.T(key), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 640
        };
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        return hint;
    }

    private void BuildOutline(ItemsControl parent, Bookmark b)
    {
        var header = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        // A negative PageIndex means the entry has no target page: it shows no number, selecting
        // it does not navigate, and it is never added to _outlineItems.
        if (b.PageIndex >= 0)
        {
            var pn = new System.Windows.Controls.TextBlock
            {
                Text = (b.PageIndex + 1).ToString(), FontSize = 11.5,
                Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top
            };
            pn.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
            DockPanel.SetDock(pn, Dock.Right);
            header.Children.Add(pn);
        }
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = b.Title, TextWrapping = TextWrapping.Wrap, FontSize = 13,
            FlowDirection = Core.Text.TextLayout.IsRtl(b.Title) ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight
        });
        var node = new System.Windows.Controls.TreeViewItem
        {
            Header = header,
            IsExpanded = false,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        node.Selected += (_, e) =>
        {
            // Selected is a routed event that bubbles up through parent nodes; marking it handled
            // keeps each ancestor from also jumping to its own page. The _syncingOutline check
            // stops a selection made in code from navigating again.
            if (b.PageIndex >= 0 && !_syncingOutline) GoTo(b.PageIndex);
            e.Handled = true;
        };
        // Children are built and registered before this node, so _outlineItems holds the deepest
        // entries before their parents.
        foreach (var c in b.Children) BuildOutline(node, c);
        parent.Items.Add(node);
        if (b.PageIndex >= 0) _outlineItems.Add((node, b.PageIndex));
    }

    /// <summary>A command button with a symbol and a caption (the caption doubles as the tooltip).</summary>
    internal static Wpf.Ui.Controls.Button CmdButton(SymbolRegular icon, string text, Action onClick, bool iconOnly = false)
    {
        var btn = new Wpf.Ui.Controls.Button
        {
            Content = iconOnly ? null : text,
            Icon = new SymbolIcon { Symbol = icon },
            Height = 32,
            ToolTip = text
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private void PickMarkupTool(ViewerTool t)
    {
        _markupTool = t;
        _viewer.Tool = t;
        ((Action)_markupToggle!.Tag!)();
        SyncTools();
    }

    private void PickShapeTool(ViewerTool t)
    {
        _shapeTool = t;
        _viewer.Tool = t;
        ((Action)_shapesToggle!.Tag!)();
        SyncTools();
    }
}
