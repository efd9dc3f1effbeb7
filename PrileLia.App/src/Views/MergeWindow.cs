/*
 * Four modal dialogs built on NorneriaDialog: merge, split, compress and password protection.
 * MergeWindow opens each chosen file into a PdfDocument held in an Entry. Its OnPrimary imports
 * their pages, in list order, into one new document. Run then either appends that document to the
 * current session or opens it as a new tab. SplitWindow writes groups of the session's pages to
 * separate files in a chosen folder. CompressWindow and ProtectWindow only gather settings into an
 * Options property for the caller to read.
 */
using System.Windows;
using System.Windows.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using PasswordBox = System.Windows.Controls.PasswordBox;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core.Dwf;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using Wpf.Ui.Controls;

namespace PrileLia.App.Views;

/// <summary>Append files to the end of the current document (or build a new one).</summary>
public sealed class MergeWindow : NorneriaDialog
{
    /// <summary>
    /// List order is merge order; each Entry owns its opened Doc until the row is removed or
    /// DisposeAll runs.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private readonly StackPanel _list = new();
    private readonly DocumentSession? _current;
    /// <summary>
    /// Created only when a current document is passed; when it is null, Run always sends the result
    /// to a new tab.
    /// </summary>
    private readonly RadioButton? _intoCurrent;

    public PdfDocument? Result { get; private set; }

    /// <summary>
    /// Shows the dialog, then hands the merged Result to the chosen destination. Run disposes the
    /// source documents itself on every path.
    /// </summary>
    public static void Run(MainWindow main, DocumentSession? current = null)
    {
        var dialog = new MergeWindow(current);
        // Cancelling, or accepting without a Result, still leaves opened sources to dispose.
        // DisposeAll clears the list, so running it after the Closed handler has already done so
        // is harmless.
        if (dialog.ShowDialog() != true || dialog.Result is null)
        {
            dialog.DisposeAll();
            return;
        }
        if (current is not null && dialog._intoCurrent?.IsChecked == true)
        {
            var add = dialog.Result;
            // Insertion starts at the current page count, so the pages go after the last page: a
            // 10-page document receives them from index 10.
            var at = current.PageCount;
            current.Mutate(Loc.T("Merge.Title"), d => d.ImportPages(add, null, at), null, true, null);
            main.ShowToast(Loc.F("Merge.Added", add.PageCount), 3.2);
            // The temporary merged document is disposed once its pages have been imported into the
            // session.
            add.Dispose();
        }
        else
        {
            // The new session is built from the saved bytes, not from Result, which is disposed
            // before the tab is added.
            var bytes = dialog.Result.SaveToBytes();
            dialog.Result.Dispose();
            main.AddTab(DocumentSession.FromBytes(bytes, Loc.T("Merge.NewName") + ".pdf"));
        }
        // Sources are released only after Result has been consumed, because OnPrimary imported
        // their pages into it.
        dialog.DisposeAll();
    }

    private MergeWindow(DocumentSession? current) : base(Loc.T("Merge.Title"), 720, 600)
    {
        _current = current;
        var panel = new StackPanel();
        panel.Children.Add(Hint(Loc.T("Merge.Hint")));

        var add = new Button
        {
            Content = Loc.T("Merge.AddFiles"),
            Icon = new SymbolIcon { Symbol = SymbolRegular.DocumentAdd20 },
            Height = 34,
            Margin = new Thickness(0, 12, 0, 8)
        };
        // Multiple files may be chosen; each one passes through AddFiles' filter and error
        // handling.
        add.Click += (_, _) => AddFiles(Dialogs.OpenFiles(multiselect: true));
        panel.Children.Add(add);

        panel.Children.Add(_list);

        if (current is not null)
        {
            panel.Children.Add(Label(Loc.T("Merge.Output"), true, 18));
            _intoCurrent = Radio(Loc.F("Merge.IntoCurrent", current.Title), "out", true);
            panel.Children.Add(_intoCurrent);
            panel.Children.Add(Radio(Loc.T("Merge.NewDocument"), "out"));
        }

        Body = panel;

        // Drag-and-drop onto the dialog adds files too.
        AllowDrop = true;
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                AddFiles(files);
        };

        PrimaryButton.Content = Loc.T("Merge.Do");

        // Disposes the sources only when the dialog was not accepted; on acceptance, Run still
        // needs them and disposes them after use.
        Closed += (_, _) =>
        {
            if (DialogResult != true)
                DisposeAll();
        };
        // The file picker needs the window visible first (HWND owner), so it can't run inside
        // the constructor — open it once we're loaded.
        Loaded += (_, _) =>
        {
            // With no current document there is nothing to append to, so the picker opens
            // automatically, but only while the list is still empty.
            if (current is null && _entries.Count == 0)
                AddFiles(Dialogs.OpenFiles(multiselect: true));
        };

        // The first Refresh shows the empty hint and disables the primary button.
        Refresh();
    }

    /// <summary>
    /// Skips files that MainWindow.IsSupported rejects. Drawing files are converted with
    /// DwfConverter, and the resulting PDF is opened. A file that throws shows an error, and the
    /// loop moves on to the next file. The list is redrawn once, at the end.
    /// </summary>
    private void AddFiles(IEnumerable<string> files)
    {
        foreach (var path in files.Where(MainWindow.IsSupported))
        {
            try
            {
                PdfDocument? doc = DwfConverter.IsDrawingFile(path)
                    ? PdfDocument.Open(DwfConverter.Convert(path).Pdf)
                    : PagesView.OpenWithPassword(path);
                if (doc is null) continue; // cancelled password
                // The range box is created once per entry and reused on every rebuild, so typed
                // ranges survive reordering. Left-to-right flow keeps page numbers and separators
                // in order under a right-to-left UI.
                _entries.Add(new Entry { Path = path, Doc = doc, PageCount = doc.PageCount, Range = new TextBox { Height = 32, Width = 150, FlowDirection = FlowDirection.LeftToRight } });
            }
            catch (Exception ex)
            {
                Dialogs.Error(Loc.T("Merge.Title"), $"{Path.GetFileName(path)}: {ex.Message}");
            }
        }
        Refresh();
    }

    /// <summary>
    /// Throws away every row and rebuilds the list from _entries. Every add, move and removal calls
    /// it.
    /// </summary>
    private void Refresh()
    {
        _list.Children.Clear();
        for (var index = 0; index < _entries.Count; index++)
        {
            var entry = _entries[index];
            // The for-loop variable is shared by every iteration, so each row's button lambdas
            // need this per-row copy of the position.
            var i = index;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = (index + 1) + ".", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = Path.GetFileName(entry.Path), FontSize = 13.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock { Text = Loc.F("Merge.PagesN", entry.PageCount), FontSize = 12, Opacity = 0.7 });
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            entry.Range.SetResourceReference(TextBox.PlaceholderTextProperty, "Merge.AllPages");
            entry.Range.ToolTip = Loc.T("Merge.RangeTip");
            Grid.SetColumn(entry.Range, 2);
            // The box outlives the rebuild; it must leave the previous row before joining this one.
            (entry.Range.Parent as Panel)?.Children.Remove(entry.Range);
            row.Children.Add(entry.Range);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
            // Swaps this row with the one above and rebuilds, which recaptures every row's index.
            // Moving the third row up swaps positions 2 and 1.
            buttons.Children.Add(MiniButton(SymbolRegular.ChevronUp20, () => { if (i > 0) { (_entries[i - 1], _entries[i]) = (_entries[i], _entries[i - 1]); Refresh(); } }));
            buttons.Children.Add(MiniButton(SymbolRegular.ChevronDown20, () => { if (i < _entries.Count - 1) { (_entries[i + 1], _entries[i]) = (_entries[i], _entries[i + 1]); Refresh(); } }));
            // Disposes the document before dropping its entry, so the removed file is not held
            // open.
            buttons.Children.Add(MiniButton(SymbolRegular.Dismiss20, () => { _entries[i].Doc?.Dispose(); _entries.RemoveAt(i); Refresh(); }));
            Grid.SetColumn(buttons, 3);
            row.Children.Add(buttons);
            _list.Children.Add(row);
        }
        if (_entries.Count == 0)
            _list.Children.Add(Hint(Loc.T("Merge.Empty")));
        // The merge cannot be started while the list is empty.
        PrimaryButton.IsEnabled = _entries.Count > 0;
    }

    /// <summary>
    /// Builds the merged document. An empty range box passes null indices, which means every page.
    /// A range that fails to parse against that file's page count sets a footer note, discards the
    /// partial output and returns false.
    /// </summary>
    protected override Task<bool> OnPrimary()
    {
        var output = PdfDocument.CreateNew();
        var inserted = 0;
        foreach (var entry in _entries)
        {
            IReadOnlyList<int>? indices = null;
            if (!string.IsNullOrWhiteSpace(entry.Range.Text))
            {
                indices = PageSelector.ParseRange(entry.Range.Text, entry.PageCount);
                if (indices is null)
                {
                    FooterNote.Text = Loc.F("Merge.BadRange", Path.GetFileName(entry.Path), entry.PageCount);
                    output.Dispose();
                    return Task.FromResult(false);
                }
            }
            output.ImportPages(entry.Doc, indices, inserted);
            // Tracks where the next file's pages go. If the first file adds all of its 5 pages and
            // the second's range yields 2 indices, the second file's pages start at 5, and the
            // counter ends at 7.
            inserted += indices?.Count ?? entry.PageCount;
        }
        Result = output;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Clears the list after disposing, so later calls find nothing to dispose a second time.
    /// </summary>
    private void DisposeAll()
    {
        foreach (var entry in _entries)
            entry.Doc?.Dispose();
        _entries.Clear();
    }

    /// <summary>
    /// Builds a plain WPF button styled with the "ToolButton" resource, with an icon that runs the
    /// given action on click.
    /// </summary>
    private System.Windows.Controls.Button MiniButton(SymbolRegular icon, Action action)
    {
        var button = new System.Windows.Controls.Button { Style = (Style)FindResource("ToolButton") };
        button.Content = new SymbolIcon { Symbol = icon, FontSize = 16 };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// AddFiles always sets Doc; PageCount is read once when the file opens and is used for range
    /// checks and insertion offsets.
    /// </summary>
    private sealed class Entry
    {
        public required string Path;
        public PdfDocument? Doc;
        public required System.Windows.Controls.TextBox Range;
        public int PageCount;
    }
}

/// <summary>Split: every N pages, custom ranges, or one file per page.</summary>
public sealed class SplitWindow : NorneriaDialog
{
    private readonly DocumentSession _session;
    private readonly RadioButton _every, _ranges, _single;
    private readonly Wpf.Ui.Controls.NumberBox _n;
    private readonly System.Windows.Controls.TextBox _rangeBox;

    /// <summary>
    /// The dialog result is not used, because OnPrimary writes the files itself.
    /// </summary>
    public static void Run(DocumentSession session)
    {
        new SplitWindow(session).ShowDialog();
    }

    private SplitWindow(DocumentSession session) : base(Loc.T("Split.Title"), 520, 440)
    {
        _session = session;
        var panel = new StackPanel();
        panel.Children.Add(Hint(Loc.F("Pages.Count", session.PageCount)));
        _every = Radio(Loc.T("Split.Every"), "split", true);
        panel.Children.Add(_every);
        // Minimum 1 keeps OnPrimary's step positive.
        _n = new Wpf.Ui.Controls.NumberBox { Value = 1, Minimum = 1, Maximum = Math.Max(1, session.PageCount), MaxDecimalPlaces = 0, Width = 140, Height = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(28, 4, 0, 8) };
        panel.Children.Add(_n);
        _ranges = Radio(Loc.T("Split.Ranges"), "split");
        panel.Children.Add(_ranges);
        _rangeBox = new TextBox { Height = 32, Margin = new Thickness(28, 4, 0, 8), FlowDirection = FlowDirection.LeftToRight, ToolTip = Loc.T("Merge.RangeTip") };
        // Focusing the range box selects the custom-ranges option, so typing in it takes effect.
        _rangeBox.GotFocus += RangeFocused;
        panel.Children.Add(_rangeBox);
        _single = Radio(Loc.T("Split.Single"), "split");
        panel.Children.Add(_single);
        Body = panel;
        PrimaryButton.Content = Loc.T("Split.Do");
    }

    /// <summary>
    /// Turns the chosen mode into lists of zero-based page indices, one list per output file. Every
    /// 3 pages over 7 pages gives [0,1,2], [3,4,5] and [6].
    /// </summary>
    protected override async Task<bool> OnPrimary()
    {
        var pageCount = _session.PageCount;
        var parts = new List<List<int>>();
        if (_single.IsChecked == true)
            parts.AddRange(Enumerable.Range(0, pageCount).Select(i => new List<int> { i }));
        else if (_every.IsChecked == true)
        {
            // Value is nullable and falls back to 1; the cast truncates any fraction.
            var n = (int)(_n.Value ?? 1);
            for (var start = 0; start < pageCount; start += n)
                parts.Add(Enumerable.Range(start, Math.Min(n, pageCount - start)).ToList());
        }
        else
        {
            // Comma, Arabic comma and semicolon all separate pieces, and each piece becomes its
            // own file: two pieces give two files. A single bad piece aborts the whole split.
            foreach (var piece in _rangeBox.Text.Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parsed = PageSelector.ParseRange(piece, pageCount);
                if (parsed is null)
                {
                    FooterNote.Text = Loc.F("Apply.BadRange", pageCount);
                    return false;
                }
                parts.Add(parsed.ToList());
            }
        }
        // A blank range box or a zero-page session yields no parts, and this returns false without
        // a message.
        if (parts.Count == 0) return false;

        var folderDialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("Split.ChooseFolder") };
        if (_session.FilePath is not null) folderDialog.InitialDirectory = Path.GetDirectoryName(_session.FilePath);
        // Cancelling the folder picker returns false before anything is written.
        if (folderDialog.ShowDialog(this) != true) return false;
        var folder = folderDialog.FolderName;
        var baseName = Path.GetFileNameWithoutExtension(_session.Title);

        try
        {
            FooterNote.Text = Loc.T("Status.Saving");
            // Renders the session's current output on a worker thread, then reopens those bytes
            // with the session password. The split therefore reflects the session as BuildOutput
            // produces it, not the file on disk.
            var bytes = await Task.Run(() => _session.BuildOutput().Bytes);
            await Task.Run(() =>
            {
                using var source = PdfDocument.Open(bytes, _session.Password);
                for (var i = 0; i < parts.Count; i++)
                {
                    using var piece = source.Extract(parts[i]);
                    // Each file name is the title without its extension plus the formatted page
                    // list in parentheses.
                    var name = baseName + " (" + PageSelector.Format(parts[i]) + ").pdf";
                    PrileLia.Core.Tools.SavePipeline.WriteFile(Path.Combine(folder, name), piece.SaveToBytes());
                }
            });
            // Opens the folder at the first written file.
            Dialogs.ShowInFolder(Path.Combine(folder, baseName + " (" + PageSelector.Format(parts[0]) + ").pdf"));
            return true;
        }
        catch (Exception ex)
        {
            FooterNote.Text = ex.Message;
            return false;
        }
    }

    private void RangeFocused(object s, RoutedEventArgs e) => _ranges.IsChecked = true;
}

/// <summary>Compression level.</summary>
public sealed class CompressWindow : NorneriaDialog
{
    private readonly RadioButton _light, _balanced, _strong;
    private readonly CheckBox _gray;
    /// <summary>
    /// Set only by OnPrimary; the caller reads it after the dialog is accepted.
    /// </summary>
    public PrileLia.Core.Tools.CompressOptions Options { get; private set; }

    public CompressWindow(DocumentSession session) : base(Loc.T("Compress.Title"), 560, 470)
    {
        var panel = new StackPanel();
        // The current size is shown only for a session saved to an existing file; otherwise size
        // stays 0 and the hint is skipped.
        var size = session.FilePath is not null && File.Exists(session.FilePath) ? new FileInfo(session.FilePath).Length : 0L;
        if (size > 0)
            panel.Children.Add(Hint(Loc.F("Compress.Current", Loc.Size(size))));
        panel.Children.Add(Label(Loc.T("Compress.Level"), true, 14));
        _light = Radio(Loc.T("Compress.Light"), "lvl");
        _balanced = Radio(Loc.T("Compress.Balanced"), "lvl", true);
        _strong = Radio(Loc.T("Compress.Strong"), "lvl");
        panel.Children.Add(_light);
        panel.Children.Add(Hint(Loc.T("Compress.LightHint")));
        panel.Children.Add(_balanced);
        panel.Children.Add(Hint(Loc.T("Compress.BalancedHint")));
        panel.Children.Add(_strong);
        panel.Children.Add(Hint(Loc.T("Compress.StrongHint")));
        _gray = new CheckBox { Content = Loc.T("Compress.Gray"), Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(_gray);
        panel.Children.Add(Hint(Loc.T("Compress.Note")));
        Body = panel;
        PrimaryButton.Content = Loc.T("Compress.Do");
    }

    protected override Task<bool> OnPrimary()
    {
        // Balanced is the fallback whenever neither Light nor Strong is checked.
        Options = new PrileLia.Core.Tools.CompressOptions
        {
            Level = _light.IsChecked == true ? PrileLia.Core.Tools.CompressionLevel.Light
                : _strong.IsChecked == true ? PrileLia.Core.Tools.CompressionLevel.Strong
                : PrileLia.Core.Tools.CompressionLevel.Balanced,
            Grayscale = _gray.IsChecked == true
        };
        return Task.FromResult(true);
    }
}

/// <summary>Password protection.</summary>
public sealed class ProtectWindow : NorneriaDialog
{
    private readonly PasswordBox _open, _confirm, _owner;
    private readonly CheckBox _print, _copy, _edit, _forms;
    /// <summary>
    /// Starts as a new instance, so it is never null even when the dialog is cancelled.
    /// </summary>
    public PrileLia.Core.Tools.ProtectOptions Options { get; private set; } = new();

    public ProtectWindow() : base(Loc.T("Protect.Title"), 520, 620)
    {
        var panel = new StackPanel();
        // These local helpers append to the panel as they are called, so call order sets the
        // on-screen order.
        PasswordBox Password(string key)
        {
            panel.Children.Add(Label(Loc.T(key), true, 14));
            var box = new PasswordBox { Height = 32, Margin = new Thickness(0, 4, 0, 10), FlowDirection = FlowDirection.LeftToRight };
            panel.Children.Add(box);
            return box;
        }
        CheckBox Allow(string key)
        {
            var box = new CheckBox { Content = Loc.T(key), IsChecked = true, Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(box);
            return box;
        }
        _open = Password("Protect.OpenPassword");
        _confirm = Password("Protect.Confirm");
        _owner = Password("Protect.OwnerPassword");
        panel.Children.Add(Label(Loc.T("Protect.Allow"), true, 14));
        _print = Allow("Protect.Print");
        _copy = Allow("Protect.Copy");
        _edit = Allow("Protect.Edit");
        _forms = Allow("Protect.Forms");
        Body = panel;
        PrimaryButton.Content = Loc.T("Protect.Do");
    }

    protected override Task<bool> OnPrimary()
    {
        // Only the open password is checked against its confirmation; the owner password has no
        // confirmation box.
        if (_open.Password != _confirm.Password)
        {
            FooterNote.Text = Loc.T("Protect.Mismatch");
            return Task.FromResult(false);
        }
        // True as soon as any allow box is unchecked. With no open password and nothing
        // restricted, protecting would change nothing, so the dialog refuses.
        var restrictsSomething = _print.IsChecked != true || _copy.IsChecked != true || _edit.IsChecked != true || _forms.IsChecked != true;
        if (_open.Password.Length == 0 && !restrictsSomething)
        {
            FooterNote.Text = Loc.T("Protect.Nothing");
            return Task.FromResult(false);
        }
        // Accessibility is always granted, and each checked box adds its flags. Unchecking only
        // Print leaves Accessibility, Copy, Modify, Annotations, Assemble and FillForms.
        var permissions = PrileLia.Core.Objects.PdfPermissions.Accessibility;
        if (_print.IsChecked == true) permissions |= PrileLia.Core.Objects.PdfPermissions.Print | PrileLia.Core.Objects.PdfPermissions.PrintHighQuality;
        if (_copy.IsChecked == true) permissions |= PrileLia.Core.Objects.PdfPermissions.Copy;
        if (_edit.IsChecked == true) permissions |= PrileLia.Core.Objects.PdfPermissions.Modify | PrileLia.Core.Objects.PdfPermissions.Annotations | PrileLia.Core.Objects.PdfPermissions.Assemble;
        if (_forms.IsChecked == true) permissions |= PrileLia.Core.Objects.PdfPermissions.FillForms;
        // An empty owner password is passed on as the empty string.
        Options = new PrileLia.Core.Tools.ProtectOptions
        {
            OpenPassword = _open.Password,
            OwnerPassword = _owner.Password,
            Permissions = permissions
        };
        return Task.FromResult(true);
    }
}
