/*
 * Builds a code-only WPF start page and manages the per-user .pdf association behind its
 * default-app banner. HomeView's constructor assembles a brand header, the banner, six action
 * tiles and a recent-files card. Each time the control loads, it rebuilds the recent list and
 * decides whether the banner shows. Tiles and recent rows hand work to MainWindow, the merge and
 * library windows, and the file dialogs, while most texts and brushes are bound by resource key.
 * The banner's primary button calls DefaultApp, which writes current-user registry entries and
 * opens the Windows default-apps settings; IsDefault reads back the user's .pdf choice.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrileLia.App.Services;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

/// <summary>
/// The first screen — a start page: open, combine, and tool tiles plus recents.
/// </summary>
public sealed class HomeView : UserControl
{
    /// <summary>
    /// Owning window: every tile and recent row opens files through it, and OpenThen reads its
    /// active view after an open.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>
    /// Row container inside the recent card. RefreshRecent empties and refills it, so it holds only
    /// the rows of the latest refresh.
    /// </summary>
    private readonly StackPanel _recent = new();
    /// <summary>
    /// Kept as a field so the "not now" handler and RefreshDefault can toggle its visibility after
    /// construction.
    /// </summary>
    private readonly Border _defaultBanner;

    public HomeView(MainWindow main)
    {
        _main = main;

        // MaxWidth caps the content at 1080 units, so tiles and cards don't stretch across very
        // wide windows.
        var page = new StackPanel { Margin = new Thickness(40, 28, 40, 40), MaxWidth = 1080 };

        // ---- Brand header ----
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 22) };
        var icon = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Brand/prilelia-icon-96.png")),
            Width = 52,
            Height = 52,
            Margin = new Thickness(0, 0, 16, 0)
        };
        // The 96-pixel source is drawn at 52 units, so high-quality scaling is requested to keep
        // the downscaled icon smooth.
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        header.Children.Add(icon);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // A fixed left-to-right flow keeps the brand name laid out the same way even where the
        // page inherits a right-to-left flow.
        var appTitle = new TextBlock
        {
            Text = "PrileLia",
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // SetResourceReference acts like a dynamic resource. This font, and the texts and brushes
        // bound the same way below, follow later changes to those keys without the page being
        // rebuilt.
        appTitle.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        titles.Children.Add(appTitle);
        var tagline = new TextBlock { FontSize = 14 };
        tagline.SetResourceReference(TextBlock.TextProperty, "Home.Tagline");
        tagline.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        titles.Children.Add(tagline);
        header.Children.Add(titles);
        page.Children.Add(header);

        // ---- Default-app banner ----
        _defaultBanner = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 20),
            Padding = new Thickness(18, 14, 18, 14)
        };
        var bannerDock = new DockPanel();
        var makeDefault = new Wpf.Ui.Controls.Button
        {
            Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0)
        };
        makeDefault.SetResourceReference(ContentControl.ContentProperty, "Home.MakeDefault");
        makeDefault.Click += (_, _) => DefaultApp.OpenSettings();
        // Right-docked children stack inward from the right edge in the order they are added. The
        // primary button ends up rightmost, "not now" sits to its left, and the text added last
        // fills the rest.
        DockPanel.SetDock(makeDefault, Dock.Right);
        bannerDock.Children.Add(makeDefault);
        var notNow = new Wpf.Ui.Controls.Button
        {
            Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
            Height = 36,
            Margin = new Thickness(0, 0, 8, 0)
        };
        notNow.SetResourceReference(ContentControl.ContentProperty, "Home.NotNow");
        // The dismissal is saved before the banner collapses, so RefreshDefault keeps it hidden on
        // later loads and app runs.
        notNow.Click += (_, _) =>
        {
            Services.AppServices.Settings.AskDefaultApp = false;
            Services.AppServices.Settings.Save();
            _defaultBanner.Visibility = Visibility.Collapsed;
        };
        DockPanel.SetDock(notNow, Dock.Right);
        bannerDock.Children.Add(notNow);
        var bannerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var bannerTitle = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        };
        bannerTitle.SetResourceReference(TextBlock.TextProperty, "Home.DefaultTitle");
        bannerText.Children.Add(bannerTitle);
        var bannerBody = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        bannerBody.SetResourceReference(TextBlock.TextProperty, "Home.DefaultBody");
        bannerBody.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        bannerText.Children.Add(bannerBody);
        bannerDock.Children.Add(bannerText);
        _defaultBanner.Child = bannerDock;
        page.Children.Add(_defaultBanner);

        // ---- Action tiles ----
        var tiles = new UniformGrid { Columns = 3, Margin = new Thickness(-6, 0, -6, 0) };
        // File actions
        tiles.Children.Add(ActionTile(SymbolRegular.FolderOpen24, "Home.Open", "Home.OpenHint", () => _main.OpenWithDialog()));
        tiles.Children.Add(ActionTile(SymbolRegular.Merge24, "Home.Combine", "Home.CombineHint", () => MergeWindow.Run(_main, null)));
        tiles.Children.Add(ActionTile(SymbolRegular.Stamp24, "Home.Stamps", "Home.StampsHint", () => new LibraryWindow().ShowDialog()));
        tiles.Children.Add(ActionTile(SymbolRegular.Drafts24, "Home.Drawing", "Home.DrawingHint", () =>
        {
            // Multi-select is allowed here. Each chosen drawing starts opening without being
            // awaited, so the loop doesn't wait for one open to finish before starting the next.
            foreach (var f in Dialogs.OpenFiles(true, "DWG / DXF / DWF|*.dwg;*.dxf;*.dwf;*.dwfx"))
                _ = _main.OpenFileAsync(f);
        }));
        // PDF tools
        tiles.Children.Add(ActionTile(SymbolRegular.Shrink24, "Home.Compress", "Home.CompressHint", () => OpenThen(v => v.Compress())));
        // Both PDF tools go through OpenThen: the user picks one file, it is opened, and then the
        // tool runs on the resulting view.
        tiles.Children.Add(ActionTile(SymbolRegular.ShieldKeyhole24, "Home.Protect", "Home.ProtectHint", () => OpenThen(v => v.Protect())));
        // Six tiles in three columns fill two rows. The grid's -6 side margins cancel each tile's
        // 6-unit margin, so the outer tiles line up with the header and cards.
        page.Children.Add(tiles);

        // ---- Recent ----
        var recentHeader = new TextBlock
        {
            Style = (Style)FindResource("SectionLabel"),
            Margin = new Thickness(2, 30, 0, 10)
        };
        recentHeader.SetResourceReference(TextBlock.TextProperty, "Home.Recent");
        page.Children.Add(recentHeader);
        var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(6) };
        card.Child = _recent;
        page.Children.Add(card);

        Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Loaded can fire again whenever the view re-enters the visual tree, so returning to the
        // start page re-reads the recents and the default-app state.
        Loaded += (_, _) => { RefreshRecent(); RefreshDefault(); };
    }

    /// <summary>
    /// Lets the user pick a single PDF, waits for MainWindow to open it, then passes whatever view
    /// is active afterwards to the action. A cancelled dialog yields an empty array, so nothing is
    /// opened or run.
    /// </summary>
    private async void OpenThen(Action<Views.DocumentView> then)
    {
        var files = Dialogs.OpenFiles(false, "PDF|*.pdf");
        if (files.Length == 0) return;
        await _main.OpenFileAsync(files[0]);
        if (_main.ActiveView is { } v) then(v);
    }

    /// <summary>
    /// Builds one clickable card with an accent icon, a title and a wrapping hint, each text looked
    /// up by resource key. The click runs the supplied action; FindResource resolves the style once
    /// here and throws if the key can't be found.
    /// </summary>
    private Button ActionTile(SymbolRegular icon, string titleKey, string hintKey, Action click)
    {
        var b = new Button { Style = (Style)FindResource("ActionCard"), Margin = new Thickness(6), MinHeight = 122 };
        var panel = new StackPanel();
        var glyph = new SymbolIcon { Symbol = icon, FontSize = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
        glyph.SetResourceReference(Control.ForegroundProperty, "NorneriaAccentBrush");
        panel.Children.Add(glyph);
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(TextBlock.TextProperty, titleKey);
        title.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextPrimaryBrush");
        panel.Children.Add(title);
        var hint = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
        hint.SetResourceReference(TextBlock.TextProperty, hintKey);
        hint.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        panel.Children.Add(hint);
        b.Content = panel;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Shows the banner only while the user hasn't dismissed it and the .pdf choice isn't this
    /// program. For example, AskDefaultApp true with IsDefault false gives Visible, and any other
    /// combination gives Collapsed.
    /// </summary>
    public void RefreshDefault()
    {
        _defaultBanner.Visibility = Services.AppServices.Settings.AskDefaultApp && !DefaultApp.IsDefault()
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the list from settings. Entries whose files no longer exist are skipped but stay
    /// stored, and at most the first 12 surviving entries show, in stored order: 15 stored with 2
    /// missing shows the first 12 of the remaining 13. When none survive, a placeholder text is
    /// shown instead.
    /// </summary>
    public void RefreshRecent()
    {
        _recent.Children.Clear();
        var files = Services.AppServices.Settings.RecentFiles.Where(File.Exists).Take(12).ToList();
        if (files.Count == 0)
        {
            var empty = new TextBlock
            {
                Margin = new Thickness(12, 14, 12, 14),
                FontSize = 13
            };
            empty.SetResourceReference(TextBlock.TextProperty, "Home.NoRecent");
            empty.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
            _recent.Children.Add(empty);
            return;
        }
        foreach (var file in files)
        {
            var row = new Button { Style = (Style)FindResource("ToolButton"), Height = 48 };
            row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            row.Padding = new Thickness(10, 0, 10, 0);
            // LastChildFill lets the name-and-folder column take whatever width the date and icon
            // leave, and the ellipsis trimming applies within that width.
            var dock = new DockPanel { LastChildFill = true };
            var info = new FileInfo(file);
            // "g" is the current culture's short date plus short time of the file's last write.
            var date = new TextBlock
            {
                Text = Loc.Ltr(info.LastWriteTime.ToString("g")),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            date.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
            DockPanel.SetDock(date, Dock.Right);
            dock.Children.Add(date);
            var glyph = new SymbolIcon { Symbol = SymbolRegular.Document24, FontSize = 20, Margin = new Thickness(0, 0, 12, 0) };
            glyph.SetResourceReference(Control.ForegroundProperty, "NorneriaMarkBrush");
            dock.Children.Add(glyph);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = Path.GetFileName(file), FontSize = 14, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            var path = new TextBlock { Text = Path.GetDirectoryName(file), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            path.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
            text.Children.Add(path);
            dock.Children.Add(text);
            row.Content = dock;
            // The lambda captures this iteration's file. The open task is discarded, so the click
            // returns at once.
            row.Click += (_, _) => _ = _main.OpenFileAsync(file);
            var menu = new ContextMenu { FlowDirection = Loc.Flow };
            var show = new MenuItem { Header = Loc.T("Common.ShowInFolder") };
            show.Click += (_, _) => Dialogs.ShowInFolder(file);
            var remove = new MenuItem { Header = Loc.T("Home.RemoveRecent") };
            // Removal deletes the stored entry, saves, then rebuilds the whole list, which drops
            // this row and its menu as well.
            remove.Click += (_, _) =>
            {
                Services.AppServices.Settings.RecentFiles.Remove(file);
                Services.AppServices.Settings.Save();
                RefreshRecent();
            };
            menu.Items.Add(show);
            menu.Items.Add(remove);
            row.ContextMenu = menu;
            _recent.Children.Add(row);
        }
    }
}

/// <summary>
/// Registers PrileLia as the default .pdf handler through the Windows "Set defaults by app"
/// settings page (the supported route for UserChoice, which Windows protects).
/// </summary>
public static class DefaultApp
{
    /// <summary>
    /// Reads the current user's UserChoice ProgId for .pdf and compares it, ignoring case, with the
    /// ProgId Register writes. A missing key gives a null value and so false, and any registry
    /// exception also yields false.
    /// </summary>
    public static bool IsDefault()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
            return string.Equals(key?.GetValue("ProgId") as string, "PrileLia.Document", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registers first so the settings page can list the program, then opens the default-apps page
    /// for the registered application name. The name is URL-encoded, with %20 for the space, and
    /// matches the value name Register writes under RegisteredApplications.
    /// </summary>
    public static void OpenSettings()
    {
        try
        {
            Register();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "ms-settings:defaultapps?registeredAppUser=Norneria%20PDF") { UseShellExecute = true });
        }
        catch
        {
            // If registering or launching the deep link throws, this falls back to the general
            // default-apps page.
            Dialogs.OpenUrl("ms-settings:defaultapps");
        }
    }

    /// <summary>
    /// Registers the program for .pdf for the current user, so that the settings page offers it:
    /// the PrileLia.Document ProgId that opens the running program, .pdf's OpenWithProgids, and
    /// the Capabilities key named under RegisteredApplications.
    /// </summary>
    private static void Register()
    {
        var user = Microsoft.Win32.Registry.CurrentUser;
        // Both the executable path and %1 are quoted so paths with spaces survive, and the shell
        // replaces %1 with the opened file's path. The value is rewritten on every call, so it
        // tracks the running executable's current location.
        using (var command = user.CreateSubKey(@"Software\Classes\PrileLia.Document\shell\open\command"))
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        // The ProgId is the value name, with empty data. CreateSubKey opens keys that already
        // exist, so repeated registration overwrites the same values instead of adding copies.
        using (var openWith = user.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
            openWith.SetValue("PrileLia.Document", "");
        using (var capabilities = user.CreateSubKey(@"Software\PrileLia\Capabilities"))
        {
            // Windows lists an application only when its Capabilities carry a description.
            capabilities.SetValue("ApplicationDescription", "PrileLia");
            using var associations = capabilities.CreateSubKey("FileAssociations");
            // Maps .pdf to the same ProgId whose open command was written above.
            associations.SetValue(".pdf", "PrileLia.Document");
        }
        // The value's data is the Capabilities path relative to the current-user hive, and its
        // name is the one the settings deep link refers to.
        using (var registered = user.CreateSubKey(@"Software\RegisteredApplications"))
            registered.SetValue("Norneria PDF", @"Software\PrileLia\Capabilities");
    }
}
