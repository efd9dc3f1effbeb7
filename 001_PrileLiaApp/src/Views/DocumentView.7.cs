using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using Pdfium = PrileLia.Core.Pdfium;
using PrileLia.Core.Export;
using PrileLia.Core.Platform;
using Wpf.Ui.Controls;

namespace PrileLia.App.Views;

public sealed partial class DocumentView : UserControl
{
    /// <summary>
    /// Caches are invalidated before UpdatePage so the current page is never redrawn from a stale
    /// render.
    /// </summary>
    private void OnSessionChanged(DocumentChange c) => Dispatcher.Invoke(() =>
    {
        _viewer.InvalidateCaches(c.Pages);
        UpdatePage();
        // Thumbnails are rebuilt only when the layout or a specific page set changed.
        if (c.Layout || c.Pages != null)
            RefreshThumbnails(c.Pages);
        RefreshProperties();
    });

    private void OnSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DocumentSession.CanUndo) or nameof(DocumentSession.CanRedo))
        {
            _undoButton.IsEnabled = _session.CanUndo;
            _redoButton.IsEnabled = _session.CanRedo;
        }
    }

    private void OnViewerPageChanged(object s, RoutedEventArgs e)
    {
        UpdatePage();
        _viewer.Focus();
    }

    // ---------- Diálogos de página / menú contextual ----------

    /// <summary>Acciones sobre una página (o la selección de miniaturas), agrupadas por submenús.</summary>
    private IEnumerable<object> PageActionItems(List<int> pages)
    {
        var one = pages.Count == 1;
        // Min and Max throw on an empty list, so callers must pass at least one page.
        var first = pages.Min();
        var last = pages.Max();
        // Multi-page selections use the key with an "N" suffix, formatted with the page count.
        string Plural(string key) => one ? Loc.T(key) : Loc.F(key + "N", pages.Count);

        yield return Menus.Item(Plural("PageMenu.RotateRight"), () => Pages.Rotate(pages, 1), SymbolRegular.RotateRight24);
        yield return Menus.Item(Plural("PageMenu.RotateLeft"), () => Pages.Rotate(pages, -1), SymbolRegular.RotateLeft24);
        yield return new Separator();
        // Targets are insertion indices in the numbering before the move: Move down uses last + 2
        // to land after the following page (pages 3–4 go in at 6, after page 5), and Move last
        // uses PageCount.
        yield return Menus.Sub(Loc.T("PageMenu.Move"), SymbolRegular.ArrowMove20,
            Menus.Item(Loc.T("PageMenu.MoveUp"), () => Pages.MovePagesTo(pages, first - 1), SymbolRegular.ArrowUp24, enabled: first > 0),
            Menus.Item(Loc.T("PageMenu.MoveDown"), () => Pages.MovePagesTo(pages, last + 2), SymbolRegular.ArrowDown24, enabled: last < _session.PageCount - 1),
            Menus.Item(Loc.T("PageMenu.MoveFirst"), () => Pages.MovePagesTo(pages, 0), SymbolRegular.ArrowTop24, enabled: first > 0),
            Menus.Item(Loc.T("PageMenu.MoveLast"), () => Pages.MovePagesTo(pages, _session.PageCount), SymbolRegular.ArrowBottom24, enabled: last < _session.PageCount - 1));
        yield return Menus.Sub(Loc.T("PageMenu.Insert"), SymbolRegular.DocumentAdd20,
            Menus.Item(Loc.T("PageMenu.BlankBefore"), () => Pages.InsertBlankAt(first), SymbolRegular.DocumentPageBreak24),
            Menus.Item(Loc.T("PageMenu.BlankAfter"), () => Pages.InsertBlankAt(last + 1), SymbolRegular.DocumentPageBreak24),
            new Separator(),
            Menus.Item(Loc.T("PageMenu.FromFileBefore"), () => Pages.InsertFromFileAt(first), SymbolRegular.DocumentArrowLeft20),
            Menus.Item(Loc.T("PageMenu.FromFileAfter"), () => Pages.InsertFromFileAt(last + 1), SymbolRegular.DocumentArrowRight20));
        yield return Menus.Item(Plural("PageMenu.Duplicate"), () => Pages.Duplicate(pages), SymbolRegular.DocumentCopy24);
        yield return Menus.Item(Plural("PageMenu.Extract"), () => Pages.Extract(pages), SymbolRegular.DocumentArrowRight20);
        yield return Menus.Item(Loc.T("PageMenu.Print"), () => PrintWindow.Run(_session, first), SymbolRegular.Print24);
        yield return new Separator();
        // Disabled when every page is selected, so a delete can never empty the document.
        yield return Menus.Item(Plural("PageMenu.Delete"), () => Pages.Delete(pages), SymbolRegular.Delete24, "Del", enabled: pages.Count < _session.PageCount, destructive: true);
    }

}
