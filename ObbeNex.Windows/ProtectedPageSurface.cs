using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObbeNex.Core;

namespace ObbeNex.Windows;

/// <summary>
/// Draws one decoded page scaled to the element's Width and Height. The PNG bytes are decoded in
/// full when loaded, so the caller may wipe its buffer right after LoadPage returns.
/// </summary>
public sealed class ProtectedPageSurface : FrameworkElement, IDisposable
{
    private BitmapSource? _page;

    public void LoadPage(RenderedPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        using var stream = new MemoryStream(page.Png, writable: false);
        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapFrame frame = decoder.Frames[0];
        frame.Freeze();

        _page = frame;
        InvalidateVisual();
    }

    public void Clear()
    {
        _page = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_page is not null)
            drawingContext.DrawImage(_page, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    public void Dispose() => Clear();
}
