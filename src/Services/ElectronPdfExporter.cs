/*
 * Exports note HTML to a PDF file the user picks. It asks for a save path, can inject a hidden
 * marker span after each heading, wraps the HTML as a print document, and has the Electron host
 * render it through the "pdf-export" hook. The hook answers with a temporary file path, and that
 * file is read and then deleted. The bytes then pass in turn through a background fill, a bookmark
 * outline and page numbers; each stage keeps its input bytes when it fails. Bookmarks are placed
 * by scanning PdfPig letters for the marker tokens and then by a normalized text search, sharing
 * per-page letter offsets so each heading is sought after the ones before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using TheBrain.Sys.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Venus.Model;

namespace Dekutron.Services
{
    /// <summary>
    /// The class has no instance state besides the static logger. Every value an export needs lives
    /// in locals that are passed between the private methods, so separate calls share nothing but
    /// the logger.
    /// </summary>
    public class ElectronPdfExporter
    {
        private static readonly ILogger Logger = LogManager.GetLogger("Dekutron.Services.ElectronPdfExporter");

        /// <summary>
        /// Holds the reply of the "pdf-export" hook. A set Success flag with a non-empty
        /// PdfFilePath points to a temporary PDF file; otherwise Error may explain the failure. The
        /// image counts and wait time are only logged.
        /// </summary>
        class PdfExportResult
        {
            public bool Success { get; set; }
            public string PdfFilePath { get; set; }
            public string Error { get; set; }
            public int ImagesTotal { get; set; }
            public int ImagesFailed { get; set; }
            public long ImageWaitMs { get; set; }
        }

        /// <summary>
        /// Returns the saved path, or null when there is no window, the dialog is cancelled,
        /// rendering yields no bytes, or an exception escapes. Progress goes 0 and 5 while
        /// rendering, then 95 after the temp file is read, 96 and 100 while writing.
        /// </summary>
        public async Task<string?> ExportAsync(
            string htmlContent,
            string fileName,
            NoteExportOptions options,
            IProgress<NoteExportProgress>? progress = null)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Logger.Info(LogMessage.Create($"PDF export: starting, fileName='{fileName}', htmlLength={htmlContent?.Length ?? 0}"));

                // The save dialog is parented to this window, so without one the export stops
                // before any rendering work.
                var window = await ElectronWindowManager.GetFocusedWindowAsync(true);
                if (window == null)
                {
                    Logger.Error(LogMessage.Create("No window available for save dialog"));
                    return null;
                }

                var saveDialogOptions = new SaveDialogOptions
                {
                    Title = "Export PDF",
                    DefaultPath = $"{fileName}.pdf",
                    Filters = new[]
                    {
                        new FileFilter { Name = "PDF Files", Extensions = new[] { "pdf" } }
                    }
                };

                Logger.Info(LogMessage.Create($"PDF export: showing save dialog ({sw.ElapsedMilliseconds}ms)"));
                string? savePath = await Electron.Dialog.ShowSaveDialogAsync(window, saveDialogOptions);
                Logger.Info(LogMessage.Create($"PDF export: save dialog returned '{savePath}' ({sw.ElapsedMilliseconds}ms)"));
                // A null or empty path means the dialog was cancelled, so nothing is rendered or
                // written.
                if (string.IsNullOrEmpty(savePath))
                {
                    return null;
                }

                progress?.Report(new NoteExportProgress(NoteExportStage.Rendering, 0));

                // The headings are filtered once here, dropping null entries and those excluded
                // from bookmarks. Marker injection and outline building then work from the same
                // list in the same order.
                var headings = (options.Headings ?? new List<HeadingInfo>())
                    .Where(h => !ShouldSkipHeadingForBookmarks(h))
                    .ToList();

                string contentForPdf = htmlContent;
                if (options.GenerateBookmarks && headings.Count > 0)
                {
                    // Markers are injected only when bookmarks were asked for and headings remain;
                    // otherwise the HTML goes to the renderer unchanged.
                    contentForPdf = InjectPdfBookmarkMarkers(htmlContent, headings);
                }

                // Wrapping always runs, so the marker CSS is present whether or not markers were
                // injected.
                string wrappedHtmlForPdf = WrapHtmlForPrint(contentForPdf);

                Logger.Info(LogMessage.Create($"PDF export: calling Electron pdf-export ({sw.ElapsedMilliseconds}ms)"));
                progress?.Report(new NoteExportProgress(NoteExportStage.Rendering, 5));
                byte[]? pdfBytes = await GeneratePdfViaElectron(wrappedHtmlForPdf, options, progress);

                // No bytes covers a hook timeout, a reply without success, and a temp file that
                // could not be read.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    Logger.Error(LogMessage.Create($"PDF generation failed - no data returned ({sw.ElapsedMilliseconds}ms)"));
                    return null;
                }

                Logger.Info(LogMessage.Create($"PDF export: received {pdfBytes.Length} bytes from Electron ({sw.ElapsedMilliseconds}ms)"));
                progress?.Report(new NoteExportProgress(NoteExportStage.Writing, 96));

                // The stages run in sequence, each reopening the bytes the previous stage
                // produced. An exception here is logged and the bytes from before this stage are
                // kept, so the file is still written.
                if (!string.IsNullOrEmpty(options.BackgroundColor))
                {
                    try
                    {
                        pdfBytes = ApplyBackgroundColor(pdfBytes, options.BackgroundColor);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create($"Failed to apply background color to PDF: {ex.Message}"));
                    }
                }

                if (options.GenerateBookmarks && headings.Count > 0)
                {
                    try
                    {
                        pdfBytes = AddBookmarksToPdf(pdfBytes, headings);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create($"Failed to add bookmarks to PDF: {ex.Message}"));
                    }
                }

                if (options.PageNumberLocation != PageNumberLocation.None)
                {
                    try
                    {
                        pdfBytes = AddPageNumbersToPdf(pdfBytes, options);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create($"Failed to add page numbers: {ex.Message}"));
                    }
                }

                // GetDirectoryName gives null or empty for a bare root or file name, and then no
                // directory is created.
                var directory = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // WriteAllBytesAsync replaces any existing file at the chosen path.
                await File.WriteAllBytesAsync(savePath, pdfBytes);

                Logger.Info(LogMessage.Create($"PDF export: wrote {pdfBytes.Length} bytes to '{savePath}' ({sw.ElapsedMilliseconds}ms total)"));
                progress?.Report(new NoteExportProgress(NoteExportStage.Writing, 100));
                return savePath;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"PDF export failed after {sw.ElapsedMilliseconds}ms: {ex}"));
                return null;
            }
        }

        /// <summary>
        /// Sends the HTML and a JSON options string as two arguments to the "pdf-export" hook and
        /// waits at most 60 seconds. A null reply is treated as no answer. A successful reply
        /// yields the temp file's bytes; every other outcome gives null.
        /// </summary>
        private async Task<byte[]?> GeneratePdfViaElectron(string htmlContent, NoteExportOptions options, IProgress<NoteExportProgress>? progress = null)
        {
            var timeout = TimeSpan.FromSeconds(60);

            // The anonymous type is serialized with its property names as written, so the hook
            // receives keys such as pageSize and marginTop. Page size defaults to "A4". The
            // margins go through unchanged; AddPageNumbersToPdf multiplies the same values by 72,
            // treating them as inches.
            var pdfOptionsJson = JsonSerializer.Serialize(new
            {
                pageSize = options.PageSize ?? "A4",
                landscape = options.Landscape,
                marginTop = options.MarginTop,
                marginRight = options.MarginRight,
                marginBottom = options.MarginBottom,
                marginLeft = options.MarginLeft,
                scale = options.Scale,
                printBackground = options.PrintBackground
            });

            var result = await HostHookHelper.CallAsync<PdfExportResult>(
                "pdf-export",
                timeout,
                Logger,
                htmlContent, pdfOptionsJson);

            if (result == null)
            {
                Logger.Error(LogMessage.Create($"PDF generation: no response from Electron pdf-export within {timeout.TotalSeconds}s (hook hung or bridge failure)"));
                return null;
            }

            Logger.Info(LogMessage.Create($"PDF generation: Electron responded success={result.Success}, filePath={result.PdfFilePath ?? "none"}, images={result.ImagesTotal} ({result.ImagesFailed} failed to load), imageWaitMs={result.ImageWaitMs}"));

            // Both the flag and a non-empty path are required; success without a path falls
            // through to the error branch.
            if (result.Success && !string.IsNullOrEmpty(result.PdfFilePath))
            {
                try
                {
                    // The whole file is read into memory before the finally block deletes it.
                    byte[] data = await File.ReadAllBytesAsync(result.PdfFilePath);
                    progress?.Report(new NoteExportProgress(NoteExportStage.Writing, 95));
                    return data;
                }
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"PDF generation: failed to read temp file '{result.PdfFilePath}': {ex.Message}"));
                    return null;
                }
                finally
                {
                    // The temp file is deleted whether the read worked or failed. Errors from the
                    // delete are swallowed, so they cannot replace the returned bytes or null.
                    try { File.Delete(result.PdfFilePath); } catch { }
                }
            }

            // Reached when Success is false or the path is empty. Error is logged when present,
            // and null is returned either way.
            if (!string.IsNullOrEmpty(result.Error))
            {
                Logger.Error(LogMessage.Create($"PDF generation error: {result.Error}"));
            }

            return null;
        }

        /// <summary>
        /// Paints one full-page rectangle of the given colour beneath the existing content of every
        /// page. A colour that cannot be parsed, or any failure while opening or saving, returns
        /// the input bytes unchanged.
        /// </summary>
        private byte[] ApplyBackgroundColor(byte[] pdfBytes, string backgroundColor)
        {
            if (pdfBytes == null || pdfBytes.Length == 0 || string.IsNullOrEmpty(backgroundColor))
                return pdfBytes ?? [];

            var xColor = ParseHexColor(backgroundColor);
            if (xColor == null)
            {
                Logger.Warn(LogMessage.Create($"Could not parse background color: {backgroundColor}"));
                return pdfBytes;
            }

            try
            {
                using var inputStream = new MemoryStream(pdfBytes, writable: false);
                using var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);

                foreach (var page in document.Pages)
                {
                    // Prepend places the drawing before the page's existing content stream, so the
                    // rectangle is rendered behind the text; appending it would cover the page.
                    using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Prepend);
                    var brush = new XSolidBrush(xColor.Value);
                    // The rectangle starts at the origin and spans the page's width and height in
                    // points, so it covers the whole page.
                    gfx.DrawRectangle(brush, 0, 0, page.Width, page.Height);
                }

                using var outputStream = new MemoryStream();
                document.Save(outputStream);
                return outputStream.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to apply background color: {ex.Message}"));
                return pdfBytes;
            }
        }

        /// <summary>
        /// Accepts any number of leading '#' characters, then 6 digits RRGGBB (opaque), 8 digits
        /// RRGGBBAA with alpha last, or 3 shorthand digits RGB. Example: "#1a2b3c" gives r 26, g
        /// 43, b 60 and alpha 255. Any other length, or a non-hex pair, returns null.
        /// </summary>
        private static XColor? ParseHexColor(string hexColor)
        {
            if (string.IsNullOrEmpty(hexColor))
                return null;

            string hex = hexColor.TrimStart('#');

            if (hex.Length == 6)
            {
                if (int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out int b))
                {
                    return XColor.FromArgb(255, r, g, b);
                }
            }
            else if (hex.Length == 8)
            {
                if (int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out int b) &&
                    int.TryParse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber, null, out int a))
                {
                    // Alpha comes from the last pair: "#FF000080" is red with alpha 128.
                    return XColor.FromArgb(a, r, g, b);
                }
            }
            else if (hex.Length == 3)
            {
                if (int.TryParse(hex.Substring(0, 1), System.Globalization.NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(1, 1), System.Globalization.NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(2, 1), System.Globalization.NumberStyles.HexNumber, null, out int b))
                {
                    // Multiplying by 17 repeats the digit: "f" is 15 × 17 = 255 (0xFF), and "a" is
                    // 10 × 17 = 170 (0xAA).
                    return XColor.FromArgb(255, r * 17, g * 17, b * 17);
                }
            }

            return null;
        }

        /// <summary>
        /// Draws the 1-based page number in a 10-point font in the text colour, black by default,
        /// at a spot worked out from the margins. A failure while opening, drawing or saving
        /// returns the input bytes.
        /// </summary>
        private byte[] AddPageNumbersToPdf(byte[] pdfBytes, NoteExportOptions options)
        {
            if (options.PageNumberLocation == PageNumberLocation.None || pdfBytes == null || pdfBytes.Length == 0)
                return pdfBytes ?? [];

            var textColor = ParseHexColor(options.TextColor) ?? XColors.Black;
            var fontFamily = options.FontFamily ?? "Arial";
            XFont font;
            // If the requested family cannot be built, Arial is used. An exception from the Arial
            // fallback is outside the later try, so it reaches the caller's catch, which keeps the
            // earlier bytes.
            try
            {
                font = new XFont(fontFamily, 10, XFontStyle.Regular);
            }
            catch
            {
                font = new XFont("Arial", 10, XFontStyle.Regular);
            }

            try
            {
                using var inputStream = new MemoryStream(pdfBytes, writable: false);
                using var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);

                for (int i = 0; i < document.Pages.Count; i++)
                {
                    var page = document.Pages[i];
                    var pageNumber = i + 1;
                    // The alternating layouts put odd pages on the right and even pages on the
                    // left, so page 1 is numbered on the right.
                    bool isOddPage = (pageNumber % 2) == 1;

                    var textBrush = new XSolidBrush(textColor);
                    string pageNumberText = pageNumber.ToString();

                    // The margins are taken as inches and turned into points at 72 per inch.
                    // Example: a bottom margin of 0.5 gives 36 points, so on a 792-point-high page
                    // the bottom positions centre the number at y = 792 − 18 = 774, halfway down
                    // the margin.
                    double topMarginPoints = options.MarginTop * 72;
                    double bottomMarginPoints = options.MarginBottom * 72;
                    double leftMarginPoints = options.MarginLeft * 72;
                    double rightMarginPoints = options.MarginRight * 72;

                    // With no page option given, the drawing is added over the existing content.
                    // Because of using var inside the loop body, the graphics object is disposed
                    // at the end of each page's iteration.
                    using var gfx = XGraphics.FromPdfPage(page);

                    double x, y;
                    var strFormat = new XStringFormat();

                    switch (options.PageNumberLocation)
                    {
                        case PageNumberLocation.BottomCenter:
                            x = page.Width / 2;
                            y = page.Height - bottomMarginPoints / 2;
                            strFormat.Alignment = XStringAlignment.Center;
                            strFormat.LineAlignment = XLineAlignment.Center;
                            break;

                        case PageNumberLocation.BottomRight:
                            // Far alignment makes the number end at x, so its right edge lines up
                            // with the right margin.
                            x = page.Width - rightMarginPoints;
                            y = page.Height - bottomMarginPoints / 2;
                            strFormat.Alignment = XStringAlignment.Far;
                            strFormat.LineAlignment = XLineAlignment.Center;
                            break;

                        case PageNumberLocation.BottomAlt:
                            y = page.Height - bottomMarginPoints / 2;
                            if (isOddPage)
                            {
                                x = page.Width - rightMarginPoints;
                                strFormat.Alignment = XStringAlignment.Far;
                            }
                            else
                            {
                                // On even pages Near alignment makes the number start at the left
                                // margin.
                                x = leftMarginPoints;
                                strFormat.Alignment = XStringAlignment.Near;
                            }
                            strFormat.LineAlignment = XLineAlignment.Center;
                            break;

                        case PageNumberLocation.TopCenter:
                            x = page.Width / 2;
                            // The number is centred vertically in the top margin, half its height
                            // from the page's top edge.
                            y = topMarginPoints / 2;
                            strFormat.Alignment = XStringAlignment.Center;
                            strFormat.LineAlignment = XLineAlignment.Center;
                            break;

                        case PageNumberLocation.TopAlt:
                            y = topMarginPoints / 2;
                            if (isOddPage)
                            {
                                x = page.Width - rightMarginPoints;
                                strFormat.Alignment = XStringAlignment.Far;
                            }
                            else
                            {
                                x = leftMarginPoints;
                                strFormat.Alignment = XStringAlignment.Near;
                            }
                            strFormat.LineAlignment = XLineAlignment.Center;
                            break;

                        // A location without a case here draws nothing on that page; continue
                        // moves on to the next page.
                        default:
                            continue;
                    }

                    gfx.DrawString(pageNumberText, font, textBrush, x, y, strFormat);
                }

                using var outputStream = new MemoryStream();
                document.Save(outputStream);
                return outputStream.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to add page numbers: {ex.Message}"));
                return pdfBytes;
            }
        }

        /// <summary>
        /// Where a bookmark points: a 1-based page number, a Top in PDF user space taken from
        /// PdfPig glyph boxes, and the letter index range the match covers on that page. Indexes of
        /// -1 mark a fallback location with no letter match.
        /// </summary>
        private readonly struct BookmarkLocation
        {
            public BookmarkLocation(int pageNumber, double top, int startLetterIndex, int endLetterIndex)
            {
                PageNumber = pageNumber;
                Top = top;
                StartLetterIndex = startLetterIndex;
                EndLetterIndex = endLetterIndex;
            }

            public int PageNumber { get; }
            public double Top { get; }
            public int StartLetterIndex { get; }
            public int EndLetterIndex { get; }
        }

        /// <summary>
        /// After the first h1–h6 opening tag whose id matches a heading, appends a hidden span
        /// whose text is the heading's marker token. Headings with a blank id are skipped. A
        /// heading whose token already appears in the HTML is skipped too, which covers duplicate
        /// ids and repeated calls. A heading with no matching tag is logged and left to the text
        /// search.
        /// </summary>
        private string InjectPdfBookmarkMarkers(string htmlContent, List<HeadingInfo> headings)
        {
            if (string.IsNullOrWhiteSpace(htmlContent) || headings == null || headings.Count == 0)
                return htmlContent;

            string modifiedHtml = htmlContent;

            foreach (var heading in headings)
            {
                if (string.IsNullOrWhiteSpace(heading?.Id))
                    continue;

                string marker = GetBookmarkMarkerToken(heading.Id);
                if (modifiedHtml.Contains(marker, StringComparison.Ordinal))
                    continue;

                // The token contains only letters, digits and underscores, so encoding leaves it
                // unchanged. It is this span text that AddBookmarksToPdf later finds among the
                // page letters.
                string markerSpan = $"<span class=\"pdf-bkmk\" data-bkmk-id=\"{WebUtility.HtmlEncode(heading.Id)}\">{WebUtility.HtmlEncode(marker)}</span>";

                // The pattern matches the first h1–h6 opening tag whose id attribute holds the
                // escaped id, with or without quotes. A quote, a space or the tag's end must follow
                // the id, so an id that is a prefix of another id does not match the longer id's tag.
                string pattern = "(<h[1-6][^>]*\\bid\\s*=\\s*(?:\\\"|')?" + Regex.Escape(heading.Id) + "(?:\\\"|'|(?=[\\s>]))[^>]*>)";
                var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                bool replaced = false;
                if (regex.IsMatch(modifiedHtml))
                {
                    // The replace count of 1 limits each heading to the first matching tag.
                    modifiedHtml = regex.Replace(
                        modifiedHtml,
                        match => match.Value + markerSpan,
                        1);
                    replaced = true;
                }

                if (!replaced)
                {
                    Logger.Warn(LogMessage.Create($"Unable to inject bookmark marker for heading id '{heading.Id}'."));
                }
            }

            return modifiedHtml;
        }

        /// <summary>
        /// Runs in two phases. PdfPig first reads the rendered PDF to find a location for each
        /// heading; then PdfSharpCore rebuilds the outline tree from those locations. A failure in
        /// either phase returns the input bytes.
        /// </summary>
        private byte[] AddBookmarksToPdf(byte[] pdfBytes, List<HeadingInfo> headings)
        {
            if (pdfBytes == null || pdfBytes.Length == 0)
                return pdfBytes ?? [];

            if (headings == null || headings.Count == 0)
                return pdfBytes;

            // The markers keep heading order, and the scan below looks for them one at a time in
            // that order. A marker that never appears in the PDF therefore leaves it and every
            // later marker unresolved by this pass, and those headings go to the text search.
            var markers = headings
                .Where(h => !string.IsNullOrWhiteSpace(h.Id))
                .Select(h => new BookmarkMarker(h, GetBookmarkMarkerToken(h.Id)))
                .ToList();

            // No markers while headings exist means every heading id is blank.
            if (markers.Count == 0 && headings.Count > 0)
            {
                Logger.Warn(LogMessage.Create("No heading IDs available for bookmark markers; falling back to text search."));
            }

            // The locations are keyed by heading object. The page letter offsets record, per page,
            // the letter index after which later searches start, so a heading is not matched on
            // text that an earlier heading already used. The cache keeps each page's normalized
            // text for the text search.
            var bookmarkLocations = new Dictionary<HeadingInfo, BookmarkLocation>();
            var pageLetterOffsets = new Dictionary<int, int>();
            var pageAnalysisCache = new Dictionary<int, PageTextAnalysis>();
            int lastKnownPage = 1;

            try
            {
                using var detectionStream = new MemoryStream(pdfBytes, writable: false);
                using var pdfDoc = UglyToad.PdfPig.PdfDocument.Open(detectionStream);

                int searchIndex = 0;
                for (int pageIndex = 1; pageIndex <= pdfDoc.NumberOfPages && searchIndex < markers.Count; pageIndex++)
                {
                    var page = pdfDoc.GetPage(pageIndex);
                    var letters = page.Letters;
                    int letterIndex = 0;

                    while (letterIndex < letters.Count && searchIndex < markers.Count)
                    {
                        var marker = markers[searchIndex];
                        if (MatchesMarker(letters, letterIndex, marker.Token))
                        {
                            // The marker span comes right after the heading's opening tag, so the
                            // first non-whitespace letter after the token is taken as the start of
                            // the heading text.
                            int contentStartLetterIndex = FindNextContentLetterIndex(letters, letterIndex + marker.Token.Length);
                            double top;
                            if (contentStartLetterIndex >= 0 && contentStartLetterIndex < letters.Count)
                            {
                                var letter = letters[contentStartLetterIndex];
                                top = letter.GlyphRectangle.Top;
                            }
                            else
                            {
                                // With no letter after the token on this page, the bookmark points
                                // at the top of the page.
                                top = page.Height;
                            }

                            bookmarkLocations[marker.Heading] = new BookmarkLocation(pageIndex, top, contentStartLetterIndex, contentStartLetterIndex);

                            if (contentStartLetterIndex >= 0)
                            {
                                // Marks the page as used up to the heading's first letter, so text
                                // search on this page starts after it.
                                UpdatePageLetterOffset(pageLetterOffsets, pageIndex, contentStartLetterIndex);
                            }

                            // Skips the token's letters so the next marker is sought after this
                            // one. The token is 18 characters long.
                            letterIndex += marker.Token.Length;
                            searchIndex++;
                        }
                        else
                        {
                            letterIndex++;
                        }
                    }
                }

                // The second pass goes in heading order. lastKnownPage follows the most recent
                // resolved heading, so the text search for an unresolved heading starts on that
                // page.
                foreach (var heading in headings)
                {
                    if (bookmarkLocations.ContainsKey(heading))
                    {
                        var info = bookmarkLocations[heading];
                        lastKnownPage = info.PageNumber;
                        if (info.EndLetterIndex >= 0)
                        {
                            UpdatePageLetterOffset(pageLetterOffsets, info.PageNumber, info.EndLetterIndex);
                        }
                        continue;
                    }

                    if (TryLocateHeadingByText(pdfDoc, heading, ref lastKnownPage, pageLetterOffsets, pageAnalysisCache, out var resolved))
                    {
                        bookmarkLocations[heading] = resolved;
                        if (resolved.EndLetterIndex >= 0)
                        {
                            UpdatePageLetterOffset(pageLetterOffsets, resolved.PageNumber, resolved.EndLetterIndex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to analyze PDF for bookmark positions: {ex.Message}"));
                return pdfBytes;
            }

            try
            {
                using var inputStream = new MemoryStream(pdfBytes, writable: false);
                using var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);

                // Any outline the renderer wrote is cleared, so the result has only these
                // headings.
                document.Outlines.Clear();

                // The stack holds the chain of open ancestors by level. Example: levels 1, 2, 3, 2
                // make the first heading a root, the second its child, and the third a grandchild;
                // the last pops the level-3 and level-2 entries and becomes a second child of the
                // root.
                var outlineStack = new Stack<(int Level, PdfOutline Outline)>();
                // An unresolved heading points at the top of the last resolved heading's page, or
                // page 1 before any is resolved.
                int fallbackPage = 1;

                foreach (var heading in headings)
                {
                    if (document.Pages.Count == 0)
                        break;

                    string title = heading.Text ?? string.Empty;
                    BookmarkLocation location;
                    if (bookmarkLocations.TryGetValue(heading, out var bookmarkInfo))
                    {
                        location = bookmarkInfo;
                        fallbackPage = bookmarkInfo.PageNumber;
                    }
                    else
                    {
                        if (fallbackPage < 1)
                            fallbackPage = 1;
                        if (fallbackPage > document.Pages.Count)
                            fallbackPage = document.Pages.Count;

                        // Using the page height as Top makes the fallback jump to the top of that
                        // page.
                        var fallbackHeight = document.Pages.Count > 0 ? document.Pages[fallbackPage - 1].Height : 0;
                        location = new BookmarkLocation(Math.Max(1, fallbackPage), fallbackHeight, -1, -1);

                        if (!string.IsNullOrWhiteSpace(heading.Id))
                        {
                            Logger.Warn(LogMessage.Create($"Unable to locate heading '{heading.Id}' in PDF; using fallback destination."));
                        }
                    }

                    int zeroBasedPage = Math.Clamp(location.PageNumber - 1, 0, document.Pages.Count - 1);
                    var targetPage = document.Pages[zeroBasedPage];

                    PdfOutline outline;
                    // Level 1 or less, or an empty stack, starts a new root and discards the
                    // chain. Levels below 1 are stored as 1.
                    if (outlineStack.Count == 0 || heading.Level <= 1)
                    {
                        outline = document.Outlines.Add(title, targetPage, true);
                        outlineStack.Clear();
                        outlineStack.Push((Math.Max(1, heading.Level), outline));
                    }
                    else
                    {
                        // Entries at the same or a deeper level are popped, leaving the nearest
                        // shallower heading as the parent. Example: a first heading at level 3
                        // becomes a root; a level-2 heading after it pops that entry, finds the
                        // stack empty and also becomes a root.
                        while (outlineStack.Count > 0 && outlineStack.Peek().Level >= heading.Level)
                            outlineStack.Pop();

                        if (outlineStack.Count == 0)
                        {
                            outline = document.Outlines.Add(title, targetPage, true);
                        }
                        else
                        {
                            var parent = outlineStack.Peek().Outline;
                            outline = parent.Outlines.Add(title, targetPage, true);
                        }

                        outlineStack.Push((Math.Max(1, heading.Level), outline));
                    }

                    // This replaces the plain page destination set by Outlines.Add with a /FitH
                    // one, so the viewer jumps to the heading's vertical position and not only to
                    // the top of the page. It is set through the outline's own properties, because
                    // Save writes /Dest from them and would drop a hand-built entry.

                    double top = location.Top;
                    // A Top that is NaN or infinite points at the page top, and any other value is
                    // clamped to the range 0 to the page height.
                    if (double.IsNaN(top) || double.IsInfinity(top))
                        top = targetPage.Height;

                    if (top < 0)
                        top = 0;
                    if (top > targetPage.Height)
                        top = targetPage.Height;

                    outline.PageDestinationType = PdfPageDestinationType.FitH;
                    outline.Top = top;
                }

                using var outputStream = new MemoryStream();
                document.Save(outputStream);
                return outputStream.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to write PDF bookmarks: {ex.Message}"));
                return pdfBytes;
            }
        }

        /// <summary>
        /// Compares only the first character of each letter's value with the token, one letter for
        /// each token character. An empty letter, or a token that would run past the last letter,
        /// fails the match.
        /// </summary>
        private static bool MatchesMarker(IReadOnlyList<Letter> letters, int startIndex, string marker)
        {
            if (letters == null || string.IsNullOrEmpty(marker))
                return false;

            if (startIndex < 0 || startIndex + marker.Length > letters.Count)
                return false;

            for (int i = 0; i < marker.Length; i++)
            {
                var letter = letters[startIndex + i];
                if (string.IsNullOrEmpty(letter.Value))
                    return false;

                char ch = letter.Value[0];
                if (ch != marker[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the first letter at or after startIndex whose value neither is
        /// blank nor starts with whitespace, or -1 when there is none. A negative start is treated
        /// as 0.
        /// </summary>
        private static int FindNextContentLetterIndex(IReadOnlyList<Letter> letters, int startIndex)
        {
            if (letters == null)
                return -1;

            for (int i = Math.Max(0, startIndex); i < letters.Count; i++)
            {
                string value = letters[i].Value;
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                char ch = value[0];
                if (char.IsWhiteSpace(ch))
                    continue;

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Token placed inside the hidden marker span injected into the HTML: <c>&lt;span class="pdf-bkmk" data-bkmk-id="..."&gt;__BKMK__...__&lt;/span&gt;</c>
        /// The element is intentionally tiny and hidden via the bundled <c>.pdf-bkmk</c> CSS.
        /// </summary>
        private static string GetBookmarkMarkerToken(string headingId)
        {
            if (string.IsNullOrEmpty(headingId))
                return string.Empty;

            // The token depends only on the heading id. Two ids with equal hashes give the same
            // token, and InjectPdfBookmarkMarkers then skips injecting the second one. The string
            // hash is randomized for each process on .NET, which is fine here only because
            // injection and search run in the same process.
            uint hash = (uint)StringComparer.Ordinal.GetHashCode(headingId);
            // The hash is written as eight uppercase hex digits, so a hash of 0x00AB12CD gives
            // "__BKMK__00AB12CD__", which is always 18 characters long.
            return $"__BKMK__{hash:X8}__";
        }

        /// <summary>
        /// Pairs a heading with its token so the letter scan can record the location under the
        /// heading object.
        /// </summary>
        private sealed class BookmarkMarker
        {
            public BookmarkMarker(HeadingInfo heading, string token)
            {
                Heading = heading;
                Token = token;
            }

            public HeadingInfo Heading { get; }
            public string Token { get; }
        }

        /// <summary>
        /// Stores endLetterIndex + 1 and only ever raises a page's value, so search offsets move
        /// forward. Example: an end of 40 stores 41; a later end of 12 leaves 41. A page number of
        /// 0 or less, or a negative index, is ignored.
        /// </summary>
        private static void UpdatePageLetterOffset(Dictionary<int, int> pageLetterOffsets, int pageNumber, int endLetterIndex)
        {
            if (pageNumber <= 0 || endLetterIndex < 0)
                return;

            int desiredOffset = endLetterIndex + 1;
            if (pageLetterOffsets.TryGetValue(pageNumber, out int currentOffset))
            {
                if (desiredOffset > currentOffset)
                {
                    pageLetterOffsets[pageNumber] = desiredOffset;
                }
            }
            else
            {
                pageLetterOffsets[pageNumber] = desiredOffset;
            }
        }

        /// <summary>
        /// NormalizedText is the page's letters run through NormalizeForPdfSearch and joined
        /// together. CharToLetterIndex[i] is the letter that character i came from. One letter can
        /// produce several characters, as with a ligature under NFKC, or none, as with whitespace.
        /// </summary>
        private sealed class PageTextAnalysis
        {
            public PageTextAnalysis(Page page, string normalizedText, List<int> charToLetterIndex)
            {
                Letters = page.Letters;
                NormalizedText = normalizedText;
                CharToLetterIndex = charToLetterIndex;
            }

            public IReadOnlyList<Letter> Letters { get; }
            public string NormalizedText { get; }
            public List<int> CharToLetterIndex { get; }
        }

        /// <summary>
        /// Searches for the heading's normalized text from the hint page to the last page, then
        /// from page 1 up to the page before the hint. On success it moves the hint to the found
        /// page, so the next heading starts its search there.
        /// </summary>
        private bool TryLocateHeadingByText(
            UglyToad.PdfPig.PdfDocument? pdfDoc,
            HeadingInfo? heading,
            ref int pageHint,
            Dictionary<int, int> pageLetterOffsets,
            Dictionary<int, PageTextAnalysis> pageAnalysisCache,
            out BookmarkLocation location)
        {
            location = default;

            if (pdfDoc == null || heading == null || !heading.IncludeInBookmarks || pdfDoc.NumberOfPages == 0)
                return false;

            string normalizedTarget = NormalizeForPdfSearch(heading.Text);
            if (string.IsNullOrEmpty(normalizedTarget))
                return false;

            int startPivot = Math.Clamp(pageHint, 1, pdfDoc.NumberOfPages);

            if (TryLocateHeadingByTextInRange(pdfDoc, normalizedTarget, startPivot, pdfDoc.NumberOfPages, pageLetterOffsets, pageAnalysisCache, out location))
            {
                pageHint = location.PageNumber;
                return true;
            }

            if (startPivot > 1 && TryLocateHeadingByTextInRange(pdfDoc, normalizedTarget, 1, startPivot - 1, pageLetterOffsets, pageAnalysisCache, out location))
            {
                pageHint = location.PageNumber;
                return true;
            }

            return false;
        }

        /// <summary>
        /// On each page of the range, the search starts at that page's recorded letter offset and
        /// walks every occurrence of the target. The earliest one is kept, and its end is recorded
        /// as the page's new offset.
        /// </summary>
        private bool TryLocateHeadingByTextInRange(
            UglyToad.PdfPig.PdfDocument pdfDoc,
            string normalizedTarget,
            int startPage,
            int endPage,
            Dictionary<int, int> pageLetterOffsets,
            Dictionary<int, PageTextAnalysis> pageAnalysisCache,
            out BookmarkLocation location)
        {
            location = default;

            if (string.IsNullOrEmpty(normalizedTarget) || startPage > endPage)
                return false;

            startPage = Math.Max(1, startPage);
            endPage = Math.Min(endPage, pdfDoc.NumberOfPages);

            BookmarkLocation bestLocation = default;
            bool foundMatch = false;
            int bestPage = -1;
            int bestLetter = -1;

            for (int pageNumber = startPage; pageNumber <= endPage; pageNumber++)
            {
                var analysis = GetPageAnalysis(pdfDoc, pageNumber, pageAnalysisCache);

                if (analysis.NormalizedText.Length == 0)
                    continue;

                // Pages with no recorded offset are searched from their first letter.
                int letterOffset = pageLetterOffsets.TryGetValue(pageNumber, out int offset) ? offset : 0;

                int charOffset = GetCharIndexForLetterOffset(analysis, letterOffset);

                while (charOffset < analysis.NormalizedText.Length)
                {
                    int matchIndex = analysis.NormalizedText.IndexOf(normalizedTarget, charOffset, StringComparison.Ordinal);
                    if (matchIndex < 0)
                        break;

                    int startLetterIndex = analysis.CharToLetterIndex[matchIndex];
                    // The last character index is clamped to the map's bounds before being turned
                    // into a letter index.
                    int lastCharIndex = Math.Min(matchIndex + normalizedTarget.Length - 1, analysis.CharToLetterIndex.Count - 1);
                    int endLetterIndex = analysis.CharToLetterIndex[lastCharIndex];

                    if (startLetterIndex >= 0 && startLetterIndex < analysis.Letters.Count)
                    {
                        var letter = analysis.Letters[startLetterIndex];
                        double top = letter.GlyphRectangle.Top;

                        // Earlier matches win: a lower page, or the same page with a lower letter
                        // index. The result is the first occurrence in the range, the heading
                        // itself and not a later repeat of its text.
                        if (!foundMatch || pageNumber < bestPage || (pageNumber == bestPage && startLetterIndex < bestLetter))
                        {
                            bestLocation = new BookmarkLocation(pageNumber, top, startLetterIndex, endLetterIndex);
                            bestPage = pageNumber;
                            bestLetter = startLetterIndex;
                            foundMatch = true;
                        }
                    }

                    // Searching resumes after the whole match, so occurrences do not overlap.
                    charOffset = matchIndex + normalizedTarget.Length;
                }
            }

            if (foundMatch)
            {
                location = bestLocation;
                // Recording the match's end makes the next heading's search on this page start
                // after it.
                UpdatePageLetterOffset(pageLetterOffsets, bestLocation.PageNumber, bestLocation.EndLetterIndex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a page's normalized text and character-to-letter map once per export and caches
        /// it by page number. Letters with empty values, or that normalize to nothing, add no
        /// entries.
        /// </summary>
        private static PageTextAnalysis GetPageAnalysis(UglyToad.PdfPig.PdfDocument pdfDoc, int pageNumber, Dictionary<int, PageTextAnalysis> cache)
        {
            if (cache.TryGetValue(pageNumber, out var analysis))
                return analysis;

            var page = pdfDoc.GetPage(pageNumber);
            var letters = page.Letters;
            var builder = new StringBuilder(letters.Count);
            var charToLetter = new List<int>(letters.Count);

            for (int letterIndex = 0; letterIndex < letters.Count; letterIndex++)
            {
                string? value = letters[letterIndex].Value;
                if (string.IsNullOrEmpty(value))
                    continue;

                string normalized = NormalizeForPdfSearch(value);
                if (normalized.Length == 0)
                    continue;

                foreach (var ch in normalized)
                {
                    builder.Append(ch);
                    charToLetter.Add(letterIndex);
                }
            }

            var created = new PageTextAnalysis(page, builder.ToString(), charToLetter);
            cache[pageNumber] = created;
            return created;
        }

        /// <summary>
        /// Returns the first normalized character whose source letter is at or after letterOffset.
        /// Example: with the map [0, 1, 3, 3, 4] and an offset of 2, it returns 2, the first
        /// character of letter 3. If every letter is before the offset, it returns Count, so the
        /// caller's search loop does not run.
        /// </summary>
        private static int GetCharIndexForLetterOffset(PageTextAnalysis analysis, int letterOffset)
        {
            if (analysis == null || analysis.CharToLetterIndex.Count == 0)
                return 0;

            if (letterOffset <= 0)
                return 0;

            for (int i = 0; i < analysis.CharToLetterIndex.Count; i++)
            {
                if (analysis.CharToLetterIndex[i] >= letterOffset)
                    return i;
            }

            return analysis.CharToLetterIndex.Count;
        }

        /// <summary>
        /// Applies NFKC, drops all whitespace and upper-cases invariantly, so "Heading  One" and
        /// "HEADING ONE" both become "HEADINGONE". Page text is built the same way, so line breaks
        /// and spacing in the PDF do not stop a match.
        /// </summary>
        private static string NormalizeForPdfSearch(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            string normalized = text.Normalize(NormalizationForm.FormKC);
            var builder = new StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                if (char.IsWhiteSpace(ch))
                    continue;

                builder.Append(char.ToUpperInvariant(ch));
            }

            return builder.ToString();
        }

        private static bool ShouldSkipHeadingForBookmarks(HeadingInfo? heading)
        {
            if (heading == null)
                return true;

            return !heading.IncludeInBookmarks;
        }

        /// <summary>
        /// A full document, one starting with a doctype after leading whitespace, gets the marker
        /// style inserted before its first "&lt;/head&gt;". It is left unchanged when the style's
        /// class name is already present or there is no "&lt;/head&gt;". Any other content is
        /// wrapped in a minimal UTF-8 document carrying the same style.
        /// </summary>
        private string WrapHtmlForPrint(string content)
        {
            if (content.TrimStart().StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
            {
                // Inject the bookmark-marker CSS into the supplied document so the
                // hidden marker spans take no space in the printed output.
                if (!content.Contains("pdf-bkmk-style", StringComparison.Ordinal))
                {
                    int headClose = content.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                    if (headClose >= 0)
                    {
                        string style = "<style class=\"pdf-bkmk-style\">\n" +
                            "        .pdf-bkmk {\n" +
                            "            display: inline-block;\n" +
                            "            width: 0;\n" +
                            "            height: 0;\n" +
                            "            overflow: hidden;\n" +
                            "            margin: 0;\n" +
                            "            padding: 0;\n" +
                            "            font-size: 0;\n" +
                            "            line-height: 0;\n" +
                            "            color: transparent;\n" +
                            "            opacity: 0;\n" +
                            "            position: absolute;\n" +
                            "            left: -9999px;\n" +
                            "        }\n" +
                            "    </style>";
                        return content.Insert(headClose, style);
                    }
                }
                return content;
            }

            // In this verbatim interpolated string the doubled braces produce literal CSS braces,
            // and only the content is interpolated.
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <style class=""pdf-bkmk-style"">
        .pdf-bkmk {{
            display: inline-block;
            width: 0;
            height: 0;
            overflow: hidden;
            margin: 0;
            padding: 0;
            font-size: 0;
            line-height: 0;
            color: transparent;
            opacity: 0;
            position: absolute;
            left: -9999px;
        }}
    </style>
</head>
<body>
    {content}
</body>
</html>";
        }
    }
}
