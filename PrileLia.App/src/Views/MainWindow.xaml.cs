/*
 * Hosts documents as tabs. Each opened file becomes a DocumentSession paired with a DocumentView
 * and a radio-button header, kept in _tabs in the same order as the Tabs panel. Host.Content shows
 * either the home view or the active tab's view, and ActiveView reads it back to find the current
 * tab. Opening runs DocumentSession.Open on a worker thread and retries with a password prompt
 * when the PDF is locked. Closing a tab or the window first commits form text and asks about
 * unsaved changes. File drops, keyboard shortcuts and a timed toast with optional action buttons
 * all lead into these same open and close paths.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core;
using PrileLia.Core.Dwf;
using PrileLia.Core.Pdfium;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

/// <summary>Tabbed document host.</summary>
public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        _home = new HomeView(this);
        Host.Content = _home;

        // DispatcherTimer repeats until stopped, so stopping it here makes each toast a one-shot.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Toast.Visibility = Visibility.Collapsed;
        };

        DragEnter += (_, e) =>
        {
            // The drop hint appears only when a file list is dragged over the window, not for text
            // or other data.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                DropHint.Visibility = Visibility.Visible;
        };
        DragLeave += (_, _) => DropHint.Visibility = Visibility.Collapsed;
        // The thumbnails and the Pages view take file drops themselves and mark them handled.
        AddHandler(DropEvent, new DragEventHandler((_, _) => DropHint.Visibility = Visibility.Collapsed), true);
        // Unsupported files are skipped silently. Each supported path starts its own open without
        // awaiting, so several files load at once, and duplicates are caught by the re-check
        // inside OpenFileAsync.
        Drop += (_, e) =>
        {
            DropHint.Visibility = Visibility.Collapsed;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            foreach (var path in files.Where(IsSupported))
                _ = OpenFileAsync(path);
        };

        PreviewKeyDown += OnKeys;
        Closing += OnClosing;
    }

    /// <summary>Extensions the viewer can open: PDF and DWF/DWFx drawings.</summary>
    public static bool IsSupported(string path) =>
        Path.GetExtension(path).ToLowerInvariant() == ".pdf" || DwfConverter.IsDrawingFile(path);

    /// <summary>
    /// Ties one session to its view and header. The three are created together in AddTab and
    /// removed together in CloseTab.
    /// </summary>
    private sealed class Tab
    {
        public required DocumentSession Session { get; init; }
        public required DocumentView View { get; init; }
        public required RadioButton Header { get; init; }
    }

    private readonly HomeView _home;
    private readonly List<Tab> _tabs = new();
    /// <summary>
    /// Set only after every tab has closed, so the second Close call from OnClosing passes straight
    /// through instead of prompting again.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Holds the default toast duration; ShowToast overwrites the interval for each message.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.2) };

    /// <summary>
    /// Null while the home view is showing.
    /// </summary>
    public DocumentView? ActiveView => Host.Content as DocumentView;

    // -------------------------------------------------------------------------
    // Tabs.
    // -------------------------------------------------------------------------

    public async Task OpenFileAsync(string path)
    {
        // Already open? Focus it instead of duplicating.
        Tab? FindOpenTab() => _tabs.FirstOrDefault(t =>
            string.Equals(t.Session.FilePath ?? t.Session.SourceDrawing, path,
                StringComparison.OrdinalIgnoreCase));
        // Matches on FilePath, or on SourceDrawing when FilePath is null, ignoring case, so
        // "C:\A.PDF" finds a tab opened as "c:\a.pdf".
        var existing = FindOpenTab();
        if (existing is not null)
        {
            Activate(existing);
            return;
        }

        if (!File.Exists(path))
        {
            await Dialogs.Error(Loc.T("Open.ErrorTitle"), Loc.F("Open.NotFound", Loc.Ltr(path)));
            return;
        }

        string? password = null;
        var wrong = false;

        // Only a password failure loops back for another try; success, cancel and any other error
        // all return.
        while (true)
        {
            try
            {
                // The toast may stay up to 20 seconds for slow conversions, but it is hidden as
                // soon as Open returns or throws.
                ShowToast(Loc.F(DwfConverter.IsDrawingFile(path) ? "Open.ConvertingDrawing" : "Open.Opening",
                    Path.GetFileName(path)), seconds: 20);
                // Copies the current password into a fresh local, so the worker lambda sees the
                // value for this attempt.
                var pw = password;
                var session = await Task.Run(() => DocumentSession.Open(path, pw));
                HideToast();
                // The same file may have been opened while this one loaded; that tab is kept.
                if (FindOpenTab() is { } opened)
                {
                    session.Dispose();
                    Activate(opened);
                    return;
                }
                AddTab(session);
                // Drawings stay out of the recent list.
                if (session.SourceDrawing is null)
                {
                    // The recent list is saved at once and the home list is redrawn so it shows
                    // the new entry.
                    AppServices.Settings.AddRecent(path);
                    AppServices.Settings.Save();
                    _home.RefreshRecent();
                }
                return;
            }
            catch (PdfPasswordException)
            {
                HideToast();
                var prompt = new PasswordPrompt(Path.GetFileName(path), wrong);
                // Cancelling the prompt abandons the open without an error dialog.
                if (prompt.ShowDialog() != true) return;
                password = prompt.Password;
                // The first prompt shows as a plain request. Once a password has been tried and
                // rejected, later prompts show as a retry.
                wrong = true;
            }
            catch (Exception ex)
            {
                HideToast();
                Log.Error("Open failed: " + path, ex);
                await Dialogs.Error(Loc.T("Open.ErrorTitle"),
                    Loc.F("Open.Failed", Loc.Ltr(Path.GetFileName(path))) + "\n\n" + ex.Message);
                return;
            }
        }
    }

    /// <summary>Start background checks that were waiting for this window.</summary>
    public void StartBackgroundTasks()
    {
        // Waits for the dispatcher to go idle and then a further 1.5 seconds, so the update check
        // does not compete with startup work.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, async () =>
        {
            await Task.Delay(1500);
            await UpdateService.CheckInBackground(this);
        });
    }

    /// <summary>Raise this window.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true; // Windows lets this through what plain Activate may not.
        Topmost = false;
        Focus();
    }

    public async Task OpenWithDialog()
    {
        // Awaits each file in turn, so one file's password prompt or error dialog finishes before
        // the next file starts.
        foreach (var path in Dialogs.OpenFiles(multiselect: true))
            await OpenFileAsync(path);
    }

    public void AddTab(DocumentSession session)
    {
        var view = new DocumentView(session, this);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 170,
        };

        var dot = new TextBlock
        {
            Text = " •",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
        };
        // A resource reference makes the dirty dot follow the accent brush if the theme changes.
        dot.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaAccentBrush");

        var closeButton = new Button
        {
            Style = (Style)FindResource("ToolButton"),
            Width = 24,
            Height = 24,
            MinWidth = 24,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = Loc.T("Tab.Close"),
            Content = new SymbolIcon { Symbol = SymbolRegular.Dismiss24, FontSize = 12 },
        };

        var docIcon = new SymbolIcon
        {
            Symbol = session.SourceDrawing is not null ? SymbolRegular.Drafting16 : SymbolRegular.DocumentPdf24,
            FontSize = 16,
            Margin = new Thickness(0, 0, 8, 0),
        };

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(docIcon);
        content.Children.Add(title);
        content.Children.Add(dot);
        content.Children.Add(closeButton);

        // The shared GroupName makes checking one header uncheck all the others, including the
        // home tab if it is in the same group.
        var header = new RadioButton
        {
            Style = (Style)FindResource("DocTab"),
            GroupName = "tabs",
            Content = content,
            ToolTip = session.FilePath ?? session.Title,
        };

        // Runs once now and again on each relevant property change, keeping the title, dirty dot
        // and tooltip in step with the session.
        void RefreshTitle()
        {
            title.Text = session.Title;
            dot.Visibility = session.IsDirty ? Visibility.Visible : Visibility.Collapsed;
            header.ToolTip = session.FilePath ?? session.Title;
        }

        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(DocumentSession.Title)
                or nameof(DocumentSession.IsDirty)
                or nameof(DocumentSession.FilePath))
                RefreshTitle();
        };
        RefreshTitle();

        var tab = new Tab { Session = session, View = view, Header = header };

        // Clicking a header checks it, and that alone switches the displayed view.
        header.Checked += (_, _) => Host.Content = view;
        header.MouseUp += async (_, e) =>
        {
            // A middle click anywhere on the header closes the tab, as the close button does.
            if (e.ChangedButton == MouseButton.Middle) await CloseTab(tab);
        };
        closeButton.Click += async (_, _) => await CloseTab(tab);

        // Added to both collections at the same position, so an index in _tabs matches the header
        // order.
        _tabs.Add(tab);
        Tabs.Children.Add(header);
        Activate(tab);
    }

    private void Activate(Tab tab)
    {
        // Checking an already checked header raises no Checked event, so Host.Content is set
        // directly as well.
        tab.Header.IsChecked = true;
        Host.Content = tab.View;
        tab.View.Focus();
    }

    /// <summary>
    /// Closes a tab, asking about unsaved changes first. False if cancelled.
    /// </summary>
    private async Task<bool> CloseTab(Tab tab)
    {
        // Form text still held in its box counts as a change.
        tab.Session.Forms.Commit();
        if (tab.Session.IsDirty)
        {
            // Switches to the tab first so the user can see which document the question is about.
            Activate(tab);
            var answer = await Dialogs.AskSaveChanges(tab.Session.Title);
            // Null means the dialog was cancelled; true means save first; false means discard the
            // changes.
            if (answer is null) return false;
            if (answer.Value && !await tab.View.Save(false)) return false; // keep open on failed save
        }

        // The index is read before removal so a neighbour can be chosen. Closing index 2 of four
        // activates index 1; closing index 0 clamps to 0, the former second tab.
        var index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        Tabs.Children.Remove(tab.Header);
        tab.View.Close();
        tab.Session.Dispose();

        if (_tabs.Count == 0)
        {
            // With no tabs left, the home tab is checked and the home view is shown.
            HomeTab.IsChecked = true;
            Host.Content = _home;
        }
        else
        {
            Activate(_tabs[Math.Clamp(index - 1, 0, _tabs.Count - 1)]);
        }
        return true;
    }

    public void CloseActiveTab()
    {
        // No tab matches while the home view is showing, so nothing happens.
        var tab = _tabs.FirstOrDefault(t => t.View == ActiveView);
        if (tab is not null) _ = CloseTab(tab);
    }

    private void OnHomeTab(object sender, RoutedEventArgs e)
    {
        // _home stays null until the constructor has finished InitializeComponent, so a call
        // before then does nothing.
        if (_home is not null)
        {
            Host.Content = _home;
            _home.RefreshRecent();
        }
    }

    // -------------------------------------------------------------------------
    // Closing — ask about every unsaved document.
    // -------------------------------------------------------------------------

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closing) return;
        foreach (var tab in _tabs) tab.Session.Forms.Commit();
        // When nothing is dirty, the window closes without any prompt.
        if (_tabs.All(t => !t.Session.IsDirty)) return;

        // The close is cancelled because the prompts are awaited and cannot hold it open. Once
        // every tab has closed, the method calls Close again with _closing set.
        e.Cancel = true;
        // Iterates over a copy because CloseTab removes from _tabs. If the user cancels partway,
        // tabs already closed stay closed and the window stays open.
        foreach (var tab in _tabs.ToList())
        {
            if (!await CloseTab(tab)) return; // user cancelled
        }
        _closing = true;
        Close();
    }

    // -------------------------------------------------------------------------
    // Keyboard.
    // -------------------------------------------------------------------------

    private void OnKeys(object sender, KeyEventArgs e)
    {
        // Tested as a bit flag, so Ctrl combined with Shift or Alt also counts.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (ctrl && e.Key == Key.O) { _ = OpenWithDialog(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.W) { CloseActiveTab(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Tab && _tabs.Count > 0)
        {
            // FindIndex gives -1 while the home view is shown, so (-1 + 1) % n activates the first
            // tab. From the last tab, n - 1 wraps round to 0.
            var index = _tabs.FindIndex(t => t.View == ActiveView);
            Activate(_tabs[(index + 1) % _tabs.Count]);
            e.Handled = true;
            return;
        }
        // Any other key goes to the active document view, if there is one.
        ActiveView?.HandleShortcut(e);
    }

    // -------------------------------------------------------------------------
    // Toast + settings.
    // -------------------------------------------------------------------------

    public void ShowToast(string message, double seconds = 3.2,
        params (string Label, Action Run)[] actions)
    {
        ToastText.Text = message;
        // Action buttons are rebuilt on every call, so a new toast never keeps buttons from an
        // earlier one.
        ToastActions.Children.Clear();
        foreach (var (label, run) in actions)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(10, 3, 10, 3),
                FontWeight = FontWeights.SemiBold,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
            };
            button.SetResourceReference(Control.ForegroundProperty, "NorneriaWindowBackgroundBrush");
            button.SetResourceReference(Control.BorderBrushProperty, "NorneriaWindowBackgroundBrush");
            // Hides the toast before running the action, so the action may show a new toast of its
            // own.
            button.Click += (_, _) => { HideToast(); run(); };
            ToastActions.Children.Add(button);
        }
        ToastActions.Visibility = actions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A toast without buttons lets clicks pass through to the content beneath it.
        Toast.IsHitTestVisible = actions.Length > 0;
        Toast.Visibility = Visibility.Visible;
        // Stopping before restarting resets the countdown, so a new message gets its full
        // duration.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        _toastTimer.Start();
    }

    public void HideToast()
    {
        _toastTimer.Stop();
        Toast.Visibility = Visibility.Collapsed;
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        // Shown modally; the main window stays blocked until settings close.
        new SettingsWindow().ShowDialog();
    }
}
