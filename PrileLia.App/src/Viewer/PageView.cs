/*
 * Draws one page as a canvas of stacked layers: a shadowed white paper, a base raster stretched to
 * the page size, an optional tile raster placed over part of it, and an overlay canvas on top.
 * SetSize fixes the layer sizes, SetImage and SetTile swap in rasters, and ClearTile hides the
 * tile again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using PrileLia.Core.Pdfium;

namespace PrileLia.App.Viewer;

/// <summary>One page's visuals — a logical‑size paper with a base raster and an
/// optional high‑res tile.</summary>
internal sealed class PageView : Canvas
{
    public int Page { get; }
    public int Generation;
    public int RenderedWidth { get; private set; }
    public BitmapSource? Bitmap => _image.Source as BitmapSource;
    public Canvas Overlay { get; }

    private readonly Image _image, _tile;
    private readonly Border _paper;

    public PageView(int page)
    {
        Page = page;
        _paper = new Border
        {
            Background = Brushes.White,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.22, Color = Colors.Black },
        };
        _image = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        _tile = new Image { Stretch = Stretch.Fill, Visibility = Visibility.Collapsed };
        Overlay = new Canvas
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,                       // never paint over neighbouring pages
        };

        // Child order sets paint order, so the tile draws over the base raster and the overlay
        // draws over both.
        Children.Add(_paper);
        Children.Add(_image);
        Children.Add(_tile);
        Children.Add(Overlay);
    }

    /// <summary>Logical size at the current scale; the fit raster covers it as‑is.</summary>
    public void SetSize(double w, double h, double scale)
    {
        Width = w;
        Height = h;
        _paper.Width = w;  _paper.Height = h;
        _image.Width = w;  _image.Height = h;
        // The overlay is laid out in unscaled page units and then scaled back up, so its children
        // use page coordinates. For example, w 600 at scale 1.5 gives a 400-unit overlay drawn 600
        // wide.
        Overlay.Width = w / scale;  Overlay.Height = h / scale;
        Overlay.RenderTransform = new ScaleTransform(scale, scale);
    }

    public void SetImage(ImageSource src, int width) { _image.Source = src; RenderedWidth = width; }

    public void SetTile(ImageSource src, DisplayRect clip, double scale)
    {
        _tile.Source = src;
        // The clip is in unscaled units, so each edge is multiplied by the same scale as the page.
        Canvas.SetLeft(_tile, clip.X * scale);
        Canvas.SetTop(_tile, clip.Y * scale);
        _tile.Width = clip.W * scale;
        _tile.Height = clip.H * scale;
        _tile.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Besides hiding the tile, this drops its reference to the tile image.
    /// </summary>
    public void ClearTile() { _tile.Visibility = Visibility.Collapsed; _tile.Source = null; }
}
