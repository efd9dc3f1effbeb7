/*
 * Loads a picture from disk, previews it with its background removed on a worker thread, and saves
 * the chosen result into the stamp library. FromImage gets a path, asking the user when none is
 * given. It loads the pixels, shows the dialog, and returns the new asset only when the dialog
 * closes with true. Each change to the cleanup checkbox, strength slider or ink list restarts a
 * debounce timer, and its tick runs Update. Update always cleans from the untouched original and
 * shows its output only if no newer run has started. OnPrimary stores whatever _result holds at
 * that moment.
 */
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
    /// <summary>
    /// Pixels as loaded, and the input to every cleanup, so successive settings never build on one
    /// another.
    /// </summary>
    private readonly BgraImage _original;
    /// <summary>
    /// The image Save stores: it starts as the original and is replaced by each Update run that is
    /// still current when it finishes.
    /// </summary>
    private BgraImage _result;
    private readonly Image _preview;
    private readonly CheckBox _clean;
    private readonly Slider _strength;
    private readonly ComboBox _ink;
    private readonly ComboBox _kind;
    private readonly TextBox _name;
    private readonly Wpf.Ui.Controls.NumberBox _width;
    /// <summary>
    /// Restarted on every control change, so dragging the slider triggers one cleanup 250 ms after
    /// the last move instead of one per step.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    /// <summary>Counts Update runs, so a cleanup that finishes after a newer one is dropped.</summary>
    private int _version;

    /// <summary>
    /// Asset added to the library by Save; it stays null when the dialog is cancelled.
    /// </summary>
    public StampAsset? Result { get; private set; }

    private AddStampWindow(BgraImage original, string name) : base(Loc.T("Right.AddStamp"), 600, 680)
    {
        // Until the first Update finishes, saving stores the unprocessed image, even though
        // cleanup starts checked.
        _original = _result = original;
        var panel = new StackPanel();
        _preview = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        panel.Children.Add(new Border { Background = (System.Windows.Media.Brush)FindResource("Checker"), CornerRadius = new CornerRadius(6), Height = 220, Padding = new Thickness(8), Child = _preview });

        _clean = new CheckBox { Content = Loc.T("AddStamp.Clean"), IsChecked = true, Margin = new Thickness(0, 12, 0, 4) };
        _clean.Checked += OnCleanChecked;
        _clean.Unchecked += OnCleanUnchecked;
        panel.Children.Add(_clean);
        panel.Children.Add(Label(Loc.T("AddStamp.Strength")));
        _strength = new Slider { Minimum = 0, Maximum = 1, Value = 0.5, Margin = new Thickness(0, 4, 0, 8) };
        _strength.ValueChanged += OnStrengthChanged;
        panel.Children.Add(_strength);
        panel.Children.Add(Label(Loc.T("Props.Color")));
        _ink = new ComboBox { Height = 34, Margin = new Thickness(0, 4, 0, 8) };
        foreach (var ink in Enum.GetValues<InkColor>())
            _ink.Items.Add(new ComboBoxItem { Content = Loc.T("Color." + ink), Tag = ink, IsSelected = ink == InkColor.Original });
        _ink.SelectionChanged += OnInkChanged;
        panel.Children.Add(_ink);

        panel.Children.Add(Label(Loc.T("Common.Name")));
        _name = new TextBox { Text = name, Height = 32, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(_name);
        panel.Children.Add(Label(Loc.T("Stamp.WidthMm")));
        // The default of 40 matches the initially selected Stamp kind; OnKindChanged resets it
        // when the kind changes.
        _width = new Wpf.Ui.Controls.NumberBox { Value = 40, Minimum = 5, Maximum = 400, MaxDecimalPlaces = 1, Height = 34, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(_width);
        panel.Children.Add(Label(Loc.T("AddStamp.Kind")));
        _kind = new ComboBox { Height = 34, Margin = new Thickness(0, 4, 0, 8) };
        foreach (var kind in Enum.GetValues<StampKind>())
            _kind.Items.Add(new ComboBoxItem { Content = Loc.T("Kind." + kind), Tag = kind, IsSelected = kind == StampKind.Stamp });
        _kind.SelectionChanged += OnKindChanged;
        panel.Children.Add(_kind);

        Body = panel;
        PrimaryButton.Content = Loc.T("Common.Save");
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += OnDebounceTick;
        // No change event fires for the initial control values, so the first preview is computed
        // here.
        Loaded += OnLoaded;
    }

    public static StampAsset? FromImage(string? path = null)
    {
        // A null result means the user cancelled the picker.
        path ??= Dialogs.OpenImage();
        if (path is null) return null;

        BgraImage original;
        try { original = BgraImage.Load(path); }
        catch (Exception e)
        {
            // A load failure is reported to the user and yields null, and no dialog is shown.
            Dialogs.Error(Loc.T("Error.Title"), Loc.T("Stamp.BadImage") + "\n" + e.Message);
            return null;
        }

        var win = new AddStampWindow(original, Path.GetFileNameWithoutExtension(path));
        return win.ShowDialog() == true ? win.Result : null;
    }

    private void Schedule()
    {
        // Stopping before starting restarts the full interval, instead of letting a pending tick
        // fire early.
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task Update()
    {
        // All control state is read here on the UI thread, before the await, so the worker lambda
        // touches only these captured locals.
        var src = _original;
        var options = new CleanupOptions
        {
            Strength = _strength.Value,
            Ink = (_ink.SelectedItem as ComboBoxItem)?.Tag is InkColor ic ? ic : InkColor.Original,
        };
        var clean = _clean.IsChecked == true;
        // Strength and ink only affect cleanup, so they are disabled while it is off.
        _strength.IsEnabled = _ink.IsEnabled = clean;
        // For example, run 3 starts and the user changes a setting, so run 4 starts. If run 3
        // finishes last, it sees _version is 4 and is discarded.
        int version = ++_version;

        // Background removal walks several hundred thousand pixels; run it on a
        // worker so the dialog stays fluid while the user drags the slider.
        var result = await Task.Run(() => clean ? BackgroundRemover.Clean(src, options) : src);
        // The code after the await runs back on the UI thread, so comparing the counter and
        // touching the preview needs no locking.
        if (version != _version) return;
        _result = result;
        _preview.Source = _result.ToSource(96);
    }

    protected override Task<bool> OnPrimary()
    {
        var kind = (_kind.SelectedItem as ComboBoxItem)?.Tag is StampKind k ? k : StampKind.Stamp;
        // A blank name falls back to the localized kind label.
        var name = string.IsNullOrWhiteSpace(_name.Text) ? Loc.T("Kind." + kind) : _name.Text.Trim();

        // An empty width box falls back to 40 mm.
        Result = AppServices.Library.Add(_result, name, kind, _width.Value ?? 40);
        return Task.FromResult(true);
    }

    private void OnDebounceTick(object sender, EventArgs e)
    {
        _debounce.Stop();
        // The returned task is not awaited, so the tick returns at once while cleanup continues.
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
        Update();
    }
}
