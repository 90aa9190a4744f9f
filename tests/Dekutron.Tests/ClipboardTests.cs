/*
 * Tests the clipboard through the bridge on the shared program. Several formats are set in one
 * call, and then files are placed there by the IFileOpener. A small blue JPEG is written to a
 * temporary folder so the file copy has a real image to decode. The later cut of that folder runs
 * with XDG_CURRENT_DESKTOP set to a GNOME value, and a finally block puts the previous value back.
 */
using System.Text;
using Deku.Services.Platform;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using VulcanShared.Services;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class ClipboardTests(SharedDekutronApp app)
{
    [Fact]
    public async Task TheBridgeCarriesHtmlCustomFormatsAndTheFilesTheFileOpenerCopiesOrCuts()
    {
        var bridge = app.Services.GetRequiredService<IDekuBridge>();
        // IFileOpener is resolved from a created scope rather than the root provider; the scope
        // lives until the test ends.
        using var scope = app.Services.CreateScope();
        var files = scope.ServiceProvider.GetRequiredService<IFileOpener>();
        var folder = Directory.CreateTempSubdirectory("dekutron-clip-").FullName;
        var photo = Path.Combine(folder, "photo.jpg");
        using (var bitmap = new SKBitmap(4, 3))
        {
            bitmap.Erase(SKColors.Blue);
            File.WriteAllBytes(photo, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        }

        // Custom bytes, plain text and HTML go on in one call, so the following checks read each
        // format back. No files are on the clipboard yet, so the file queries give false and null.
        Assert.True(await bridge.SetClipboardAllFormatsAsync("application/x-thought", [7, 8], "plain", "<b>rich</b>"));
        Assert.True(await bridge.ClipboardContainsFormatAsync("text/html"));
        Assert.Equal("<b>rich</b>", Encoding.UTF8.GetString((await bridge.GetClipboardDataAsync("text/html"))!));
        Assert.Equal([7, 8], await bridge.GetClipboardDataAsync("application/x-thought"));
        Assert.False(await bridge.HasFilesInClipboardAsync());
        Assert.Null(await bridge.GetClipboardFilesAsync());

        // A file that is not there: the clipboard keeps what it holds.
        await files.CopyFileToClipboardAsync(Path.Combine(folder, "missing.jpg"));
        Assert.True(await bridge.ClipboardContainsFormatAsync("application/x-thought"));

        // A copied image file is a file and, as the file manager's copy is, an image (as PNG).
        await files.CopyFileToClipboardAsync(photo);
        Assert.True(await bridge.HasFilesInClipboardAsync());
        // Each clipboard file entry pairs a path with a cut flag: false for this copy, true for
        // the later cut.
        Assert.Equal([new(photo, false)], await bridge.GetClipboardFilesAsync());
        Assert.True(await bridge.HasImageInClipboardAsync());
        var png = (await bridge.GetClipboardImageAsync())!;
        // The image comes back PNG-encoded although the file is a JPEG, and the next check shows
        // it keeps the 4 by 3 size.
        Assert.Equal(SKEncodedImageFormat.Png, SKCodec.Create(new MemoryStream(png)).EncodedFormat);
        using (var image = SKBitmap.Decode(png))
        {
            Assert.Equal((4, 3), (image.Width, image.Height));
        }

        // On a GNOME desktop a cut folder is marked as cut for the file manager.
        var desktop = Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP");
        Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", "ubuntu:GNOME");
        try
        {
            await files.CutFolderToClipboardAsync(folder);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", desktop);
        }
        Assert.Equal([new(folder, true)], await bridge.GetClipboardFilesAsync());
        // The GNOME format's text starts with a cut line followed by a file URL.
        Assert.StartsWith("cut\nfile://", Encoding.UTF8.GetString((await bridge.GetClipboardDataAsync("x-special/gnome-copied-files"))!));
        Assert.False(await bridge.HasImageInClipboardAsync());
    }
}
