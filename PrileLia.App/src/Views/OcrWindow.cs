/*
 * Modal dialog that lets the user pick which pages get OCR (only pages missing text, all pages, or
 * the current page), then runs it away from the UI thread on a separate copy of the session's
 * document. The copy is rebuilt from the saved bytes and password and passed to OcrService, which
 * returns that same document with a result. If at least one page was read, the copy replaces the
 * session's document; otherwise it is disposed. Progress updates the bar and text, and the Cancel
 * button cancels the running token.
 */
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core;
using PrileLia.Core.Ocr;
using PrileLia.Core.Pdfium;

namespace PrileLia.App.Views;

public sealed class OcrWindow : NorneriaDialog
{
    private readonly DocumentSession _session;
    /// <summary>
    /// The three buttons share the group name "ocr", so only one choice is active, and "only
    /// missing" starts checked.
    /// </summary>
    private readonly RadioButton _missing, _all, _current;
    private readonly ProgressBar _bar = new() { Height = 8, Maximum = 1, Margin = new(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _progress = new() { Opacity = 0.8, Margin = new(0, 6, 0, 0) };
    private readonly int _currentPage;
    private readonly Action _done;
    private CancellationTokenSource? _cts;

    /// <summary>現在の文書に対してOCRを実行し、完了後に<paramref name="done"/>を呼ぶ。</summary>
    public static void Run(DocumentSession session, Action done, int currentPage = 0)
        => new OcrWindow(session, done, currentPage).ShowDialog();

    private OcrWindow(DocumentSession session, Action done, int currentPage) : base(Loc.T("Ocr.Title"), 500, 420)
    {
        _session = session;
        _done = done;
        _currentPage = currentPage;
        var panel = new StackPanel();
        _missing = Radio(Loc.T("Ocr.OnlyMissing"), "ocr", true);
        _all = Radio(Loc.T("Rule.All"), "ocr");
        _current = Radio(Loc.T("Common.CurrentPage"), "ocr");
        panel.Children.Add(_missing);
        panel.Children.Add(_all);
        panel.Children.Add(_current);
        panel.Children.Add(_bar);
        panel.Children.Add(_progress);
        Body = panel;
        PrimaryButton.Content = Loc.T("Ocr.Do");
        // Cancel also stops a run in progress.
        CancelButton.Click += Cancel;
    }

    protected override async Task<bool> OnPrimary()
    {
        // Disabled for the whole run so a second run cannot start; the finally block turns it back
        // on, whatever the outcome.
        PrimaryButton.IsEnabled = false;
        _bar.Visibility = Visibility.Visible;
        _cts = new CancellationTokenSource();
        // Pages stays null for the "only missing" choice, so OcrService gets no explicit page
        // list; "all" lists 0 to PageCount-1.
        var options = new OcrOptions
        {
            Pages = _all.IsChecked == true ? Enumerable.Range(0, _session.PageCount).ToList()
                  : _current.IsChecked == true ? new List<int> { _currentPage } : null
        };
        // Progress<T> is created here on the UI thread, so ShowProgress callbacks from the worker
        // are posted back to that thread.
        var progress = new Progress<(int Done, int Total)>(ShowProgress);
        // 重い処理はUIスレッド外で走らせる。ページビューや編集面に触れず、
        // パスワードと原本のバイト列を受け取って新しい文書を1つ返す。
        try
        {
            var token = _cts.Token;
            // The bytes and password are read on the UI thread before Task.Run, so the worker
            // never touches the session.
            var bytes = _session.Doc.SaveToBytes();
            var password = _session.Password;
            var (doc, result) = await Task.Run(() =>
            {
                var original = PdfDocument.Open(bytes, password);
                // If OCR throws, including on cancellation, the copy is disposed before the
                // exception leaves, so only a successful run hands a document back.
                try { return (original, OcrService.MakeSearchable(original, options, progress, token)); }
                catch { original.Dispose(); throw; }
            });
            if (result.PagesRead > 0)
                _session.ReplaceDocument(Loc.T("Ocr.Title"), doc);
            else
                doc.Dispose();
            // Runs before the summary dialog is awaited, so the caller refreshes without waiting
            // for the user to close it.
            _done();
            await Dialogs.Info(Loc.T("Ocr.Title"), result.PagesRead == 0 ? Loc.T("Ocr.NothingToDo") : Loc.F("Ocr.Done", result.PagesRead, result.Words));
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            Log.Error("OCR failed", ex);
            await Dialogs.Error(Loc.T("Ocr.Title"), ex.Message);
            return false;
        }
        finally { PrimaryButton.IsEnabled = true; }
    }

    /// <summary>
    /// Does nothing to any token before the first run, when _cts is still null.
    /// </summary>
    private void Cancel(object? sender, RoutedEventArgs e) => _cts?.Cancel();

    private void ShowProgress((int Done, int Total) p)
    {
        // The bar's Maximum is 1, so this is a fraction: 3 of 12 pages gives 0.25, and a zero
        // total shows a full bar.
        _bar.Value = p.Total == 0 ? 1 : p.Done / (double)p.Total;
        _progress.Text = Loc.F("Ocr.Progress", p.Done, p.Total);
    }
}
