/*
 * Exports generated HTML notes to PDF through IDekuBridge and reads the file back with PdfPig. For
 * each PageNumberLocation it checks the file path, the progress reports, the page count, the
 * bookmark tree and where each bookmark points, the background fill and where the page numbers
 * sit. A second test lists the printers through the bridge, prints notes, and compares the job
 * that ElectronStandIn.PrintJobs records. Both tests first go through StartedBridge, which waits
 * for finished startup and at least one window.
 */
using Deku.Services.Platform;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using Venus.Model;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class PdfExportTests(SharedDekutronApp app)
{
    /// <summary>
    /// Keeps every progress report in arrival order, so the test can check the first and last
    /// stage.
    /// </summary>
    private sealed class Recorder : IProgress<NoteExportProgress>
    {
        public List<NoteExportProgress> Reports { get; } = [];
        public void Report(NoteExportProgress value) => Reports.Add(value);
    }

    /// <summary>Three pages of notes: a level 1 heading on the first, a level 2 one on the second, a level 1 one on the third,
    /// whose text the body repeats after it.</summary>
    private static string Notes()
    {
        // Indices 1 to 150 each yield one element, giving 146 numbered paragraphs around the three
        // headings; paragraph 140 starts with the same words as the heading at 130.
        var body = string.Concat(Enumerable.Range(1, 150).Select(i => i switch
        {
            1 => "<h1 id=\"overview\">Overview</h1>",
            70 => "<h2 id=\"details\">Details</h2>",
            130 => "<h1 id=\"closing\">Closing words</h1>",
            140 => "<p>Closing words are kept short.</p>",
            _ => $"<p>Line {i} of the notes.</p>"
        }));
        return $"<!DOCTYPE html><html><head><title>Notes</title></head><body>{body}</body></html>";
    }

    private async Task<IDekuBridge> StartedBridge()
    {
        var startup = app.Services.GetRequiredService<ElectronStartup>();
        // Besides finished startup, the bridge is handed out only once ElectronStandIn lists a
        // window.
        await StartTests.WaitUntil(() => startup.IsStartupFinished && ElectronStandIn.Windows.Count > 0);
        return app.Services.GetRequiredService<IDekuBridge>();
    }

    [Theory]
    [InlineData(PageNumberLocation.BottomCenter)]
    [InlineData(PageNumberLocation.BottomRight)]
    [InlineData(PageNumberLocation.BottomAlt)]
    [InlineData(PageNumberLocation.TopCenter)]
    [InlineData(PageNumberLocation.TopAlt)]
    public async Task ExportWritesTheChosenFileWithBackgroundBookmarksAndPageNumbers(PageNumberLocation location)
    {
        var bridge = await StartedBridge();
        // Each run gets a new temporary folder, so file names never collide between the theory's
        // cases.
        var folder = Directory.CreateTempSubdirectory("dekutron-pdf-").FullName;
        // The "hidden" heading has no element in Notes and opts out of bookmarks, so the outline
        // must still hold exactly the three real headings.
        var options = new NoteExportOptions
        {
            GenerateBookmarks = true,
            BackgroundColor = "#ffeecc",
            PageNumberLocation = location,
            Headings =
            [
                new HeadingInfo { Id = "overview", Text = "Overview", Level = 1 },
                new HeadingInfo { Id = "details", Text = "Details", Level = 2 },
                new HeadingInfo { Id = "closing", Text = "Closing words", Level = 1 },
                new HeadingInfo { Id = "hidden", Text = "Not in the outline", Level = 1, IncludeInBookmarks = false }
            ]
        };

        // A folder that does not exist: the save dialog gives no path, as when the person cancels it.
        Assert.Null(await bridge.ExportNotesToPdfAsync(Notes(), Path.Combine(folder, "gone", "notes"), options));
        // An export into a missing folder returns null and creates nothing on disk.
        Assert.False(Directory.Exists(Path.Combine(folder, "gone")));

        var progress = new Recorder();
        // The path is given without an extension; the result below shows ".pdf" appended.
        var path = await bridge.ExportNotesToPdfAsync(Notes(), Path.Combine(folder, "notes"), options, progress);

        Assert.Equal(Path.Combine(folder, "notes.pdf"), path);
        // The first report is Rendering at 0 and the last is Writing at 100; reports in between
        // are not checked.
        Assert.Equal(new NoteExportProgress(NoteExportStage.Rendering, 0), progress.Reports[0]);
        Assert.Equal(new NoteExportProgress(NoteExportStage.Writing, 100), progress.Reports[^1]);
        using var pdf = PdfDocument.Open(path!);
        Assert.Equal(3, pdf.NumberOfPages);

        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        var roots = bookmarks.Roots.Cast<DocumentBookmarkNode>().ToList();
        Assert.Equal(["Overview", "Closing words"], roots.Select(r => r.Title));
        // The level 2 heading nests under the level 1 heading before it: Overview gets Details as
        // its single child, and Closing words stays a second root.
        var details = Assert.IsType<DocumentBookmarkNode>(Assert.Single(roots[0].Children));
        Assert.Equal(("Details", 2), (details.Title, details.PageNumber));
        Assert.Equal(3, roots[1].PageNumber);
        // The bookmark goes to the heading's line, not only to its page.
        Assert.Equal(ExplicitDestinationType.FitHorizontally, details.Destination.Type);
        var second = pdf.GetPage(2);
        // Joining every letter's value lets IndexOf on the word give the index of its first
        // letter, provided each letter holds one character.
        var headingLetter = second.Letters[string.Concat(second.Letters.Select(l => l.Value)).IndexOf("Details")];
        // The bookmark's top must match the heading's glyph top within 1 point.
        Assert.Equal(headingLetter.GlyphRectangle.Top, details.Destination.Coordinates.Top!.Value, 1);
        // The heading, not the later line that repeats its text.
        var third = pdf.GetPage(3);
        var closingLetter = third.Letters[string.Concat(third.Letters.Select(l => l.Value)).IndexOf("Closing")];
        // IndexOf finds the first "Closing" on page 3, which is the heading, because paragraph 140
        // comes after it.
        Assert.Equal(closingLetter.GlyphRectangle.Top, roots[1].Destination.Coordinates.Top!.Value, 1);

        foreach (var page in pdf.GetPages())
        {
            // #ffeecc gives red 1, green 0xee/255 ≈ 0.933 and blue 0xcc/255 = 0.8; every page must
            // hold a filled path in that colour, within 0.01.
            Assert.Contains(page.ExperimentalAccess.Paths, p => p.IsFilled && p.FillColor?.ToRGBValues() is (1, var g, var b)
                && Math.Abs(g - 0xee / 255.0) < 0.01 && Math.Abs(b - 0xcc / 255.0) < 0.01);

            // The number sits in the top or bottom margin (half an inch), centred or at the inner edge of a side margin.
            var inMargin = page.Letters.Where(l => location is PageNumberLocation.TopCenter or PageNumberLocation.TopAlt
                ? l.GlyphRectangle.Bottom > page.Height - 36
                : l.GlyphRectangle.Top < 36).ToList();
            // With three pages each number is a single digit, so exactly one letter is expected in
            // the margin.
            var number = Assert.Single(inMargin);
            Assert.Equal(page.Number.ToString(), number.Value);
            // Alt locations put odd pages on the right and even pages on the left: with BottomAlt,
            // page 1 goes right, page 2 left, page 3 right.
            var onRight = location is PageNumberLocation.BottomRight || (location is PageNumberLocation.BottomAlt or PageNumberLocation.TopAlt && page.Number % 2 == 1);
            var onLeft = location is PageNumberLocation.BottomAlt or PageNumberLocation.TopAlt && page.Number % 2 == 0;
            // For a glyph 6 points wide on a page of width W, the right position expects its
            // centre at W − 39 and the left position at 39; centred numbers expect W / 2.
            var expected = onRight ? page.Width - 36 - number.GlyphRectangle.Width / 2
                : onLeft ? 36 + number.GlyphRectangle.Width / 2
                : page.Width / 2;
            // Glyph centroids may differ from the computed centre by up to 2 points.
            Assert.Equal(expected, number.GlyphRectangle.Centroid.X, tolerance: 2.0);
        }
    }

    [Fact]
    public async Task NotesPrintOnAPrinterTheHostLists()
    {
        var bridge = await StartedBridge();
        // Jobs already recorded by other tests are counted, so only the jobs printed here are
        // compared.
        var jobs = ElectronStandIn.PrintJobs.Count;

        // The host lists exactly one printer, and it is the default.
        var printer = Assert.Single(await bridge.GetPrintersAsync());
        Assert.True(printer.IsDefault);

        // A printer that is not there: nothing is printed.
        Assert.False(await bridge.PrintNotesAsync("<p>Shopping list</p>", new NotePrintOptions { PrinterName = "no-such-printer" }));
        Assert.True(await bridge.PrintNotesAsync("<h1>Shopping</h1><p>Milk &amp; bread</p>",
            new NotePrintOptions { PrinterName = printer.Name, Landscape = true, Copies = 2 }));

        var job = Assert.Single(ElectronStandIn.PrintJobs.Skip(jobs));
        // The job's text is the notes' text: heading and paragraph separated by a newline, with
        // &amp; decoded to "&". It is printed on Letter paper, in landscape, with 2 copies.
        Assert.Equal(new PrintJob(printer.Name, "Shopping\nMilk & bread", "Letter", true, 2), job);
    }
}
