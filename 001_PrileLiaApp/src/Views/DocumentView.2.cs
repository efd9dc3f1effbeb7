using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.App.Viewer;
using PrileLia.Core;
using PrileLia.Core.Export;
using PrileLia.Core.Imaging;
using PrileLia.Core.Ocr;
using PrileLia.Core.Stamps;
using PrileLia.Core.Tools;
using Wpf.Ui.Controls;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace PrileLia.App.Views;

public sealed partial class DocumentView : UserControl
{
    /// <summary>
    /// Commits any open inline edit first so the text being typed is part of what gets written.
    /// </summary>
    public async Task<bool> Save(bool saveAs)
    {
        _viewer.CommitEditor();
        var path = _session.FilePath;

        // Save As asks where and in what format; a first save only asks where.
        if (saveAs || path is null)
        {
            ExportFormat? format = null;
            ExportOptions? options = null;
            if (saveAs)
            {
                // Only Save As offers a format choice, so on a first save format and options stay
                // null and the file is written as PDF.
                var ev = new ExportWindow(_session.PageCount, _viewer.CurrentPage);
                if (ev.ShowDialog() != true) return false;
                format = ev.Format;
                options = ev.Options;
            }

            // Suggests the file's own folder, then the folder of the source drawing the document
            // came from, and null when neither is known.
            var folder = path != null ? Path.GetDirectoryName(path)
                : _session.SourceDrawing != null ? Path.GetDirectoryName(_session.SourceDrawing) : null;
            // ".pdf" is appended before the extension is stripped, so only that suffix is removed.
            // For example, the title "Q1.final" becomes "Q1.final.pdf", then "Q1.final", and then
            // gets the format's extension, which keeps ".final" from being cut off.
            var suggestion = Path.GetFileNameWithoutExtension(
                _session.Title.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? _session.Title
                                                                                    : _session.Title + ".pdf")
                             + Dialogs.ExtensionOf(format);
            path = Dialogs.SaveFile(suggestion, Dialogs.FilterFor(format), folder);
            if (path is null) return false;

            // A non-PDF format writes its own files and leaves this document open.
            if (format is { } f && options != null) return await Export(path, f, options);
        }
        // Only this path marks the session as saved and records it as recent. The copies made by
        // the tools below pass markSaved: false.
        return await WriteTo(path, null, markSaved: true);
    }

    /// <summary>Writes the document out in the chosen export format.</summary>
    private async Task<bool> Export(string path, ExportFormat format, ExportOptions options)
    {
        // `with` makes a copy of the record, so the caller's options object is not changed.
        options = options with { SourceName = _session.Title };
        try
        {
            SetStatus(Loc.F("Export.Working", ExportWindow.FormatName(format)));
            _main.ShowToast(Loc.F("Export.Working", ExportWindow.FormatName(format)), 60);
            // Building and converting the output run off the UI thread, so the window stays
            // responsive during long exports.
            var result = await Task.Run(() => _session.BuildOutput(null));
            var written = await Task.Run(() =>
                Exporter.Export(result.Bytes, path, format, options));
            SetStatus("");
            // Assumes the exporter wrote at least one file. When it wrote several, the message
            // names the folder of the first file instead of a single file.
            var first = written[0];
            var message = written.Count == 1
                ? Loc.F("Export.Done", Path.GetFileName(first))
                : Loc.F("Export.DoneMany", written.Count, Path.GetFileName(Path.GetDirectoryName(first)) ?? "");
            _main.ShowToast(message, 10, (Loc.T("Export.Open"), () => Dialogs.OpenUrl(first)),
                (Loc.T("Export.ShowInFolder"), () => Dialogs.ShowInFolder(first)));
            return true;
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33)
        { await Dialogs.Error(Loc.T("Save.ErrorTitle"), Loc.T("Save.InUse")); }
        catch (UnauthorizedAccessException)
        { await Dialogs.Error(Loc.T("Save.ErrorTitle"), Loc.T("Save.NoAccess")); }
        catch (Exception ex)
        {
            Log.Error("Export failed", ex);
            await Dialogs.Error(Loc.T("Export.Failed"), ex.Message);
        }
        // Reached only on failure. It clears the "working" toast and status that were set at the
        // start.
        _main.HideToast();
        SetStatus("");
        return false;
    }

    private async Task<bool> WriteTo(string path, SaveRequest? request, bool markSaved = true)
    {
        try
        {
            SetStatus(Loc.T("Status.Saving"));
            var result = await Task.Run(() => _session.BuildOutput(request));
            await Task.Run(() => SavePipeline.WriteFile(path, result.Bytes));
            // Warnings are logged only after the write succeeds. A failed write never gets this
            // far.
            foreach (var w in result.Warnings) Log.Warn(w);
            // When markSaved is false, a copy is written while the session keeps its own path and
            // unsaved state.
            if (markSaved)
            {
                _session.MarkSaved(path);
                AppServices.Settings.AddRecent(path);
                AppServices.Settings.Save();
            }
            SetStatus(Loc.F("Status.Saved", Loc.Ltr(Path.GetFileName(path)), Loc.Size(result.Bytes.Length)));
            _main.ShowToast(Loc.F("Status.Saved", Path.GetFileName(path), Loc.Size(result.Bytes.Length)));
            return true;
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33)
        { await Dialogs.Error(Loc.T("Save.ErrorTitle"), Loc.T("Save.InUse")); }
        catch (UnauthorizedAccessException)
        { await Dialogs.Error(Loc.T("Save.ErrorTitle"), Loc.T("Save.NoAccess")); }
        catch (Exception ex)
        {
            Log.Error("Save failed", ex);
            await Dialogs.Error(Loc.T("Save.ErrorTitle"), ex.Message);
        }
        SetStatus("");
        return false;
    }

    public void Print()
    {
        _viewer.CommitEditor();
        PrintWindow.Run(_session, _viewer.CurrentPage);
    }

    // ---------------------------------------------------------------- tools

    public void Compress()
    {
        var win = new CompressWindow(_session);
        if (win.ShowDialog() != true || win.Options == null) return;
        // Suggests "Title (suffix).pdf" beside the current file, so the compressed copy does not
        // overwrite the original by default.
        var path = Dialogs.SaveFile(Path.GetFileNameWithoutExtension(_session.Title) + " (" + Loc.T("Compress.Suffix") + ").pdf",
                                    "PDF|*.pdf",
                                    _session.FilePath != null ? Path.GetDirectoryName(_session.FilePath) : null);
        if (path == null) return;
        // markSaved is false, so the open document stays bound to its original file and not to the
        // compressed copy.
        WriteTo(path, new SaveRequest { Compress = win.Options }, markSaved: false);
    }

    public void Protect()
    {
        var win = new ProtectWindow();
        if (win.ShowDialog() != true || win.Options == null) return;
        var path = Dialogs.SaveFile(Path.GetFileNameWithoutExtension(_session.Title) + " (" + Loc.T("Protect.Suffix") + ").pdf",
                                    "PDF|*.pdf",
                                    _session.FilePath != null ? Path.GetDirectoryName(_session.FilePath) : null);
        if (path == null) return;
        // The protected copy is written separately. The open document stays bound to its original
        // file.
        WriteTo(path, new SaveRequest { Protect = win.Options }, markSaved: false);
    }

    private async Task RemoveProtection()
    {
        // Unprotecting only makes sense for an encrypted document. Otherwise the user is told and
        // nothing is written.
        if (!_session.Doc.IsEncrypted)
        {
            await Dialogs.Info(Loc.T("Tools.RemoveProtection"), Loc.T("Protect.NotProtected"));
            return;
        }
        var path = Dialogs.SaveFile(Path.GetFileNameWithoutExtension(_session.Title) + ".pdf",
                                    "PDF|*.pdf",
                                    _session.FilePath != null ? Path.GetDirectoryName(_session.FilePath) : null);
        if (path == null) return;
        await WriteTo(path, new SaveRequest { RemoveProtection = true }, markSaved: false);
    }

    private void Ocr()
    {
        // Recognition runs only when the data named "ara+eng" is available.
        if (!OcrService.IsAvailable("ara+eng"))
        {
            Dialogs.Error(Loc.T("Tools.Ocr"), Loc.T("Ocr.Missing"));
            return;
        }
        // Recognition changes page content, so cached renders are dropped and every page is
        // redrawn.
        OcrWindow.Run(_session, () => { _viewer.InvalidateCaches(); _viewer.RedrawAll(); });
    }

    private async Task FlattenAll()
    {
        // Asks for confirmation, marked as dangerous, before anything is changed.
        if (!await Dialogs.Confirm(Loc.T("Tools.Flatten"), Loc.T("Flatten.Body"), Loc.T("Flatten.Do"), dangerous: true))
            return;
        // All pages are flattened inside one Mutate call under a single label.
        _session.Mutate(Loc.T("Tools.Flatten"), d =>
        {
            for (int i = 0; i < d.PageCount; i++) d.FlattenPage(i);
        });
    }

    private void ShowProperties()
    {
        var d = _session.Doc;
        // Blank or whitespace-only metadata is shown as a dash.
        string Meta(string k) { var v = d.GetMeta(k); return string.IsNullOrWhiteSpace(v) ? "—" : v; }
        var lines = new[]
        {
            Loc.T("Props.File") + ": " + (_session.FilePath ?? _session.Title),
            $"{Loc.T("Props.Pages")}: {_session.PageCount}",
            Loc.T("Props.Size") + ": " + Loc.Ltr($"{_session.Pages[0].Width / 72f * 25.4:0} × {_session.Pages[0].Height / 72f * 25.4:0} mm"),
            Loc.T("Props.Title") + ": " + Meta("Title"),
            Loc.T("Props.Author") + ": " + Meta("Author"),
            Loc.T("Props.Creator") + ": " + Meta("Creator"),
            Loc.T("Props.Producer") + ": " + Meta("Producer"),
            Loc.T("Props.Protected") + ": " + (d.IsEncrypted ? Loc.T("Common.Yes") : Loc.T("Common.No")),
            Loc.T("Props.Forms") + ": " + (d.FormType == 0 ? Loc.T("Common.No") : Loc.T("Common.Yes"))
        };
        Dialogs.Info(Loc.T("Tools.Properties"), string.Join("\n", lines));
    }

    public void ShowPages(bool show)
    {
        // Keeps the toolbar toggle in step even when the switch comes from code.
        _pagesToggle.IsChecked = show;
        if (show)
        {
            // Commits any open edit before leaving the viewer so it is not lost.
            _viewer.CommitEditor();
            // The pages manager is created once and reused, then refreshed each time it is shown.
            _pagesView ??= new PagesView(_session, this);
            _pagesView.Refresh();
            _center.Content = _pagesView;
        }
        else _center.Content = _viewer;
    }

    /// <summary>Jumps to a page, switching back from the pages manager.</summary>
    public void GoTo(int page)
    {
        ShowPages(false);
        _viewer.GoToPage(page);
    }

    /// <summary>Called by MainWindow when the document closes.</summary>
    public void Close() => _viewer.Detach();

    // --------------------------------------------------------------- devtool

    private static System.Windows.Point ParsePoint(string s)
    {
        // Expects "x,y" with '.' as the decimal point in any locale. Anything else falls back to
        // (100, 100).
        var p = s.Split(',');
        return p.Length == 2 && double.TryParse(p[0], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var x)
            && double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var y)
            ? new System.Windows.Point(x, y)
            : new System.Windows.Point(100, 100);
    }

    internal void DevTool(string arg)
    {
        // "name=value": split what the named tool acts on, drag coordinates as "x,y".
        var parts = arg.Split('=', 2);
        var name = parts.Length == 2 ? parts[0] : arg;
        var value = parts.Length == 2 ? parts[1] : "";

        switch (name)
        {
            case "pages": ShowPages(true); break;
            case "view": ShowPages(false); break;
            case "edittext": _viewer.Tool = ViewerTool.EditText; break;
            // Input priority queues the action behind pending layout and rendering, so it acts on
            // the settled view.
            case "editpdf": base.Dispatcher.BeginInvoke(AddText, System.Windows.Threading.DispatcherPriority.Input); break;
            case "dragpreview":
                { var drop = ParsePoint(value);
                  base.Dispatcher.BeginInvoke(() => { _viewer.BeginTextDrag(0, drop); _viewer.UpdateTextDrag(drop); },
                      System.Windows.Threading.DispatcherPriority.Input); break; }
            // Menus are posted so they open after the current call has returned.
            case "edit-menu": base.Dispatcher.BeginInvoke(EditMenu); break;
            case "search": _searchBox.Text = value; FocusSearch(); RunSearch(); break;
            case "stamps": ShowStampPanel(value != "off"); break;
            case "fitpage": _viewer.FitPage(); break;
            case "top": _viewer.GoToPage(0); break;
            case "deselect": _viewer.ClearSelection(); break;
            case "fitwidth": _viewer.FitWidth(); break;
            case "status": SetStatus(value); break;
            case "left": ShowLeftPanel(value != "off"); break;
            case "tools-menu": base.Dispatcher.BeginInvoke(ToolsMenu); break;
            case "markup-menu": base.Dispatcher.BeginInvoke(MarkupMenu); break;
            case "page-menu": base.Dispatcher.BeginInvoke(PageMenu); break;
            case "object-menu": base.Dispatcher.BeginInvoke(ObjectMenu); break;
            case "thumb-menu": base.Dispatcher.BeginInvoke(ThumbMenu); break;
            case "select-all": _viewer.SelectAllText(0); break;
            case "tool":
                if (Enum.TryParse<ViewerTool>(value, ignoreCase: true, out var t)) _viewer.Tool = t; break;
            case "note":
                {
                    // The value is "x,y|text". With no '|', a default text is used, and an empty
                    // value places the note at (420, 120).
                    var np = value.Length > 0 ? ParsePoint(value.Split('|')[0]) : new System.Windows.Point(420, 120);
                    var nt = value.Contains('|') ? value.Split('|')[1] : "ملاحظة للتجربة: راجع المبلغ المتبقي.";
                    _session.Mutate("note", d => d.AddNote(0, new NoteAnnotation(1, np, nt, Colors.Orange)), new[] { 0 }, false);
                    // Redraws page 0 after the note is added so it appears.
                    base.Dispatcher.BeginInvoke(() => _viewer.Refresh(0), System.Windows.Threading.DispatcherPriority.Input);
                    break;
                }
            case "comments": if (_commentsTab != null) _commentsTab.IsChecked = true; break;
            case "outline": if (_outlineTab != null) _outlineTab.IsChecked = true; break;
            case "searchtab": if (_searchTab != null) _searchTab.IsChecked = true; break;
            case "ghost":
                {
                    var asset = AppServices.Library.Assets.FirstOrDefault();
                    if (asset is null) break;
                    ArmStamp(asset.Id);
                    _viewer.DevGhost(0, ParsePoint(value));
                    break;
                }
            case "addtext": _viewer.DevAddText(0, new System.Windows.Point(330, 760), value.Length > 0 ? value : "نص مضاف للتجربة 2026"); break;
            // int.Parse throws when the value is not a whole number.
            case "underline": _viewer.DevMarkup(0, int.Parse(value), 2, ViewerTool.Underline); break;
            case "highlight": _viewer.DevMarkup(0, int.Parse(value), 1, ViewerTool.Highlight); break;
            case "strike": _viewer.DevMarkup(0, int.Parse(value), 1, ViewerTool.StrikeOut); break;
            case "stamp":
                {
                    // The value is "path|x,y". An existing file is reused if the library already
                    // has an asset from the same full path; otherwise it is added.
                    var stampArgs = value.Split('|');
                    var library = AppServices.Library;
                    StampAsset? hit = null;
                    if (stampArgs[0].Length > 0 && File.Exists(stampArgs[0]))
                        hit = library.Assets.FirstOrDefault(a => a.SourcePath == Path.GetFullPath(stampArgs[0]))
                              ?? library.Add(BgraImage.Load(stampArgs[0]),
                                  System.IO.Path.GetFileNameWithoutExtension(stampArgs[0]), StampKind.Custom, 38);
                    // Falls back to the first asset in the library.
                    if (hit is null) hit = library.Assets.FirstOrDefault();
                    if (hit is null)
                    {
                        // The testing stand-in: a round blue seal, used when the library
                        // holds no stamp yet so the flow can still be exercised.
                        var img = new BgraImage(300, 300);
                        for (int yy = 0; yy < 300; yy++) for (int xx = 0; xx < 300; xx++)
                        {
                            // Draws rings between radii 95–102 and 120–140 around (150, 150), plus
                            // a bar 159 px wide and 15 px tall through the centre.
                            double d = Math.Sqrt((xx - 150) * (xx - 150) + (yy - 150) * (yy - 150));
                            bool ringArea = d is > 95 and < 102 or > 120 and < 140;
                            bool word = Math.Abs(yy - 150) < 8 && Math.Abs(xx - 150) < 80;
                            // Four bytes per pixel, row by row. For example, (xx=1, yy=2) starts
                            // at (2 × 300 + 1) × 4 = 2404.
                            if (ringArea || word) { int o = (yy * 300 + xx) * 4; img.Pixels[o] = 160; img.Pixels[o + 1] = 50; img.Pixels[o + 2] = 20; img.Pixels[o + 3] = 255; }
                        }
                        hit = library.Add(img, "ختم الشركة", StampKind.Custom, 35);
                    }
                    var page = _session.Pages[0];
                    // By default the stamp is placed 90 units in from the bottom-right corner of
                    // page 0.
                    _viewer.PlaceStamp(0, stampArgs.Length > 1 ? ParsePoint(stampArgs[1])
                        : new System.Windows.Point(page.Width - 90, page.Height - 90), hit.Id);
                    break;
                }
            case "apply":
                {
                    // The selection is read now and passed in, so a later change of selection does
                    // not change which stamp is applied.
                    var s = _viewer.SelectedStamp;
                    if (s is null) break;
                    base.Dispatcher.BeginInvoke(() => ApplyStamp(s));
                    break;
                }
            case "print": base.Dispatcher.BeginInvoke(Print); break;
            case "close-dialogs":
                foreach (Window w in System.Windows.Application.Current.Windows)
                    if (w is NorneriaDialog or MessageDialog)
                        w.Close();
                break;
            case "flatten": base.Dispatcher.BeginInvoke(async () => await FlattenAll()); break;
            case "asksave":
                base.Dispatcher.BeginInvoke(() => Dialogs.AskSaveChanges(_session.Title));
                break;
            case "export": base.Dispatcher.BeginInvoke(() => new ExportWindow(_session.PageCount, _viewer.CurrentPage).ShowDialog()); break;
            case "exportdone":
                // Only shows the completion toast, with actions that do nothing. No file is
                // written.
                _main.ShowToast(Loc.F("Export.Done", Path.GetFileNameWithoutExtension(_session.Title) + ".docx"), 60,
                    (Loc.T("Export.Open"), () => { }), (Loc.T("Export.ShowInFolder"), () => { }));
                break;
            case "error":
                base.Dispatcher.BeginInvoke(() => Dialogs.Error(Loc.T("Save.ErrorTitle"), Loc.T("Save.InUse")));
                break;
        }
    }

    // ------------------------------------------------------------- panels

    /// <summary>The left panel: the tab stack plus the panel's content.</summary>
    private FrameworkElement BuildLeftPanel()
    {
        // Header: a close button beside the tabs; the active panel's title goes below.
        var header = new DockPanel { Margin = new Thickness(8, 6, 4, 2) };
        // Added and docked right before the tabs, so the tabs take the remaining width.
        var close = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("ToolButton"), Height = 30, MinWidth = 30,
            Padding = new Thickness(4), Content = new SymbolIcon { Symbol = SymbolRegular.AppsListDetail24, FontSize = 14 },
            ToolTip = Loc.T("Panel.Close")
        };
        close.Click += (_, _) => ShowLeftPanel(false);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var tabs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var title = new System.Windows.Controls.TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(12, 2, 12, 6) };
        // A resource reference keeps the colour in step when the theme changes.
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "NorneriaTextPrimaryBrush");
        _thumbTab = Tab(SymbolRegular.GridDots24, "Left.Thumbnails", "Left.Title.Pages", _thumbs);
        _outlineTab = Tab(SymbolRegular.ContentView24, "Left.Outline", "Left.Title.Outline", _outlineHost);
        _searchTab = Tab(SymbolRegular.Search24, "Left.Search", "Left.Title.Search", BuildSearch());
        _commentsTab = Tab(SymbolRegular.Notepad24, "Left.Comments", "Left.Title.Comments", _comments);
        header.Children.Add(tabs);
        DockPanel.SetDock(header, Dock.Top);
        // A DockPanel gives the remaining space to its last child, so _leftContent must be added
        // after the header and title.
        var panel = new DockPanel();
        panel.Children.Add(header);
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        panel.Children.Add(_leftContent);

        // The thumbnails tab starts selected.
        _thumbTab.IsChecked = true;
        BuildThumbnails();
        HookThumbnailActions();
        BuildOutline();
        // Comment cards navigate to their note.
        _comments.SelectionChanged += (_, _) =>
        {
            // Only the note's page is shown, not its position on the page.
            if (_comments.SelectedItem is NoteAnnotation n) _viewer.GoToPage(n.PageIndex);
        };
        // A 1-unit right border divides the panel from the document area.
        var panelBorder = new System.Windows.Controls.Border { Child = panel, BorderThickness = new Thickness(0, 0, 1, 0) };
        panelBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "NorneriaSidebarBackgroundBrush");
        panelBorder.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "NorneriaCardBorderBrush");
        return panelBorder;
    }
}
