// Stand-in for the Electron host (Electron.NET API): what the "pdf-export" and "print-notes" hooks make of the
// notes' HTML. Where Chromium would render the page, the stand-in takes the document's text and lays it out with
// PdfSharpCore: page size, orientation, margins (inches) and scale are honoured, lines wrap, pages follow as needed.

using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using static ElectronNET.API.JsonArgs;

namespace ElectronNET.API;

internal static class PdfExport
{
    private const string FontFamily = "DejaVu Sans";

    /// <summary>Page sizes in points (portrait).</summary>
    private static readonly Dictionary<string, (double Width, double Height)> PageSizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A3"] = (842, 1191),
        ["A4"] = (595, 842),
        ["A5"] = (420, 595),
        ["Letter"] = (612, 792),
        ["Legal"] = (612, 1008),
        ["Tabloid"] = (792, 1224)
    };

    internal static int CountImages(string html) => Regex.Matches(html, @"<img\b", RegexOptions.IgnoreCase).Count;

    /// <summary>The document's text: no head, styles, scripts or bookmark markers; blocks and breaks become lines.</summary>
    internal static string Text(string html)
    {
        var text = Regex.Replace(html, @"<!--.*?-->|<(head|style|script)\b.*?</\1\s*>|<span\b[^>]*class=""pdf-bkmk""[^>]*>.*?</span>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<br\b[^>]*>|</(p|div|h[1-6]|li|tr|ul|ol|table|blockquote|pre|section|article)\s*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<li\b[^>]*>", "• ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", ""));
        var lines = text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim());
        return Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>Writes the PDF to a temp file and returns its path.</summary>
    internal static string Write(string html, JsonElement options)
    {
        var size = PageSizes.GetValueOrDefault(Str(options, "pageSize") ?? "A4", PageSizes["A4"]);
        var (pageWidth, pageHeight) = Bool(options, "landscape") ? (size.Height, size.Width) : size;
        var top = Number(options, "marginTop") * 72;
        var right = Number(options, "marginRight") * 72;
        var bottom = Number(options, "marginBottom") * 72;
        var left = Number(options, "marginLeft") * 72;
        var scale = Number(options, "scale") is > 0 and var s ? s : 1;
        var font = new XFont(FontFamily, 11 * scale, XFontStyle.Regular);
        var lineHeight = font.GetHeight();
        var lineWidth = Math.Max(pageWidth - left - right, 20);

        using var document = new PdfDocument();
        XGraphics? gfx = null;
        var y = 0.0;
        foreach (var line in Text(html).Split('\n'))
        {
            foreach (var piece in Wrap(line, font, lineWidth))
            {
                if (gfx == null || y + lineHeight > pageHeight - bottom)
                {
                    gfx?.Dispose();
                    var page = document.AddPage();
                    page.Width = XUnit.FromPoint(pageWidth);
                    page.Height = XUnit.FromPoint(pageHeight);
                    gfx = XGraphics.FromPdfPage(page);
                    y = top;
                }
                gfx.DrawString(piece, font, XBrushes.Black, new XRect(left, y, lineWidth, lineHeight), XStringFormats.TopLeft);
                y += lineHeight;
            }
        }
        gfx?.Dispose();

        var path = Path.Combine(Path.GetTempPath(), $"electron-stand-in-{Guid.NewGuid():N}.pdf");
        document.Save(path);
        return path;
    }

    /// <summary>Breaks a line into pieces that fit the width: at spaces, or inside a word longer than the width.</summary>
    private static IEnumerable<string> Wrap(string line, XFont font, double width)
    {
        using var measure = XGraphics.CreateMeasureContext(new XSize(width, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var pieces = new List<string>();
        var current = "";
        foreach (var word in line.Split(' '))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (measure.MeasureString(candidate, font).Width <= width)
            {
                current = candidate;
                continue;
            }
            if (current.Length > 0)
            {
                pieces.Add(current);
            }
            current = word;
            while (current.Length > 1 && measure.MeasureString(current, font).Width > width)
            {
                var fit = current.Length - 1;
                while (fit > 1 && measure.MeasureString(current[..fit], font).Width > width)
                {
                    fit--;
                }
                pieces.Add(current[..fit]);
                current = current[fit..];
            }
        }
        pieces.Add(current);
        return pieces;
    }
}
