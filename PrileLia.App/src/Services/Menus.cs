using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace PrileLia.App.Services;

/// <summary>Context menus built the same way everywhere: flow, icons, shortcuts, danger colour.</summary>
public static class Menus
{
    public static ContextMenu Create() => new() { FlowDirection = Loc.Flow };

    /// <summary>Appends menu items and separators.</summary>
    public static void Add(ContextMenu menu, params object[] items)
    {
        foreach (var item in items) menu.Items.Add(item);
    }

    /// <param name="icon">A <see cref="SymbolRegular"/> or a ready UI element.</param>
    /// <param name="shortcut">Shown beside the header; the key itself is handled elsewhere.</param>
    /// <param name="primary">Marks the item the click would do anyway, shown in bold.</param>
    /// <param name="destructive">Shows the item in the danger colour.</param>
    public static MenuItem Item(string header, Action click, object? icon = null, string? shortcut = null,
        bool enabled = true, bool primary = false, bool destructive = false)
    {
        var item = new MenuItem
        {
            Header = header,
            Icon = Icon(icon),
            InputGestureText = shortcut ?? "",
            IsEnabled = enabled,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
        };
        if (destructive) item.SetResourceReference(Control.ForegroundProperty, "NorneriaDangerBrush");
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>A submenu holding <paramref name="items"/>.</summary>
    public static MenuItem Sub(string header, SymbolRegular icon, params object[] items)
    {
        var sub = new MenuItem { Header = header, Icon = Icon(icon) };
        foreach (var item in items) sub.Items.Add(item);
        return sub;
    }

    public static void OpenAtMouse(ContextMenu menu, FrameworkElement target) =>
        Open(menu, target, PlacementMode.MousePoint);

    public static void OpenBelow(ContextMenu menu, FrameworkElement target) =>
        Open(menu, target, PlacementMode.Bottom);

    private static void Open(ContextMenu menu, FrameworkElement target, PlacementMode placement)
    {
        menu.PlacementTarget = target;
        menu.Placement = placement;
        menu.IsOpen = true;
    }

    private static object? Icon(object? icon) =>
        icon is SymbolRegular symbol ? new SymbolIcon { Symbol = symbol, FontSize = 16 } : icon;
}
