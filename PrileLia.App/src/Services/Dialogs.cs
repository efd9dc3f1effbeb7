using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using PrileLia.App.Views;
using PrileLia.Core.Export;

namespace PrileLia.App.Services;

/// <summary>Message boxes through <see cref="MessageDialog"/>, the standard file dialogs, and the shell.</summary>
public static class Dialogs
{
    /// <summary>What the program opens, as <see cref="MainWindow.IsSupported"/> accepts it.</summary>
    public const string OpenFilter = "PDF / DWF / DWG / DXF|*.pdf;*.dwf;*.dwfx;*.dwg;*.dxf";

    /// <summary>The window a new dialog belongs to: the active one, else the newest shown one.</summary>
    public static Window? Owner
    {
        get
        {
            var windows = Application.Current?.Windows.OfType<Window>().ToList() ?? [];
            return windows.FirstOrDefault(w => w.IsActive) ?? windows.LastOrDefault(w => w.IsVisible)
                ?? Application.Current?.MainWindow;
        }
    }

    public static Task Error(string title, string message)
    {
        MessageDialog.Show(title, message, MessageKind.Error, [Loc.T("Common.Ok")]);
        return Task.CompletedTask;
    }

    public static Task Info(string title, string message)
    {
        MessageDialog.Show(title, message, MessageKind.Info, [Loc.T("Common.Ok")]);
        return Task.CompletedTask;
    }

    /// <summary>True when the user picks <paramref name="confirmText"/>.</summary>
    public static Task<bool> Confirm(string title, string message, string confirmText, bool destructive = false)
    {
        // Cancel goes last: in danger mode MessageDialog focuses the last button, so Enter cancels.
        var picked = MessageDialog.Show(title, message, destructive ? MessageKind.Warning : MessageKind.Question,
            [confirmText, Loc.T("Common.Cancel")], 0, destructive);
        return Task.FromResult(picked == 0);
    }

    /// <summary>True = save, false = discard, null = cancel (also on Escape or the close button).</summary>
    public static async Task<bool?> AskSaveChanges(string docTitle)
    {
        // Yields first, so a caller inside an event (the window's Closing) gets back to WPF
        // before the question is shown and the answer is acted on.
        await Task.Yield();
        var picked = MessageDialog.Show(Loc.T("Save.AskTitle"), Loc.F("Save.AskBody", Loc.Ltr(docTitle)),
            MessageKind.Question, [Loc.T("Common.Save"), Loc.T("Save.DontSave"), Loc.T("Common.Cancel")]);
        return picked switch { 0 => true, 1 => false, _ => null };
    }

    /// <summary>The picked files; empty when cancelled.</summary>
    public static string[] OpenFiles(bool multiselect, string? filter = null)
    {
        var dialog = new OpenFileDialog { Multiselect = multiselect, Filter = filter ?? OpenFilter };
        return dialog.ShowDialog(Owner) == true ? dialog.FileNames : [];
    }

    public static string? OpenImage() =>
        OpenFiles(false, "PNG / JPEG / BMP / GIF / TIFF|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff")
            .FirstOrDefault();

    /// <summary>The chosen path, or null when cancelled.</summary>
    public static string? SaveFile(string suggestedName, string filter, string? initialFolder)
    {
        var dialog = new SaveFileDialog { FileName = suggestedName, Filter = filter };
        if (initialFolder is not null) dialog.InitialDirectory = initialFolder;
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    /// <summary>The save filter for an export format; null is PDF.</summary>
    public static string FilterFor(ExportFormat? format) => format switch
    {
        null => "PDF|*.pdf",
        ExportFormat.Png => "PNG|*.png",
        ExportFormat.Jpeg => "JPEG|*.jpg;*.jpeg",
        ExportFormat.Tiff => "TIFF|*.tif;*.tiff",
        ExportFormat.Word => "Word|*.docx",
        ExportFormat.Excel => "Excel|*.xlsx",
        _ => "DWF|*.dwf",
    };

    /// <summary>The file extension, with its dot, that <see cref="Exporter.FormatOf"/> reads back as <paramref name="format"/>.</summary>
    public static string ExtensionOf(ExportFormat? format) => format switch
    {
        null => ".pdf",
        ExportFormat.Png => ".png",
        ExportFormat.Jpeg => ".jpg",
        ExportFormat.Tiff => ".tif",
        ExportFormat.Word => ".docx",
        ExportFormat.Excel => ".xlsx",
        _ => ".dwf",
    };

    /// <summary>Opens a web address, folder or file with its default program.</summary>
    public static void OpenUrl(string urlOrPath) =>
        Shell(new ProcessStartInfo(urlOrPath) { UseShellExecute = true });

    /// <summary>Opens the file's folder in Explorer with the file selected.</summary>
    public static void ShowInFolder(string path) =>
        Shell(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });

    private static void Shell(ProcessStartInfo start)
    {
        try { Process.Start(start); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Error(Loc.T("Error.Title"), ex.Message);
        }
    }
}
