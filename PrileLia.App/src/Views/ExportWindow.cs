/*
 * Builds the Save As dialog and, when Save is pressed, turns the checked choices into Format and
 * Options, which the caller reads once the dialog closes with true. Each format radio maps to a
 * nullable format, and checking PDF turns off the page and resolution panel. OnPrimary finds the
 * checked format and picks the pages: the current page, all pages as null, or a parsed range. When
 * a range for a format other than PDF cannot be parsed, it shows a note in the footer and keeps
 * the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;
using PrileLia.Core.Export;
using PrileLia.Core.Stamps;

namespace PrileLia.App.Views;

/// <summary>Save As: the output format and, for the formats other than PDF, the pages and their resolution.</summary>
public sealed class ExportWindow : NorneriaDialog
{
    private readonly int _pageCount, _currentPage;
    /// <summary>
    /// Maps each format radio to its format, with null for PDF, so OnPrimary can look up the
    /// checked radio. The PDF radio starts checked, so the lookup finds a match.
    /// </summary>
    private readonly Dictionary<RadioButton, ExportFormat?> _formats = [];
    private readonly RadioButton _current, _range;
    private readonly TextBox _rangeBox;
    private readonly Wpf.Ui.Controls.NumberBox _dpi;
    private readonly CheckBox _wordExact;

    /// <summary>The chosen format; null means PDF.</summary>
    public ExportFormat? Format { get; private set; }
    public ExportOptions? Options { get; private set; }

    public ExportWindow(int pageCount, int currentPage) : base(Loc.T("Toolbar.SaveAs"), 520, 640)
    {
        _pageCount = pageCount;
        _currentPage = currentPage;
        var panel = new StackPanel();
        // A PDF is written whole, so the page and resolution choices apply to the other formats only.
        var options = new StackPanel { IsEnabled = false };
        panel.Children.Add(Label(Loc.T("Export.Format"), true, 14));
        foreach (var format in new ExportFormat?[] { null, ExportFormat.Png, ExportFormat.Jpeg, ExportFormat.Tiff, ExportFormat.Word, ExportFormat.Excel, ExportFormat.Dwf })
        {
            var radio = Radio(format is { } f ? FormatName(f) : "PDF", "format", format is null);
            // Each handler captures its own loop value, so only checking a format other than PDF
            // turns the options panel on.
            radio.Checked += (_, _) => options.IsEnabled = format is not null;
            _formats[radio] = format;
            panel.Children.Add(radio);
        }

        options.Children.Add(Label(Loc.T("Common.Pages"), true, 14));
        options.Children.Add(Radio(Loc.T("Rule.All"), "pages", true));
        _current = Radio(Loc.T("Common.CurrentPage"), "pages");
        options.Children.Add(_current);
        _range = Radio(Loc.T("Rule.Range"), "pages");
        options.Children.Add(_range);
        _rangeBox = new TextBox { Height = 32, Margin = new Thickness(28, 4, 0, 8), FlowDirection = FlowDirection.LeftToRight, ToolTip = Loc.T("Merge.RangeTip") };
        // Clicking into the range box selects the Range choice, so typing a range needs no extra
        // click.
        _rangeBox.GotFocus += (_, _) => _range.IsChecked = true;
        options.Children.Add(_rangeBox);
        options.Children.Add(Label(Loc.T("Export.Dpi"), true, 14));
        // Starts at the default Dpi of ExportOptions and is limited to 72 to 600.
        _dpi = new Wpf.Ui.Controls.NumberBox { Value = new ExportOptions().Dpi, Minimum = 72, Maximum = 600, SmallChange = 50, MaxDecimalPlaces = 0, Width = 140, Height = 34, HorizontalAlignment = HorizontalAlignment.Left };
        options.Children.Add(_dpi);
        _wordExact = new CheckBox { Content = Loc.T("Export.WordExact"), IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        options.Children.Add(_wordExact);
        panel.Children.Add(options);
        Body = panel;
        PrimaryButton.Content = Loc.T("Common.Save");
    }

    /// <summary>The format as messages name it.</summary>
    public static string FormatName(ExportFormat format) => format switch
    {
        ExportFormat.Png => "PNG",
        ExportFormat.Jpeg => "JPEG",
        ExportFormat.Tiff => "TIFF",
        ExportFormat.Word => "Word",
        ExportFormat.Excel => "Excel",
        _ => "DWF",
    };

    protected override Task<bool> OnPrimary()
    {
        Format = _formats.First(f => f.Key.IsChecked == true).Value;
        // Null pages means every page.
        IReadOnlyList<int>? pages = _current.IsChecked == true ? [_currentPage] : null;
        // The range is parsed only for a format other than PDF with Range checked. A null result
        // means the text was not a valid range for _pageCount pages, and returning false leaves
        // the dialog open for a correction.
        if (Format is not null && _range.IsChecked == true && (pages = PageSelector.ParseRange(_rangeBox.Text, _pageCount)) is null)
        {
            FooterNote.Text = Loc.F("Apply.BadRange", _pageCount);
            return Task.FromResult(false);
        }
        // An emptied NumberBox has a null Value, so the default Dpi is used instead.
        Options = new ExportOptions { Pages = pages, Dpi = (int)(_dpi.Value ?? new ExportOptions().Dpi), WordExactLook = _wordExact.IsChecked == true };
        return Task.FromResult(true);
    }
}
