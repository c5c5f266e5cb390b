/*
 * Stamps identifying text onto a rendered page image and returns a new PNG. Apply decodes the
 * source PNG into a bitmap and draws three layers on it. First comes a rotated, tiled grid of
 * faint large text built from the user name, phone, page and token. Next come staggered rows of
 * smaller text with the user name, book id, device name and token. Last, the token and page number
 * go in the top-left and bottom-right corners. The bitmap is then re-encoded and wrapped in a
 * RenderedPage with the same dimensions.
 */
using ObbeNex.Core;
using SkiaSharp;

namespace ObbeNex.Viewer.Security;

public sealed class WatermarkPayload
{
    public string UserName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public long BookId { get; set; }
    public int PageNumber { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

public sealed class PageWatermarkRenderer
{
    /// <summary>
    /// Throws if the PNG cannot be decoded; drawing happens on the decoded copy, and the result is
    /// a new RenderedPage.
    /// </summary>
    public RenderedPage Apply(RenderedPage source, WatermarkPayload payload)
    {
        using SKBitmap bitmap = SKBitmap.Decode( source.Png ) ?? throw new InvalidOperationException( "تعذر قراءة صورة الصفحة." );

        using SKCanvas canvas = new( bitmap );

        string line1 =
            $"{payload.UserName} | {payload.PhoneNumber} | P{payload.PageNumber} | {payload.Token}";

        string line2 =
            $"{payload.UserName} | {payload.BookId} | {payload.DeviceName} | {payload.Token}";

        // Font size scales with width but never drops below 26. For example, a 2000-pixel-wide
        // page gives 36, while a 1000-pixel page stays at 26. The paint's alpha of 12 out of 255
        // keeps this layer faint.
        float mainFontSize = Math.Max( 26, bitmap.Width * 0.018f );

        using SKTypeface mainTypeface = SKTypeface.FromFamilyName( "Arial", SKFontStyle.Bold );

        using SKFont mainFont = new( mainTypeface, mainFontSize );

        using SKPaint mainPaint = new()
        {
            IsAntialias = true,
            Color = new SKColor( 60, 60, 60, 12 )
        };

        // Save and Restore bracket the translation and rotation, so the later layers are drawn in
        // unrotated page coordinates.
        canvas.Save();

        // Moving the origin to the page centre means the -28 degree rotation and the loop ranges
        // below are centred on the page.
        canvas.Translate( bitmap.Width / 2f, bitmap.Height / 2f );

        canvas.RotateDegrees( -28 );

        // Row spacing follows font size and column spacing follows width. At width 2000, for
        // example, rows are 36 × 4.8 = 172.8 apart and columns are 840 apart.
        float diagonalStepY =
            mainFontSize * 4.8f;

        float diagonalStepX =
            bitmap.Width * 0.42f;

        for (float y = -bitmap.Height;  y <= bitmap.Height;  y += diagonalStepY)
        {
            for (float x = -bitmap.Width;  x <= bitmap.Width;  x += diagonalStepX)
            {
                canvas.DrawText(
                    line1,
                    x,
                    y,
                    SKTextAlign.Left,
                    mainFont,
                    mainPaint);
            }
        }

        canvas.Restore();

        // Second layer font is at least 11, for example 16 on a 2000-pixel page, drawn at alpha 7
        // so it is fainter than the diagonal grid.
        float sideFontSize =
            Math.Max(11, bitmap.Width * 0.008f);

        using SKTypeface sideTypeface =
            SKTypeface.FromFamilyName(
                "Arial",
                SKFontStyle.Normal);

        using SKFont sideFont =
            new(
                sideTypeface,
                sideFontSize);

        using SKPaint sidePaint =
            new()
            {
                IsAntialias = true,

                Color =
                    new SKColor(
                        40,
                        40,
                        40,
                        7)
            };

        float verticalStep =
            sideFontSize * 5.5f;

        int rowIndex =
            0;

        for (
            float y = 40;
            y < bitmap.Height;
            y += verticalStep)
        {
            // Odd rows start 60 pixels further right than even rows, which staggers the columns.
            float leftX =
                rowIndex % 2 == 0
                    ? 30
                    : 90;

            float horizontalStep =
                bitmap.Width * 0.28f;

            // The limit applies to start positions only, so text that starts before it can still
            // run past the right edge.
            for (
                float x = leftX;
                x < bitmap.Width - 100;
                x += horizontalStep)
            {
                canvas.DrawText(
                    line2,
                    x,
                    y,
                    SKTextAlign.Left,
                    sideFont,
                    sidePaint);
            }

            rowIndex++;
        }

        // Corner text uses alpha 14, the most opaque of the three layers but still faint.
        float cornerFontSize =
            Math.Max(12, bitmap.Width * 0.009f);

        using SKTypeface cornerTypeface =
            SKTypeface.FromFamilyName(
                "Arial",
                SKFontStyle.Bold);

        using SKFont cornerFont =
            new(
                cornerTypeface,
                cornerFontSize);

        using SKPaint cornerPaint =
            new()
            {
                IsAntialias = true,

                Color =
                    new SKColor(
                        30,
                        30,
                        30,
                        14)
            };

        string tokenText =
            $"#{payload.Token}  P{payload.PageNumber}";

        canvas.DrawText(
            tokenText,
            18,
            28,
            SKTextAlign.Left,
            cornerFont,
            cornerPaint);

        // Right-aligns by hand by subtracting the measured text width, which leaves an 18-pixel
        // margin to mirror the top-left copy.
        canvas.DrawText(
            tokenText,
            bitmap.Width -
            cornerFont.MeasureText(
                tokenText,
                cornerPaint) - 18,

            bitmap.Height - 18,

            SKTextAlign.Left,

            cornerFont,

            cornerPaint);

        using SKImage image =
            SKImage.FromBitmap(bitmap);

        using SKData data =
            image.Encode(
                SKEncodedImageFormat.Png,
                100);

        // Encode can return null; that or an empty result is reported as a failure instead of
        // returning a blank page.
        if (data == null ||
            data.Size <= 0)
        {
            throw new InvalidOperationException(
                "تعذر إنشاء الصفحة بعد إضافة العلامة المائية.");
        }

        // Width and height come from the decoded bitmap, which drawing does not resize.
        return new RenderedPage(
            data.ToArray(),
            bitmap.Width,
            bitmap.Height);
    }
}
