using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.App.Viewer;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Slider = System.Windows.Controls.Slider;
using TextBlock = System.Windows.Controls.TextBlock;
using Image = System.Windows.Controls.Image;
using Rect = PrileLia.Core.Pdfium.DisplayRect;

namespace PrileLia.App.Views;

public sealed partial class DocumentView : UserControl
{
    private void RefreshLibrary()
    {
        // The id-to-tile map is rebuilt along with the panel so that SyncTiles never touches tiles
        // from a previous build.
        _tiles.Children.Clear(); _tileButtons.Clear();
        foreach (var asset in AppServices.Library.Assets)
        {
            var image = AppServices.Library.GetImage(asset.Id);
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var thumb = new Border { Background = (Brush)FindResource("Checker"), CornerRadius = new CornerRadius(6) };
            // An asset without an image still gets a tile, showing only the checker background.
            if (image != null) thumb.Child = new Image { Source = image.ToSource(96), Stretch = Stretch.Uniform, Margin = new Thickness(4) };
            grid.Children.Add(thumb);

            var label = new TextBlock { Text = asset.Name, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
            Grid.SetRow(label, 1); grid.Children.Add(label);

            var tile = new ToggleButton
            {
                Style = (Style)FindResource("LibraryTile"),
                Content = grid,
                ToolTip = $"{asset.Name} · {Loc.T("Kind." + asset.Kind)}\n{Loc.T("Right.TileTip")}",
            };
            // A ToggleButton flips IsChecked before Click fires. A newly checked tile arms its
            // asset, and unchecking the armed tile returns the viewer to the select tool.
            tile.Click += (_, _) =>
            {
                if (tile.IsChecked == true) ArmStamp(asset.Id);
                else _viewer.Tool = ViewerTool.Select;
            };
            _tiles.Children.Add(tile);
            _tileButtons[asset.Id] = tile;
        }

        var plus = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var od1 = new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = SymbolRegular.Add24, FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center
        };
        od1.SetResourceReference(Control.ForegroundProperty, "NorneriaAccentBrush");
        plus.Children.Add(od1);
        plus.Children.Add(new TextBlock
        {
            Text = Loc.T(AppServices.Library.Assets.Count == 0 ? "Right.AddFirst" : "Right.AddNew"),
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            MaxWidth = 100, Margin = new Thickness(0, 4, 0, 0),
        });
        var add = new System.Windows.Controls.Button { Style = (Style)FindResource("AddTile"), Content = plus, ToolTip = Loc.T("Right.AddTitle") };
        add.Click += (_, _) =>
        {
            var menu = Menus.Create();
            Menus.Add(menu,
                Menus.Item(Loc.T("Right.AddStamp"), () => { var a = AddStampWindow.FromImage(); if (a != null) ArmStamp(a.Id); }, SymbolRegular.ImageAdd24),
                Menus.Item(Loc.T("Right.AddSignature"), () => { var a = SignatureWindow.Create(); if (a != null) ArmStamp(a.Id); }, SymbolRegular.Signature24));
            Menus.OpenBelow(menu, add);
        };
        // When the library is empty, a local NaN width overrides any width from the AddTile style
        // and lets the tile grow to fit the longer "add first" text.
        if (AppServices.Library.Assets.Count == 0) add.Width = double.NaN;
        _tiles.Children.Add(add);

        _profiles.Children.Clear();
        foreach (var profile in AppServices.Library.Profiles)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var apply = new Wpf.Ui.Controls.Button { Content = Loc.T("Right.ApplyProfile"), Height = 30, FontSize = 12.5, Padding = new Thickness(10, 0, 10, 0) };
            // The foreach variable is fresh on each pass, so each Apply button captures its own
            // profile.
            apply.Click += (_, _) => ApplyProfile(profile);
            DockPanel.SetDock(apply, Dock.Right);
            row.Children.Add(apply);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = profile.Name, FontSize = 13, FontWeight = FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis });
            var meta = new TextBlock { Text = Loc.F("Right.ProfileItems", profile.Items.Count, Loc.T("Rule." + profile.Rule)), FontSize = 11.5 };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
            info.Children.Add(meta);
            row.Children.Add(info);
            _profiles.Children.Add(row);
        }
        // An empty profile list shows a placeholder line instead of an empty panel.
        if (AppServices.Library.Profiles.Count == 0)
            _profiles.Children.Add(new TextBlock { Style = (Style)FindResource("Secondary"),
                Text = Loc.T("Right.NoProfiles"), FontSize = 12.5 });

        // The rebuilt tiles start unchecked, so the armed stamp's tile is checked again here.
        SyncTiles();
    }

    /// <summary>Arms a library item as the next click stamp.</summary>
    private void ArmStamp(string assetId)
    {
        ShowPages(false);
        // The stamp panel is opened only if it is hidden, so an open panel is left as it is.
        if (_rightPanel.Visibility != Visibility.Visible) ShowStampPanel(true);
        _viewer.StampAssetId = assetId;
        _viewer.Tool = ViewerTool.Stamp;
        SyncTiles();
        SetStatus(Loc.T("Status.ClickToPlace"));
    }

    private void SyncTiles()
    {
        // Only the tile whose id matches the armed asset, and only while the stamp tool is active,
        // stays checked. Every other tile is cleared, so the tiles behave like a single-choice
        // group.
        foreach (var (id, tile) in _tileButtons)
            tile.IsChecked = _viewer.Tool == ViewerTool.Stamp && _viewer.StampAssetId == id;
    }

    private void RefreshProperties()
    {
        SyncTiles();
        var s = _viewer.SelectedStamp;
        // A selection that no longer exists in the session (for example, a stamp that has just
        // been deleted) is ignored, so the bar falls back to the current tool's properties instead
        // of editing a missing stamp.
        if (s != null && _session.Stamps.Any(x => x.Id == s.Id))
        {
            var apply = new Button
            {
                Appearance = ControlAppearance.Primary, Height = 32,
                Icon = new SymbolIcon { Symbol = SymbolRegular.CopyTo24 },
                Content = Loc.T("Stamp.ApplyToPages")
            };
            apply.Click += ApplyToPages_Click;

            var width = new NumberBox
            {
                ClearButtonEnabled = false,
                Value = Math.Round(Units.PtToMm(s.Rect.W), 1), Minimum = 3, Maximum = 600, SmallChange = 1,
                LargeChange = 10, MaxDecimalPlaces = 1, Width = 130
            };
            width.ValueChanged += (_, e) => { if (e.NewValue is { } w) _viewer.ResizeSelected(w); };

            // Rotation is held as 0..360 but the slider runs from -180 to 180, so values above 180
            // wrap to negative: 270 shows as -90, while 180 stays 180.
            var rot = new Slider { Minimum = -180, Maximum = 180, Width = 140, VerticalAlignment = VerticalAlignment.Center,
                Value = s.Rotation > 180 ? s.Rotation - 360 : s.Rotation, TickFrequency = 15 };
            // Rotation is sent once, when the mouse is released, rather than on every ValueChanged
            // during a drag.
            rot.PreviewMouseUp += (_, _) => _viewer.RotateSelectedTo(rot.Value);

            // Opacity cannot be set below 0.2 from this slider.
            var op = new Slider { Minimum = 0.2, Maximum = 1, Value = s.Opacity, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            op.PreviewMouseUp += (_, _) => _viewer.SetOpacity(op.Value);

            var del = new Button { Content = Loc.T("Stamp.Delete"), Icon = new SymbolIcon { Symbol = SymbolRegular.Delete24 }, Height = 32 };
            del.Click += DeleteStamp_Click;

            SetPropsBar(new UIElement[]
            {
                apply,
                Inline(Loc.T("Props.WidthMm"), width),
                Inline(Loc.T("Props.Rotation"), rot),
                Inline(Loc.T("Props.Opacity"), op),
                del,
            });
            return;
        }

        switch (_viewer.Tool)
        {
            case ViewerTool.AddText:
            case ViewerTool.EditText:
            {
                var fonts = new ComboBox { IsEditable = true, Width = 170,
                    ItemsSource = new[] { "Arial", "Segoe UI", "Tahoma", "Times New Roman", "Calibri", "Dubai", "Sakkal Majalla", "Traditional Arabic", "Simplified Arabic", "Courier New" },
                    Text = _viewer.TextFont };
                fonts.SelectionChanged += (_, _) => { if (fonts.SelectedItem is string f) _viewer.TextFont = f; };
                // Typed font names are committed on losing focus, and blank text is ignored.
                // Picking from the list commits through SelectionChanged.
                fonts.LostFocus += (_, _) => { if (!string.IsNullOrWhiteSpace(fonts.Text)) _viewer.TextFont = fonts.Text; };
                var size = new NumberBox { ClearButtonEnabled = false, Value = _viewer.TextSize, Minimum = 4, Maximum = 200, SmallChange = 1, MaxDecimalPlaces = 1, Width = 130 };
                size.ValueChanged += (_, e) => { if (e.NewValue is { } v) _viewer.TextSize = v; };
                SetPropsBar(new UIElement[] { Inline(Loc.T("Props.Font"), fonts), Inline(Loc.T("Props.Size"), size),
                    Inline(Loc.T("Props.Color"), Swatches(c => _viewer.TextColor = c, _viewer.TextColor)),
                    Hint2(Loc.T(_viewer.Tool == ViewerTool.EditText ? "Props.EditTextHint" : "Props.AddTextHint")) });
                break;
            }
            case ViewerTool.Draw:
            case ViewerTool.Rectangle:
            case ViewerTool.Ellipse:
            case ViewerTool.Line:
            case ViewerTool.Arrow:
            {
                var w = new Slider { Minimum = 0.5, Maximum = 12, Value = _viewer.InkWidth, Width = 140, VerticalAlignment = VerticalAlignment.Center };
                // Ink width is applied live on each change, unlike the stamp sliders, which apply
                // on mouse up.
                w.ValueChanged += (_, e) => _viewer.InkWidth = e.NewValue;
                SetPropsBar(new UIElement[] { Inline(Loc.T("Props.Color"), Swatches(c => _viewer.InkColor = c, _viewer.InkColor)),
                    Inline(Loc.T("Props.Thickness"), w) });
                break;
            }
            case ViewerTool.Highlight:
                SetPropsBar(new UIElement[] { Inline(Loc.T("Props.Color"), Swatches(c => _viewer.MarkupColor = c, _viewer.MarkupColor, highlight: true)),
                    Hint2(Loc.T("Props.MarkupHint")) });
                break;
            case ViewerTool.Underline:
            case ViewerTool.StrikeOut:
                SetPropsBar(new[] { Hint2(Loc.T("Props.MarkupHint")) });
                break;
            case ViewerTool.EditObjects:
                // One delete button is built and used by whichever single- or multi-selection
                // layout is shown.
                var delObj = PropsButton(SymbolRegular.Delete24, Loc.T("Menu.DeleteObject"), _viewer.DeleteSelectedObject);
                // With several items selected, the bar offers only the count and delete, with no
                // per-item properties.
                if (_viewer.SelectedItems.Count > 1)
                    SetPropsBar(new UIElement[] { Hint2(Loc.F("Props.ItemsSelected", _viewer.SelectedItems.Count)), delObj,
                        Hint2(Loc.T("Status.ItemsHint")) });
                else
                {
                    var item = _viewer.SelectedItem;
                    var block = item?.Block;
                    if (block != null)
                    {
                        var fonts = new ComboBox { IsEditable = true, Width = 160,
                            ItemsSource = new[] { "Arial", "Segoe UI", "Tahoma", "Times New Roman", "Calibri", "Dubai", "Sakkal Majalla", "Traditional Arabic", "Simplified Arabic", "Courier New" },
                            Text = block.FontFamily };
                        fonts.SelectionChanged += (_, _) => { if (fonts.SelectedItem is string f) _viewer.SetSelectedFont(f, block.Bold); };
                        fonts.LostFocus += (_, _) => _viewer.SetSelectedFont(fonts.Text, block.Bold);
                        var size = new NumberBox { ClearButtonEnabled = false, Value = block.FontSize, Minimum = 4, Maximum = 200, SmallChange = 1, MaxDecimalPlaces = 1, Width = 130 };
                        // A size change keeps the block's current family and bold setting.
                        size.ValueChanged += (_, e) => { if (e.NewValue is { } v) _viewer.SetSelectedFont(block.FontFamily, block.Bold, size: v); };
                        var bold = new ToggleButton { Content = new SymbolIcon { Symbol = SymbolRegular.TextBold24 },
                            IsChecked = block.Bold, Height = 32, Width = 36, ToolTip = Loc.T("Props.Bold") };
                        bold.Click += (_, _) => _viewer.SetSelectedFont(block.FontFamily, bold.IsChecked == true);
                        var editText = PropsButton(SymbolRegular.TextEditStyle24, Loc.T("Menu.EditText"), _viewer.EditSelectedText);
                        editText.Appearance = ControlAppearance.Primary;
                        SetPropsBar(new UIElement[] { editText,
                            Inline(Loc.T("Props.Font"), fonts), Inline(Loc.T("Props.Size"), size), bold,
                            Inline(Loc.T("Props.Color"), Swatches(c => _viewer.SetSelectedTextColor(c), block.Color)), delObj });
                    }
                    else if (_viewer.SelectedItem is { } it)
                        SetPropsBar(new UIElement[] { Hint2(Loc.T("PageItem." + it.Kind)),
                            Hint2(Loc.Ltr($"{Units.PtToMm(it.Box.W):0} × {Units.PtToMm(it.Box.H):0} mm")), delObj,
                            Hint2(Loc.T("Status.ItemHint")) });
                    else
                        SetPropsBar(new[] { Hint2(Loc.T("Props.EditObjectsHint")) });
                }
                break;
            case ViewerTool.Stamp:
                SetPropsBar(new[] { Hint2(Loc.T("Status.ClickToPlace")) });
                break;
            case ViewerTool.Image:
                SetPropsBar(new[] { Hint2(Loc.T("Status.PlaceImageHint")) });
                break;
            case ViewerTool.Note:
                SetPropsBar(new[] { Hint2(Loc.T("Props.NoteHint")) });
                break;
            default:
                // Tools with no properties get an empty bar, which clears anything shown before.
                SetPropsBar(Array.Empty<UIElement>());
                break;
        }
    }

    private static TextBlock Hint2(string text)
    {
        // Long hints wrap at 560 instead of widening the bar.
        var t = new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        t.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        return t;
    }

    /// <summary>Round colour swatches; clicking one passes its colour on and marks it as current.</summary>
    private static FrameworkElement Swatches(Action<Rgba> pick, Rgba current, bool highlight = false)
    {
        // The highlight tool gets its own lighter palette. Every other caller gets the ink
        // palette.
        var colours = highlight
            ? new[] { "#FFD600", "#7CFC6B", "#5CD6FF", "#FF8AD8", "#FFAA4D" }
            : new[] { "#000000", "#2340F0", "#C23D16", "#16794A", "#6E758D", "#9A5B00" };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var hex in colours)
        {
            var c = Rgba.FromHex(hex);
            var dot = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B)),
                BorderThickness = new Thickness(c == current ? 3 : 1)
            };
            dot.SetResourceReference(Border.BorderBrushProperty, c == current ? "NorneriaAccentBrush" : "NorneriaCardBorderBrush");
            dot.MouseLeftButtonUp += (_, _) =>
            {
                pick(c);
                // Clicking first resets every dot, then marks the clicked one, so exactly one dot
                // is marked after a pick. The cast holds because this panel only ever contains
                // Borders.
                foreach (Border b in panel.Children)
                {
                    b.BorderThickness = new Thickness(1);
                    b.SetResourceReference(Border.BorderBrushProperty, "NorneriaCardBorderBrush");
                }
                dot.BorderThickness = new Thickness(3);
                dot.SetResourceReference(Border.BorderBrushProperty, "NorneriaAccentBrush");
            };
            panel.Children.Add(dot);
        }
        return panel;
    }
}
