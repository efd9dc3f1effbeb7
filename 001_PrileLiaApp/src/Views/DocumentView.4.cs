using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DColor = System.Drawing.Color;
using DrawingRect = System.Drawing.Rectangle;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.App.Viewer;
using PrileLia.Core.Exporting;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Security;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using SysPath = System.IO.Path;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

public sealed partial class DocumentView : UserControl
{
    FrameworkElement BuildSearch()
    {
        var root = new DockPanel { Margin = new Thickness(10, 2, 10, 8) };
        var searchBox = new StackPanel();
        if (_searchBox is Wpf.Ui.Controls.TextBox wb)
        {
            wb.Icon = new SymbolIcon { Symbol = SymbolRegular.Search24 };
            wb.ClearButtonEnabled = true;
        }
        _searchBox.SetResourceReference(Wpf.Ui.Controls.TextBox.PlaceholderTextProperty, "Search.Placeholder");
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Shift+Enter always steps back. Plain Enter steps forward only while hits exist
                // and the raw text equals the last searched text. Otherwise it runs a new search,
                // for example after a checkbox change with the same text.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) NextHit(-1);
                else if (_hits.Count > 0 && _lastQuery == _searchBox.Text) NextHit(1);
                else _ = RunSearch();
            }
            else if (e.Key == Key.Escape)
            {
                // Clears only the viewer highlights. The result list and _hits stay, so Enter can
                // still step through them.
                _viewer.SetSearchResults([], null); _viewer.Focus();
            }
        };
        _searchBox.TextChanged += (_, _) =>
        {
            // Only an empty box resets. Editing to other text keeps the old results until Enter.
            if (_searchBox.Text.Length == 0) ResetSearch();
        };
        searchBox.Children.Add(_searchBox);
        _matchCase.Content = Loc.T("Search.MatchCase");
        _wholeWord.Content = Loc.T("Search.WholeWord");
        _matchCase.Margin = new Thickness(0, 8, 0, 0);
        _wholeWord.Margin = new Thickness(0, 4, 0, 0);
        searchBox.Children.Add(_matchCase);
        searchBox.Children.Add(_wholeWord);
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
        var prev = new Button { Style = (Style)FindResource("ToolButton"), Height = 30, MinWidth = 30, Padding = new Thickness(4) };
        prev.Content = new SymbolIcon { Symbol = SymbolRegular.ArrowUp24, FontSize = 16 };
        prev.ToolTip = Loc.T("Search.Previous");
        prev.Click += (_, _) => NextHit(-1);
        var next = new Button { Style = (Style)FindResource("ToolButton"), Height = 30, MinWidth = 30, Padding = new Thickness(4) };
        next.Content = new SymbolIcon { Symbol = SymbolRegular.ArrowDown24, FontSize = 16 };
        next.ToolTip = Loc.T("Search.Next");
        next.Click += (_, _) => NextHit(1);
        // Both buttons dock right in add order, so next ends at the far edge with prev to its
        // left. _searchInfo, added last, fills the remaining width.
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(prev, Dock.Right);
        bar.Children.Add(next);
        bar.Children.Add(prev);
        _searchInfo.Margin = new Thickness(2, 0, 0, 0);
        _searchInfo.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(_searchInfo);
        searchBox.Children.Add(bar);

        // Docked top, so _resultsHost, added last, fills the remaining height.
        DockPanel.SetDock(searchBox, Dock.Top);
        root.Children.Add(searchBox);

        _results.SelectionChanged += (_, _) =>
        {
            // Setting SelectedIndex in ShowHit raises this event again, so the i != _hitIndex
            // check stops that from re-entering ShowHit.
            if (_results.SelectedItem is ListBoxItem { Tag: int i } && i != _hitIndex) { _hitIndex = i; ShowHit(); }
        };
        _results.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetHorizontalScrollBarVisibility(_results, ScrollBarVisibility.Disabled);
        _searchHint.Text = Loc.T("Search.Hint");
        _searchHint.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
        _searchInfo.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        // Starts the panel in the hint state with no highlights.
        ResetSearch();
        root.Children.Add(_resultsHost);
        return root;
    }

    /// <summary>Pre-search screen: a hint in place of results.</summary>
    void ResetSearch()
    {
        _results.Items.Clear();
        _hits.Clear();
        _hitIndex = -1;
        _searchInfo.Text = "";
        _resultsHost.Content = _searchHint;
        _viewer.SetSearchResults([], null);
    }

    /// <summary>
    /// page is zero-based. The label shows page + 1.
    /// </summary>
    static FrameworkElement ResultCard(int page, string line, int start, int length)
    {
        var card = new StackPanel { Margin = new Thickness(2, 4, 2, 4) };
        var pageLabel = new TextBlock
        {
            Text = Loc.F("Search.Page", page + 1),
            FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        };
        pageLabel.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaAccentBrush");
        card.Children.Add(pageLabel);
        var body = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 54,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FlowDirection = Core.Text.TextLayout.IsRtl(line) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // A match range that does not fit inside the line falls back to the whole trimmed line,
        // with no bold part.
        if (start < 0 || length <= 0 || start + length > line.Length)
        {
            body.Text = line.Trim();
        }
        else
        {
            // Keeps up to 40 characters before and 60 after the match. For start 100, length 5 and
            // a 300-character line, that shows 60..165 with an ellipsis on both sides.
            const int PadBefore = 40, PadAfter = 60;
            int from = Math.Max(0, start - PadBefore);
            int to = Math.Min(line.Length, start + length + PadAfter);
            if (from > 0) body.Inlines.Add("… ");
            body.Inlines.Add(line[from..start]);
            body.Inlines.Add(new Run(line.Substring(start, length)) { FontWeight = FontWeights.Bold });
            body.Inlines.Add(line[(start + length)..to]);
            if (to < line.Length) body.Inlines.Add(" …");
        }
        card.Children.Add(body);
        return card;
    }

    void FocusSearch()
    {
        if (_searchTab != null) _searchTab.IsChecked = true;
        // Only a selection shorter than 80 characters prefills the query.
        if (_viewer.HasTextSelection && _viewer.SelectedText.Length < 80)
            _searchBox.Text = _viewer.SelectedText.Trim();
        _searchBox.Focus();
        _searchBox.SelectAll();
    }

    async Task RunSearch()
    {
        // Cancels any search still running. The local cts lets the older background loop stop and
        // its result be dropped at the check after the await.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        var q = _searchBox.Text.Trim();
        // Stores the untrimmed text so the Enter check compares like with like. The search itself
        // uses the trimmed q.
        _lastQuery = _searchBox.Text;
        _results.Items.Clear();
        _hits.Clear(); _hitIndex = -1;
        if (q.Length == 0) { _viewer.SetSearchResults(_hits, null); _searchInfo.Text = ""; return; }
        _searchInfo.Text = Loc.T("Search.Searching");
        // WPF controls and the session are read here on the UI thread. The background task only
        // uses these captured copies.
        bool mc = _matchCase.IsChecked == true, ww = _wholeWord.IsChecked == true;
        var doc = _session.Doc;
        var pages = _session.Pages;
        var found = await Task.Run(() =>
        {
            var list = new List<(int Page, DisplayRect Rect, string Context, int MatchStart, int MatchLength)>();
            for (int p = 0; p < pages.Count && !cts.IsCancellationRequested; p++)
            {
                IReadOnlyList<TextLine> lines;
                // A page whose text cannot be read adds no hits and does not abort the search.
                try { lines = PageText.Read(doc, p); }
                catch { continue; }
                foreach (var h in TextSearch.Find(lines, q, mc, ww))
                {
                    list.Add((p, h.Rect, h.Context, h.MatchStart, h.MatchLength));
                    // Once 2000 hits are reached, the remaining pages are not searched at all.
                    if (list.Count >= 2000) return list;   // cap results on pathological queries
                }
            }
            return list;
        });
        // A newer search has started, so this result is discarded before it touches _hits or the
        // list.
        if (cts.IsCancellationRequested) return;
        int shown = 0;
        _resultsHost.Content = _results;
        foreach (var (p, r, context, mstart, mlen) in found)
        {
            _hits.Add((p, r));
            var card = ResultCard(p, context, mstart, mlen);
            // Tag is the hit's index in _hits, which is the list position that SelectionChanged
            // maps back to.
            _results.Items.Add(new ListBoxItem { Content = card, Tag = shown++, Padding = new Thickness(6, 2, 6, 2) });
        }
        _searchInfo.Text = found.Count == 0 ? "" : Loc.F("Search.Count", found.Count);
        if (found.Count == 0)
            _resultsHost.Content = EmptyState(SymbolRegular.Search48, Loc.F("Search.NoneFor", q));
        // The first hit is selected and shown straight away.
        if (_hits.Count > 0) { _hitIndex = 0; ShowHit(); }
        else _viewer.SetSearchResults(_hits, null);
    }

    void NextHit(int dir)
    {
        if (_hits.Count == 0) return;
        // Wraps both ways. With 5 hits, index 0 and dir -1 give (0 - 1 + 5) % 5 = 4, and index 4
        // with dir 1 gives 0.
        _hitIndex = (_hitIndex + dir + _hits.Count) % _hits.Count;
        ShowHit();
    }

    void ShowHit()
    {
        // Ignores stale indices, for example after ResetSearch sets -1.
        if (_hitIndex < 0 || _hitIndex >= _hits.Count) return;
        ShowPages(false);
        _viewer.SetSearchResults(_hits, _hits[_hitIndex]);
        _results.SelectedIndex = _hitIndex;
        (_results.SelectedItem as ListBoxItem)?.BringIntoView();
        _searchInfo.Text = Loc.F("Search.Position", _hitIndex + 1, _hits.Count);
    }

    FrameworkElement BuildRightPanel()
    {
        var chrome = new DockPanel();

        // ── Library section ──
        var header = PanelHeader("Right.StampsTitle", () => ShowStampPanel(false), null);
        // The header sits outside the ScrollViewer, so it stays put while _right scrolls.
        DockPanel.SetDock(header, Dock.Top);
        chrome.Children.Add(header);
        _right.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Secondary"),
            Text = Loc.T("Right.StampsHint"),
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 12.5
        });
        _right.Children.Add(_tiles);
        // ── Add new ──
        _right.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("PanelLabel"), Text = Loc.T("Right.AddTitle"),
            Margin = new Thickness(0, 14, 0, 6)
        });
        _right.Children.Add(AddCard(SymbolRegular.Image24, "Right.AddStamp", "Right.AddStampSub", () =>
        {
            var a = AddStampWindow.FromImage();
            // A null result arms no stamp.
            if (a != null) ArmStamp(a.Id);
        }));
        _right.Children.Add(AddCard(SymbolRegular.Signature24, "Right.AddSignature", "Right.AddSignatureSub", () =>
        {
            var a = SignatureWindow.Create();
            if (a != null) ArmStamp(a.Id);
        }));
        _right.Children.Add(AddCard(SymbolRegular.Settings24, "Right.Manage", "Right.ManageSub",
            () => { new LibraryWindow().ShowDialog(); RefreshLibrary(); }));

        var profTitle = new TextBlock
        {
            Style = (Style)FindResource("PanelLabel"), Text = Loc.T("Right.Profiles"),
            Margin = new Thickness(0, 16, 0, 6)
        };
        _right.Children.Add(profTitle);
        _right.Children.Add(_profiles);
        // Dispatcher.Invoke runs the refresh on the UI thread whatever thread raises Changed.
        AppServices.Library.Changed += () => Dispatcher.Invoke(RefreshLibrary);
        RefreshLibrary();

        chrome.Children.Add(new ScrollViewer
        {
            Content = _right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        var border = new Border
        {
            Child = chrome,
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        border.SetResourceReference(Border.BackgroundProperty, "NorneriaSidebarBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "NorneriaCardBorderBrush");
        return border;
    }

    /// <summary>A full-width card: accent icon on the left, title and hint stacked on the right.</summary>
    Button AddCard(SymbolRegular icon, string titleKey, string subKey, Action click)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = new SymbolIcon { Symbol = icon, FontSize = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        glyph.SetResourceReference(Control.ForegroundProperty, "NorneriaAccentBrush");
        grid.Children.Add(glyph);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock { Text = Loc.T(titleKey), FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var sub = new TextBlock { Text = Loc.T(subKey), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
        text.Children.Add(sub);
        grid.Children.Add(text);
        var card = new Button
        {
            Style = (Style)FindResource("CardButton"),
            Content = grid,
            Margin = new Thickness(0, 0, 0, 6)
        };
        card.Click += (_, _) => click();
        return card;
    }

    void FocusLibrary()
    {
        ShowStampPanel(true);
    }
}
