namespace Tew.Agent;

/// <summary>
/// Renders a <see cref="Qr"/> as a bitmap.
///
/// On Windows, so it can use System.Drawing. The other clients render the same matrix their own way, and
/// the matrix is what a camera has to read, so the two never have to share code.
/// </summary>
public static class QrBitmap
{
    /// <summary>
    /// A bitmap with a quiet zone, at roughly <paramref name="pixels"/> on its longest side.
    /// </summary>
    public static Bitmap Render(Qr qr, int pixels)
    {
        // A quiet zone of four modules on each side: a 25-module code gives 33.
        var modules = qr.Size + 8;
        // A whole-number scale keeps every module the same width: 320 / 33 = 9, giving a 297-pixel
        // bitmap. It is never below 1, so a very large code can exceed the requested size.
        var scale = Math.Max(1, pixels / modules);
        var bmp = new Bitmap(modules * scale, modules * scale);

        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.Clear(Color.White);

        using var ink = new SolidBrush(Color.Black);

        for (var y = 0; y < qr.Size; y++)
            for (var x = 0; x < qr.Size; x++)
                if (qr.IsDark(x, y))
                    g.FillRectangle(ink, (x + 4) * scale, (y + 4) * scale, scale, scale);

        return bmp;
    }
}
