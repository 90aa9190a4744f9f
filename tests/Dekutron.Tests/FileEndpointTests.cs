/*
 * Exercises the file-serving routes through the shared app. The tests place the files themselves
 * in the app data, brains and favicon cache folders. Downloads and image requests are first
 * registered with FileDownloadManager or ImageRequestManager under the client's id, and the route
 * then carries the returned Guid. Other routes name the file by hash, category, path or attachment
 * id. Brains are saved with BrainFile.Save into the folder that Folder computes. PNGs are
 * generated with SkiaSharp so sizes and bytes can be compared exactly.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using TheBrain.Client;
using TheBrain.Core.FileSystem;
using TheBrain.Core.Model;
using VulcanShared.Model;
using VulcanShared.Util;

namespace Dekutron.Tests;

/// <summary>FileDownloadController's routes, requested as the shell's pages request them, against the brain store.</summary>
[Collection(nameof(DekutronApp))]
public class FileEndpointTests(SharedDekutronApp app)
{
    /// <summary>
    /// The app and its folders are shared by the whole collection, so each test uses fresh Guids or
    /// distinct file names to keep from clashing with the others.
    /// </summary>
    private readonly HttpClient _client = app.CreateElectronClient();
    /// <summary>
    /// Resolved from the container on each use. Its ClientId keys the registered download and image
    /// requests, and its UserId selects the brain folder.
    /// </summary>
    private VulcanClientInfo ClientInfo => app.Services.GetRequiredService<VulcanClientInfo>();

    [Fact]
    public async Task ThemeWallpaperIsServedByItsHash()
    {
        var folder = Directory.CreateDirectory(Path.Combine(app.AppData, "ThemeWallpapers")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, "a1b2c3.png"), Png(8, 8));

        // The file is named by its hash plus .png, but the route takes the hash alone. A hash with
        // no matching file is expected to give 404.
        var response = await _client.GetAsync("/theme-wallpaper/a1b2c3");

        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("immutable", response.Headers.CacheControl?.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/theme-wallpaper/d4e5f6")).StatusCode);
    }

    [Fact]
    public async Task RegisteredFileIsDisplayedOrDownloadedAndAttachmentTargetsReadTheBrainFolder()
    {
        var log = Path.Combine(app.AppData, "Logs", "support.log");
        await File.WriteAllTextAsync(log, "log line");
        var brain = CreateBrain(("report.pdf", "%PDF-1.4 report"u8.ToArray()));
        var manager = app.Services.GetRequiredService<FileDownloadManager>();
        // A plain path target and an attachment target are registered side by side under the same
        // client id. Each returns its own Guid for the route.
        var fileId = manager.AddDownloadTarget(ClientInfo.ClientId, new DownloadTarget { Path = log });
        var attachmentId = manager.AddDownloadTarget(ClientInfo.ClientId, new DownloadTarget { Attachment = brain.Attachments[0] });
        // Missing records an attachment without writing its file. Its id is therefore registered
        // but should still give 404, unlike the random Guid checked below, which was never
        // registered at all.
        var missingId = manager.AddDownloadTarget(ClientInfo.ClientId, new DownloadTarget { Attachment = Missing(brain) });

        var displayed = await _client.GetAsync($"/file-display/{fileId}");
        var downloaded = await _client.GetAsync($"/file-download/{attachmentId}");

        // The display route is expected to serve the file inline with no Content-Disposition. The
        // download route should name the attachment's file, so the page saves it as report.pdf.
        Assert.Equal("text/plain", displayed.Content.Headers.ContentType?.MediaType);
        Assert.Null(displayed.Content.Headers.ContentDisposition);
        Assert.Equal("log line", await displayed.Content.ReadAsStringAsync());
        Assert.Equal("application/pdf", downloaded.Content.Headers.ContentType?.MediaType);
        Assert.Equal("report.pdf", downloaded.Content.Headers.ContentDisposition?.FileName);
        Assert.Equal("%PDF-1.4 report", await downloaded.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/file-download/{missingId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/file-display/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task BrainThumbnailIsServedFromTheBrainFolder()
    {
        var withThumbnail = CreateBrain();
        // Only the first brain gets a file named ClientLogic.ThumbnailFileName in its folder, so
        // the second brain's thumbnail request should give 404.
        await File.WriteAllBytesAsync(Path.Combine(Folder(withThumbnail), ClientLogic.ThumbnailFileName), Png(16, 16));
        var without = CreateBrain();
        var iconManager = app.Services.GetRequiredService<BrainIconManager>();

        // The URL comes from BrainIconManager rather than being written out, so the test follows
        // whatever path shape it produces for a brain and user.
        var response = await _client.GetAsync(iconManager.GetBrainThumbnailPath(withThumbnail.Id, ClientInfo.UserId));

        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound,
            (await _client.GetAsync(iconManager.GetBrainThumbnailPath(without.Id, ClientInfo.UserId))).StatusCode);
    }

    [Fact]
    public async Task CachedFaviconIsServedAndOtherNamesAreNot()
    {
        // The cache path comes from VenusConfiguration and is created if absent. Both files are
        // present, but only the name ending in -favicon.png is expected to be served.
        var cache = Directory.CreateDirectory(app.Services.GetRequiredService<Venus.VenusConfiguration>().FaviconCachePath).FullName;
        await File.WriteAllBytesAsync(Path.Combine(cache, "example.org-favicon.png"), Png(16, 16));
        await File.WriteAllBytesAsync(Path.Combine(cache, "example.org.png"), Png(16, 16));

        var response = await _client.GetAsync("/favicon/example.org-favicon.png");

        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/favicon/example.net-favicon.png")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/favicon/example.org.png")).StatusCode);
    }

    [Fact]
    public async Task StockIconShippedWithTheProgramIsServed()
    {
        // The test relies on general/star.svg being among the icons shipped with the program, and
        // on general/moon.svg not being there.
        var response = await _client.GetAsync("/stock-icons/general/star.svg");

        Assert.Equal("image/svg+xml", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<svg", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/stock-icons/general/moon.svg")).StatusCode);
    }

    [Fact]
    public async Task CustomIconsAreServedFromTheirCategoryAndFromTheRoot()
    {
        // Category icons sit in CustomIcons/<category>/ and root icons directly in CustomIcons.
        // Each route is expected to look only in its own place, so a category icon asked for at
        // the root gives 404.
        var icons = Path.Combine(app.AppData, "CustomIcons");
        Directory.CreateDirectory(Path.Combine(icons, "people"));
        await File.WriteAllTextAsync(Path.Combine(icons, "people", "ada.svg"), "<svg id=\"ada\"/>");
        await File.WriteAllTextAsync(Path.Combine(icons, "lamp.svg"), "<svg id=\"lamp\"/>");

        var inCategory = await _client.GetAsync("/custom-icons/people/ada.svg");
        var inRoot = await _client.GetAsync("/custom-icons-root/lamp.svg");

        Assert.Equal("image/svg+xml", inCategory.Content.Headers.ContentType?.MediaType);
        Assert.Equal("<svg id=\"ada\"/>", await inCategory.Content.ReadAsStringAsync());
        Assert.Equal("<svg id=\"lamp\"/>", await inRoot.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/custom-icons/people/bob.svg")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/custom-icons-root/ada.svg")).StatusCode);
    }

    [Fact]
    public async Task NoteImagesAreServedFromTheirAttachmentByIdOrByHtmlNoteFileName()
    {
        // Note images are named by an id: an attachment's id or the file name of an HTML note's image.
        var htmlNoteImage = $"{Guid.NewGuid()}.png";
        // The first image is asked for by its attachment id plus .png, even though its file is
        // diagram.png, so the route must map the id to the attachment's Location. The second is
        // asked for by its file name. An unknown image and an unknown brain id should both give
        // 404.
        var brain = CreateBrain(("diagram.png", Png(10, 10)), (htmlNoteImage, Png(6, 6)));

        var byId = await _client.GetAsync($"/notes-image-request/{brain.Id}/{brain.Attachments[0].Id}.png");
        var byName = await _client.GetAsync($"/notes-image-request/{brain.Id}/{htmlNoteImage}");

        Assert.Equal("image/png", byId.Content.Headers.ContentType?.MediaType);
        Assert.Equal(Png(10, 10), await byId.Content.ReadAsByteArrayAsync());
        Assert.Equal(Png(6, 6), await byName.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/notes-image-request/{brain.Id}/{Guid.NewGuid()}.png")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/notes-image-request/{Guid.NewGuid()}/{brain.Attachments[0].Id}.png")).StatusCode);
    }

    [Fact]
    public async Task PastedNoteImageOfARecentDownloadIsAwaitedInThePastedImagesFolder()
    {
        var brain = CreateBrain();
        var arriving = $"{Guid.NewGuid()}.png";
        // Setting LastImageDownloadStartTime to now should make the route wait for an image that
        // is not yet on disk. The file is written about 300 ms after the request starts, so the
        // response can carry it only if the route waited.
        FileManager.LastImageDownloadStartTime = DateTime.UtcNow;
        try
        {
            // Not awaited, so the request is still in flight when the file appears.
            var request = _client.GetAsync($"/notes-image-request/{brain.Id}/{arriving}");
            await Task.Delay(300);
            await File.WriteAllBytesAsync(Path.Combine(PastedImagesFolder(), arriving), Png(4, 4));

            Assert.Equal(Png(4, 4), await (await request).Content.ReadAsByteArrayAsync());
        }
        finally
        {
            // Reset in finally because the field is static and shared across the collection. Left
            // set, later requests for missing images could wait as well.
            FileManager.LastImageDownloadStartTime = DateTime.MinValue;
        }
    }

    [Fact]
    public async Task PastedNoteImageOnDiskIsServedWithoutARecentDownload()
    {
        var brain = CreateBrain();
        var pasted = $"{Guid.NewGuid()}.png";
        // The download time stays at its reset value here, so the image must be found because it
        // is already on disk, with no waiting involved.
        await File.WriteAllBytesAsync(Path.Combine(PastedImagesFolder(), pasted), Png(4, 4));

        var response = await _client.GetAsync($"/notes-image-request/{brain.Id}/{pasted}");

        Assert.Equal(Png(4, 4), await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ImageRequestServesTheAttachmentResizedOnRequestAndRedirectsNodeIcons()
    {
        var brain = CreateBrain(("photo.png", Png(200, 100)));
        var attachment = brain.Attachments[0];
        var missing = Missing(brain);
        var manager = app.Services.GetRequiredService<ImageRequestManager>();
        Guid Add(ImageRequest request) => manager.AddImageRequest(ClientInfo.ClientId, request);
        // A NoteImage request carries the attachment's SourceId and Location. A ThoughtNodeIcon
        // request carries only an icon path.
        var noteImage = Add(new ImageRequest { RequestType = ImageRequestType.NoteImage, BrainId = brain.Id, SourceId = attachment.SourceId, Path = attachment.Location });
        var nodeIcon = Add(new ImageRequest { RequestType = ImageRequestType.ThoughtNodeIcon, BrainId = brain.Id, Path = "lamp.svg" });
        var missingImage = Add(new ImageRequest { RequestType = ImageRequestType.NoteImage, BrainId = brain.Id, SourceId = missing.SourceId, Path = missing.Location });

        var full = await _client.GetAsync($"/image-request/{noteImage}");
        // A trailing size asks for a resize: 200x100 with 50 becomes 50x25, with the long side
        // capped at 50 and the proportions kept.
        var resized = await _client.GetAsync($"/image-request/{noteImage}/50");
        // This separate client does not follow redirects and sends an Electron user agent so the
        // middleware admits it. That lets the test read the Location header returned for the node
        // icon, which points at /custom-icons-root.
        var noRedirects = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        noRedirects.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 Electron/39");
        var redirect = await noRedirects.GetAsync($"/image-request/{nodeIcon}");

        // The full-size response is expected to allow any origin and to keep the original 200x100
        // size.
        Assert.Equal("*", full.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal((200, 100), Size(await full.Content.ReadAsByteArrayAsync()));
        Assert.Equal("image/png", resized.Content.Headers.ContentType?.MediaType);
        Assert.Equal((50, 25), Size(await resized.Content.ReadAsByteArrayAsync()));
        Assert.Equal("/custom-icons-root/lamp.svg", redirect.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/image-request/{missingImage}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/image-request/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public void ResizeKeepsProportionsAndLeavesSmallerImagesAlone()
    {
        var manager = app.Services.GetRequiredService<ImageRequestManager>();

        // Both images are fitted within 80x80 with proportions kept. For 60x240, the factor is
        // 80/240, giving 20x80 and resized true. At 30x20 the image already fits, so the flag is
        // false and the original bytes come back.
        var tall = manager.ResizeImage(new MemoryStream(Png(60, 240)), 80, 80, out var tallResized);
        var small = manager.ResizeImage(new MemoryStream(Png(30, 20)), 80, 80, out var smallResized);

        Assert.True(tallResized);
        Assert.Equal((20, 80), Size(((MemoryStream)tall).ToArray()));
        Assert.False(smallResized);
        Assert.Equal(Png(30, 20), ((MemoryStream)small).ToArray());
    }

    /// <summary>A brain of the signed-in user whose attachments (one per file) lie in its folder.</summary>
    private BrainFile CreateBrain(params (string Name, byte[] Content)[] files)
    {
        var brain = new BrainFile { Id = Guid.NewGuid(), Name = "Files" };
        foreach (var (name, content) in files)
        {
            // Location equals the file name, so each attachment points at the file written below
            // in the brain's folder.
            brain.Attachments.Add(new Attachment
            {
                Id = Guid.NewGuid(), BrainId = brain.Id, SourceId = Guid.NewGuid(), Name = name, Location = name
            });
        }
        // The brain is saved to the same folder that its files are then written into, so the
        // routes find the attachments' files beside the saved brain.
        brain.Save(Folder(brain));
        foreach (var (name, content) in files)
            File.WriteAllBytes(Path.Combine(Folder(brain), name), content);
        return brain;
    }

    /// <summary>An attachment recorded in the brain whose file is not in its folder.</summary>
    private Attachment Missing(BrainFile brain)
    {
        var attachment = new Attachment { Id = Guid.NewGuid(), BrainId = brain.Id, SourceId = Guid.NewGuid(), Name = "gone.png", Location = "gone.png" };
        brain.Attachments.Add(attachment);
        // Saving again records the extra attachment, while no file is ever written for it.
        brain.Save(Folder(brain));
        return attachment;
    }

    /// <summary>
    /// Returns the .data/md-images folder under VulcanConfiguration's PastedNotesImagesDirectory,
    /// creating it if missing so the tests can write into it.
    /// </summary>
    private string PastedImagesFolder() => Directory.CreateDirectory(Path.Combine(
        app.Services.GetRequiredService<VulcanConfiguration>().PastedNotesImagesDirectory, ".data", "md-images")).FullName;

    /// <summary>
    /// The layout is app.Brains/&lt;signed-in user id&gt;/&lt;brain id&gt;.
    /// </summary>
    private string Folder(BrainFile brain) => Path.Combine(app.Brains, ClientInfo.UserId.ToString(), brain.Id.ToString());

    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        // A single fill colour gives each size one fixed image. The tests compare the output of
        // separate calls byte for byte and rely on that.
        bitmap.Erase(SKColors.SteelBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static (int, int) Size(byte[] image)
    {
        // Decoded only to read the width and height.
        using var bitmap = SKBitmap.Decode(image);
        return (bitmap.Width, bitmap.Height);
    }
}
