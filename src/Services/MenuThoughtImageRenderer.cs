using System.Security.Cryptography;
using SkiaSharp;

namespace Dekutron.Services;

/// <summary>
/// Draws the PNG icons of native menu items (thoughts, types/tags, link types) with SkiaSharp and
/// writes them to the given path. The indent level widens the image on the left (a native menu
/// cannot indent otherwise); an active (checked) item gets a frame. Each render returns the path
/// and a signature (hash of the PNG), or null when nothing could be drawn.
/// </summary>
public static class MenuThoughtImageRenderer
{
    private const int IconSize = 16;
    private const int IndentWidth = 8;

    /// <summary>A type or tag icon from the thought's own image, over the background colour.</summary>
    public static (string Path, string Signature)? Render(string path, byte[] bytes,
        (byte R, byte G, byte B, byte A) foreground, (byte R, byte G, byte B, byte A) background, bool active, int indentLevel)
    {
        using var source = SKBitmap.Decode(bytes);
        if (source == null)
        {
            return null;
        }
        return Draw(path, IconSize, indentLevel, (canvas, box) =>
        {
            Fill(canvas, box, background, radius: 3);
            DrawImage(canvas, source, box);
            if (active)
            {
                Frame(canvas, box, foreground);
            }
        });
    }

    /// <summary>
    /// A thought icon: its image when it has one, else its initial on its colours; types
    /// (kindCode 1) get a square box, tags (2) a pill, other thoughts a rounded box.
    /// </summary>
    public static (string Path, string Signature)? Render(string path, string name,
        (byte R, byte G, byte B, byte A) background, (byte R, byte G, byte B, byte A) foreground,
        int kindCode, bool active, byte[]? sourceBytes, int indentLevel, int size)
    {
        using var source = sourceBytes is { Length: > 0 } ? SKBitmap.Decode(sourceBytes) : null;
        return Draw(path, size, indentLevel, (canvas, box) =>
        {
            var radius = kindCode switch { 1 => 0f, 2 => box.Height / 2, _ => 4f };
            Fill(canvas, box, background, radius);
            if (source != null)
            {
                DrawImage(canvas, source, box);
            }
            else if (!string.IsNullOrWhiteSpace(name))
            {
                using var font = new SKFont(SKTypeface.Default, box.Height * 0.6f);
                using var paint = new SKPaint { Color = ToColor(foreground), IsAntialias = true };
                var initial = name.Trim()[..1].ToUpperInvariant();
                canvas.DrawText(initial, box.MidX, box.MidY + font.Size * 0.35f, SKTextAlign.Center, font, paint);
            }
            if (active)
            {
                Frame(canvas, box, foreground);
            }
        });
    }

    /// <summary>A link type: a line in the link's colour with an arrow head, over the background.</summary>
    public static (string Path, string Signature)? RenderLinkType(string path, string name,
        (byte R, byte G, byte B, byte A) linkColor, (byte R, byte G, byte B, byte A) background,
        (byte R, byte G, byte B, byte A) text, bool active, int indentLevel)
    {
        return Draw(path, IconSize, indentLevel, (canvas, box) =>
        {
            Fill(canvas, box, background, radius: 3);
            using var paint = new SKPaint
            {
                Color = ToColor(linkColor), IsAntialias = true, StrokeWidth = 2, Style = SKPaintStyle.Stroke
            };
            var y = box.MidY;
            canvas.DrawLine(box.Left + 2, y, box.Right - 3, y, paint);
            canvas.DrawLine(box.Right - 7, y - 4, box.Right - 3, y, paint);
            canvas.DrawLine(box.Right - 7, y + 4, box.Right - 3, y, paint);
            if (active)
            {
                Frame(canvas, box, text);
            }
        });
    }

    private static (string Path, string Signature)? Draw(string path, int size, int indentLevel, Action<SKCanvas, SKRect> draw)
    {
        var indent = Math.Max(0, indentLevel) * IndentWidth;
        using var surface = SKSurface.Create(new SKImageInfo(indent + size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface == null)
        {
            return null;
        }
        surface.Canvas.Clear(SKColors.Transparent);
        draw(surface.Canvas, new SKRect(indent, 0, indent + size, size));
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var bytes = png.ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, bytes);
        return (path, Convert.ToHexString(SHA256.HashData(bytes), 0, 8));
    }

    private static void Fill(SKCanvas canvas, SKRect box, (byte R, byte G, byte B, byte A) color, float radius)
    {
        using var paint = new SKPaint { Color = ToColor(color), IsAntialias = true };
        canvas.DrawRoundRect(box, radius, radius, paint);
    }

    private static void Frame(SKCanvas canvas, SKRect box, (byte R, byte G, byte B, byte A) color)
    {
        using var paint = new SKPaint { Color = ToColor(color), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
        var inner = box;
        inner.Inflate(-0.75f, -0.75f);
        canvas.DrawRoundRect(inner, 3, 3, paint);
    }

    /// <summary>Scales the image to fit the box (2 px margin), keeping its aspect ratio.</summary>
    private static void DrawImage(SKCanvas canvas, SKBitmap source, SKRect box)
    {
        var inner = box;
        inner.Inflate(-2, -2);
        var scale = Math.Min(inner.Width / source.Width, inner.Height / source.Height);
        var w = source.Width * scale;
        var h = source.Height * scale;
        var dest = SKRect.Create(inner.MidX - w / 2, inner.MidY - h / 2, w, h);
        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }

    private static SKColor ToColor((byte R, byte G, byte B, byte A) c) => new(c.R, c.G, c.B, c.A);
}
