/*
 * Shows a dialog for managing the app's stamp library: each stored asset appears as a row with a
 * preview, an editable name, a width in millimetres and buttons to move, replace or delete it,
 * followed by a list of saved profiles with delete buttons. Every edit goes straight to
 * AppServices.Library, and any change that adds, removes or reorders entries is followed by
 * Refresh, which throws away and rebuilds both lists from the library's current state. Row
 * handlers capture the asset object itself, so edits apply to that asset rather than to a
 * position.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Stamps;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace PrileLia.App.Views;

public sealed class LibraryWindow : NorneriaDialog
{
    /// <summary>
    /// Rows for assets; cleared and refilled in full by each Refresh.
    /// </summary>
    private readonly StackPanel _list = new();
    private readonly StackPanel _profiles = new();

    public LibraryWindow() : base(Loc.T("Library.Title"), 760, 640)
    {
        var panel = new StackPanel();

        var createRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        var addPhoto = new Button { Content = Loc.T("Right.AddFromImage"), Icon = new SymbolIcon { Symbol = SymbolRegular.ImageAdd24 }, Height = 34, Margin = new Thickness(0, 0, 8, 0) };
        // The list is rebuilt once the creation call returns, so an item added by it can appear
        // without reopening the dialog.
        addPhoto.Click += (_, _) => { AddStampWindow.FromImage(null); Refresh(); };
        var draw = new Button { Content = Loc.T("Right.DrawSignature"), Icon = new SymbolIcon { Symbol = SymbolRegular.Draw24 }, Height = 34 };
        draw.Click += (_, _) => { SignatureWindow.Create(); Refresh(); };
        createRow.Children.Add(addPhoto);
        createRow.Children.Add(draw);
        panel.Children.Add(createRow);

        panel.Children.Add(Label(Loc.T("Library.Items"), bold: true, size: 14));
        panel.Children.Add(_list);

        panel.Children.Add(Label(Loc.T("Right.Profiles"), bold: true, size: 22));
        panel.Children.Add(_profiles);

        Body = panel;
        PrimaryButton.Content = Loc.T("Common.Done");
        CancelButton.Visibility = Visibility.Collapsed;
        // Fills both lists once so the dialog opens showing the library's current contents.
        Refresh();
    }

    /// <summary>
    /// Rebuilds every row from scratch instead of patching rows in place, so indexes captured by
    /// the move buttons always match the asset order from the last rebuild.
    /// </summary>
    private void Refresh()
    {
        var lib = AppServices.Library;
        _list.Children.Clear();
        var assets = lib.Assets;
        if (assets.Count == 0) _list.Children.Add(Hint(Loc.T("Right.Empty")));

        for (var i = 0; i < assets.Count; i++)
        {
            var asset = assets[i];
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // An asset without an image still gets its checkered frame, just with no picture
            // inside.
            var image = lib.GetImage(asset.Id);
            row.Children.Add(new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("Checker"),
                CornerRadius = new CornerRadius(6),
                Height = 64,
                Padding = new Thickness(4),
                Child = image == null ? null
                    : new System.Windows.Controls.Image { Source = image.ToSource(96), Stretch = System.Windows.Media.Stretch.Uniform }
            });

            var name = new TextBox { Text = asset.Name, Height = 34, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            name.LostFocus += (_, _) =>
            {
                // Blank or whitespace-only names are ignored. The check compares the untrimmed
                // text, so typing " Seal" over "Seal" still saves, storing the trimmed "Seal"
                // again.
                if (name.Text.Trim().Length > 0 && name.Text != asset.Name)
                {
                    asset.Name = name.Text.Trim();
                    lib.Update(asset);
                }
            };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);

            var width = new NumberBox { Value = asset.WidthMm, Minimum = 5, Maximum = 400, MaxDecimalPlaces = 1, Height = 34, VerticalAlignment = VerticalAlignment.Center, ToolTip = Loc.T("Stamp.WidthMm") };
            width.ValueChanged += (_, _) =>
            {
                // A cleared box gives a null Value and is skipped. Changes of 0.01 mm or less are
                // also skipped; for example, 50.0 to 50.005 saves nothing.
                if (width.Value is { } value && Math.Abs(value - asset.WidthMm) > 0.01)
                {
                    asset.WidthMm = value;
                    lib.Update(asset);
                }
            };
            Grid.SetColumn(width, 2);
            row.Children.Add(width);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The for variable i is copied here so each row's move lambdas keep their own position
            // rather than sharing the loop counter.
            var index = i;
            actions.Children.Add(Tool(SymbolRegular.ChevronUp24, "Library.Up", () => Move(index, -1)));
            actions.Children.Add(Tool(SymbolRegular.ChevronDown24, "Library.Down", () => Move(index, 1)));
            actions.Children.Add(Tool(SymbolRegular.ArrowSync24, "Library.Replace", () =>
            {
                var path = Dialogs.OpenImage();
                if (path is null) return;
                // Load, background cleaning and replacement run as one step; if any of them
                // throws, the message is shown in an error dialog and the list is not rebuilt.
                try { lib.Replace(asset, BackgroundRemover.Clean(BgraImage.Load(path))); Refresh(); }
                catch (System.Exception ex) { Dialogs.Error(Loc.T("Error.Title"), ex.Message); }
            }));
            actions.Children.Add(Tool(SymbolRegular.Delete24, "Library.Delete", async () =>
            {
                // The asset is removed only after the user confirms the destructive dialog.
                if (await Dialogs.Confirm(Loc.T("Library.Delete"), Loc.F("Library.DeleteBody", asset.Name), Loc.T("Library.Delete"), destructive: true))
                {
                    lib.Remove(asset);
                    Refresh();
                }
            }));
            Grid.SetColumn(actions, 3);
            row.Children.Add(actions);

            _list.Children.Add(row);
        }

        _profiles.Children.Clear();
        if (lib.Profiles.Count == 0) _profiles.Children.Add(Hint(Loc.T("Right.NoProfiles")));
        // Iterates over a copy of the profiles rather than the library's own collection.
        foreach (var pr in lib.Profiles.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var del = new Button { Content = Loc.T("Library.Delete"), Height = 30 };
            del.Click += (_, _) => { lib.RemoveProfile(pr); Refresh(); };
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del);
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"{pr.Name}  ·  {Loc.F("Right.ProfileItems", pr.Items.Count, Loc.T("Rule." + pr.Rule))}",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13
            });
            _profiles.Children.Add(row);
        }
    }

    /// <summary>
    /// The tip argument is a localization key, looked up through Loc.T for the tooltip.
    /// </summary>
    private System.Windows.Controls.Button Tool(SymbolRegular icon, string tip, Action act)
    {
        var button = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("ToolButton"),
            Content = new SymbolIcon { Symbol = icon, FontSize = 16 },
            ToolTip = Loc.T(tip)
        };
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>
    /// Swaps an asset with its neighbour and renumbers the Order of every asset.
    /// </summary>
    private void Move(int index, int dir)
    {
        var lib = AppServices.Library;
        var list = lib.Assets.ToList();
        var target = index + dir;
        // Moves past either end are ignored; with three assets, moving index 0 by -1 or index 2 by
        // +1 returns here without saving.
        if (target < 0 || target >= list.Count) return;
        (list[index], list[target]) = (list[target], list[index]);
        // Rewrites Order as 0 to n-1 in the swapped sequence, so the saved order matches the list
        // even if earlier values had gaps.
        for (var i = 0; i < list.Count; i++) list[i].Order = i;
        lib.Save();
        Refresh();
    }
}
