using System.IO;
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;

namespace PrileLia.App.Views;

/// <summary>
/// Image import with live background removal: a picture of a stamp becomes a
/// placeable asset with its white backing converted to alpha and its ink
/// optionally recoloured.
/// </summary>
public sealed class AddStampWindow : NorneriaDialog
{
    private readonly BgraImage _original;
    private BgraImage _result;
    private readonly Image _preview;
    private readonly CheckBox _clean;
    private readonly Slider _strength;
    private readonly ComboBox _ink;
    private readonly ComboBox _kind;
    private readonly TextBox _name;
    private readonly Wpf.Ui.Controls.NumberBox _width;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;

    public StampAsset? Result { get; private set; }

    /// <summary>
    /// A null path opens the image picker. Cancelling it, or an image that fails to load, returns
    /// null; a load failure first shows the error with the exception message.
    /// </summary>
    public static StampAsset? FromImage(string? path = null)
    {
        path ??= Dialogs.OpenImage();
        if (path is null) return null;

        BgraImage original;
        try { original = BgraImage.Load(path); }
        catch (Exception e)
        {
            Dialogs.Error(Loc.T("Error.Title"), Loc.T("Stamp.BadImage") + "\n" + e.Message);
            return null;
        }

        var win = new AddStampWindow(original, Path.GetFileNameWithoutExtension(path));
        return win.ShowDialog() == true ? win.Result : null;
    }

    /// <summary>
    /// Restarting the timer on every change means a burst of slider or option changes runs Update
    /// only once, after the input settles.
    /// </summary>
    private void Schedule()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task Update()
    {
        // The source and option values are read here on the UI thread, because the worker below
        // must not touch WPF controls.
        var src = _original;
        var options = new CleanupOptions
        {
            Strength = _strength.Value,
            Ink = (_ink.SelectedItem as ComboBoxItem)?.Tag is InkColor ic ? ic : InkColor.Keep,
        };
        var clean = _clean.IsChecked == true;
        // Strength and ink only affect the cleaned result, so they are disabled while cleaning is
        // off.
        _strength.IsEnabled = _ink.IsEnabled = clean;

        // Background removal walks several hundred thousand pixels; run it on a
        // worker so the dialog stays fluid while the user drags the slider.
        _result = await Task.Run(() => clean ? BackgroundRemover.Clean(src, options) : src);
        // The await resumes on the dispatcher, so the preview can be assigned here.
        _preview.Source = _result.ToSource(96);
    }

    protected override Task<bool> OnPrimary()
    {
        var kind = (_kind.SelectedItem as ComboBoxItem)?.Tag is StampKind k ? k : StampKind.Stamp;
        // A blank name falls back to the localized label of the kind, for example the "Kind.Stamp"
        // text.
        var name = string.IsNullOrWhiteSpace(_name.Text) ? Loc.T("Kind." + kind) : _name.Text.Trim();

        // An empty width box gives 40, the same default OnKindChanged suggests for a stamp.
        Result = AppServices.Library.Add(_result, name, kind, _width.Value ?? 40);
        return Task.FromResult(true);
    }

    private void OnDebounceTick(object sender, EventArgs e)
    {
        // Stopping makes each debounce burst fire once.
        _debounce.Stop();
        Update();
    }

    private void OnCleanChecked(object sender, RoutedEventArgs e) { Schedule(); }
    private void OnCleanUnchecked(object sender, RoutedEventArgs e) { Schedule(); }
    private void OnStrengthChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { Schedule(); }
    private void OnInkChanged(object sender, SelectionChangedEventArgs e) { Schedule(); }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        // Suggest a sensible default size when the stamp kind changes.
        if ((_kind.SelectedItem as ComboBoxItem)?.Tag is StampKind k)
            _width.Value = k switch { StampKind.Signature => 45, StampKind.Stamp => 40, _ => 20 };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs once on load so the preview appears before any control changes.
        Update();
    }
}
