/*
 * Asks for a password in a dialog that shows the file name, focuses the box once loaded and, on a
 * retry, shows a footer note in the danger colour.
 */
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;

namespace PrileLia.App.Views;

/// <summary>Asks for the password of an encrypted PDF; a retry says the last one was wrong.</summary>
public sealed class PasswordPrompt : NorneriaDialog
{
    private readonly PasswordBox _box = new() { Height = 32, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight };

    public string Password { get; private set; } = "";

    public PasswordPrompt(string fileName, bool retry) : base(Loc.T("Password.Title"), 440, 250)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label(Loc.F("Password.Body", Loc.Ltr(fileName))));
        panel.Children.Add(_box);
        Body = panel;
        if (retry)
        {
            FooterNote.Text = Loc.T("Password.Wrong");
            FooterNote.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaDangerBrush");
        }
        // Focus is set on Loaded so the user can type at once.
        Loaded += (_, _) => _box.Focus();
    }

    protected override Task<bool> OnPrimary()
    {
        // Copied only on Save, so Password stays empty when the dialog is cancelled.
        Password = _box.Password;
        return Task.FromResult(true);
    }
}
