/*
 * Serves files and images to the local browser client through GET routes. Downloads and image
 * requests are looked up by a temporary id registered for the current client. Brain attachments
 * are read from the blob store, and when the first read yields nothing, the controller asks a
 * light-synced attachment helper to fetch the attachment and then reads once more. Icons, favicons
 * and wallpapers come from fixed local directories, and IsPathWithinDirectory keeps request paths
 * inside them. Notes images try an attachment lookup by id, then by HTML note file name, then the
 * pasted-images folder, where the code polls briefly while a recent download may still be writing.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using TheBrain.Client;
using TheBrain.Core.Data;
using TheBrain.Core.FileSystem;
using TheBrain.Core.Model;
using TheBrain.Core.Response;
using Venus;
using VulcanShared.Model;
using VulcanShared.Util;
using MimeTypes;
using TheBrain.Sys.Logging;

namespace Dekutron.Controllers
{
    /// <summary>
    /// The empty route prefix means each action's template is the whole path from the site root,
    /// e.g. "favicon/{filename}".
    /// </summary>
    [Route("")]
    [ApiController]
    public class FileDownloadController : ControllerBase
    {
        /// <summary>
        /// A single static logger is shared by all controller instances; it is used for notes-image
        /// timing and for image-request type errors.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Controllers.FileDownloadController");

        private readonly ICoreBlobStore _coreBlobStore;
        private readonly FileDownloadManager _fileDownloadManager;
        private readonly BrainProvider _brainProvider;
        private readonly VenusConfiguration _venusConfiguration;
        private readonly ImageRequestManager _imageRequestManager;
        private readonly VulcanConfiguration _vulcanConfiguration;
        private readonly IClientLogic _clientLogic;
        private readonly VulcanClientInfo _clientInfo;
        private readonly ApplicationFilePathResolver _applicationFilePathResolver;
        private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
        private readonly LightSyncedBrainAttachmentHelper.Factory _lightSyncedBrainAttachmentHelperFactory;

        /// <summary>
        /// This is a time limit in milliseconds for the polling loops in GetNotesImageCoreAsync.
        /// Both loops check the same stopwatch, so their combined wait is also capped at 5000 ms.
        /// </summary>
        private const long MAX_WAIT_TIME = 5000; // 5 seconds

        public FileDownloadController(
            ICoreBlobStore coreBlobStore,
            FileDownloadManager fileDownloadManager,
            BrainProvider brainProvider,
            VenusConfiguration venusConfiguration,
            ImageRequestManager imageRequestManager,
            VulcanConfiguration vulcanConfiguration,
            IClientLogic clientLogic,
            VulcanClientInfo clientInfo,
            ApplicationFilePathResolver applicationFilePathResolver,
            IBrainFilePathResolverFactory brainFilePathResolverFactory,
            LightSyncedBrainAttachmentHelper.Factory lightSyncedBrainAttachmentHelperFactory)
        {
            // Every dependency is stored as given. Actions later read ClientId or UserId from
            // _clientInfo to decide which registrations and access contexts apply.
            _coreBlobStore = coreBlobStore;
            _fileDownloadManager = fileDownloadManager;
            _brainProvider = brainProvider;
            _venusConfiguration = venusConfiguration;
            _imageRequestManager = imageRequestManager;
            _vulcanConfiguration = vulcanConfiguration;
            _clientLogic = clientLogic;
            _clientInfo = clientInfo;
            _applicationFilePathResolver = applicationFilePathResolver;
            _brainFilePathResolverFactory = brainFilePathResolverFactory;
            _lightSyncedBrainAttachmentHelperFactory = lightSyncedBrainAttachmentHelperFactory;
        }

        [HttpGet("theme-wallpaper/{themeHash}")]
        public IActionResult GetThemeWallpaper(string themeHash)
        {
            // The resolver returns null when no wallpaper exists for the hash, which becomes a
            // 404.
            var imageBytes = _applicationFilePathResolver.TryReadThemeWallpaper(themeHash);
            if (imageBytes == null)
                return NotFound();

            // The response may be cached for 31536000 seconds (one year) and is marked immutable,
            // so the browser will not revalidate this URL; a different wallpaper must be requested
            // under a different themeHash.
            Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            // The content type is always PNG, whatever the bytes hold.
            return File(imageBytes, "image/png");
        }

        [HttpGet("file-display/{tempId:guid}")]
        public async Task<IActionResult> DisplayFileAsync(Guid tempId)
        {
            // Display and download share one implementation; display passes no download name, so
            // the browser shows the file inline instead of saving it.
            return await DownloadFileAsync(tempId, true);
        }

        [HttpGet("file-download/{tempId:guid}")]
        public async Task<IActionResult> DownloadFileAsync(Guid tempId)
        {
            return await DownloadFileAsync(tempId, false);
        }

        /// <summary>
        /// A registered target carries either a local path or a brain attachment, and the path is
        /// checked first. A target with neither falls through to the exception.
        /// </summary>
        private async Task<IActionResult> DownloadFileAsync(Guid tempId, bool isForDisplay)
        {
            // The lookup is keyed by ClientId as well as tempId, so an id registered for another
            // client gives 404.
            var downloadTarget = _fileDownloadManager.GetDownloadTarget(_clientInfo.ClientId, tempId);
            if (downloadTarget == null)
                return NotFound();

            if (downloadTarget.Path != null)
            {
                string name = Path.GetFileName(downloadTarget.Path);
                // The content type is chosen from the file extension alone; .log files are then
                // forced to text/plain.
                string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(name));
                if (Path.GetExtension(name).Equals(".log", StringComparison.OrdinalIgnoreCase))
                    contentType = "text/plain"; // Because of mime-type nonsense. Morons.

                // Passing the name as the third argument makes the response a download with that
                // file name; without it the file is served inline.
                return isForDisplay
                    ? PhysicalFile(downloadTarget.Path, contentType)
                    : PhysicalFile(downloadTarget.Path, contentType, name);
            }

            if (downloadTarget.Attachment != null)
            {
                // The access context for the attachment's brain is built for the current user and
                // passed to every blob read.
                var accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId,
                    downloadTarget.Attachment.BrainId, false);
                string name = downloadTarget.Attachment.Name;
                string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(name));

                // A successful read with a stream is served at once; otherwise the attachment may
                // not be downloaded yet.
                var response = await _coreBlobStore.ReadAttachmentAsync(accessContext, downloadTarget.Attachment);
                if (response.IsSuccess() && response.Stream != null)
                    return FileFromBlobResponse(response, contentType, isForDisplay ? null : name);

                // After the helper reports the attachment ready, the store is read a second time;
                // this retry checks only for a stream, not IsSuccess.
                bool isReady = await VerifyFileIsReadyAsync(accessContext, downloadTarget.Attachment);
                if (isReady)
                {
                    response = await _coreBlobStore.ReadAttachmentAsync(accessContext, downloadTarget.Attachment);
                    if (response.Stream == null)
                        return NotFound();

                    return FileFromBlobResponse(response, contentType, isForDisplay ? null : name);
                }
                else
                    return NotFound();
            }

            // The exception reaches the framework and is not turned into a 404.
            throw new Exception("Invalid download target");
        }

        /// <summary>
        /// A new helper is created for the current user on each call. A true result tells the
        /// caller to read the blob store again, and false ends the request with 404.
        /// </summary>
        private async Task<bool> VerifyFileIsReadyAsync(AccessContext accessContext, Attachment attachment)
        {
            var helper = await _lightSyncedBrainAttachmentHelperFactory.CreateAsync(
                _clientInfo.UserId,
                null);

            return await helper.BeginTakeActionOnAttachmentAsync(attachment, null, false);
        }

        /// <summary>
        /// When the blob read resolved to a file on disk, that path is served with PhysicalFile;
        /// otherwise the stream is written, and the framework disposes it afterward. A null
        /// downloadName serves the file inline.
        /// </summary>
        private IActionResult FileFromBlobResponse(BlobReadResponse response, string contentType,
            string downloadName = null)
        {
            if (response.FilePath != null)
            {
                // Served by its path, so a stream the read opened as well is closed here.
                response.Stream?.Dispose();
                return downloadName != null
                    ? PhysicalFile(response.FilePath, contentType, downloadName)
                    : PhysicalFile(response.FilePath, contentType);
            }
            return downloadName != null
                ? File(response.Stream, contentType, downloadName)
                : File(response.Stream, contentType);
        }

        [HttpGet("brain-thumb/{brainId:guid}/{userId:guid}/{dummyImageId?}")]
        public async Task<IActionResult> GetBrainThumbnailAsync(Guid brainId, Guid userId, string dummyImageId = null)
        {
            // This action is called by the browser twice for every brain it attempts to display. The first time, the
            // user should not be prompted for a password, because the user may not have requested to access this
            // brain. By returning NotFound, this behavior is easy to achieve: simply don't pass the password as an URL
            // parameter - cookies will do the trick. If cookies fail, NotFound is returned. If the user actually
            // requested to access the brain (by entering the password explicitly) then the proper thumbnail is
            // returned, because the RedirectFilter has already processed the request by that time.
            var brainInfo = await _brainProvider.TryGetBrainAsync(userId, brainId);
            // A null result means the brain is not available locally, so the thumbnail is
            // requested from the server instead.
            if (brainInfo == null)
            {
                // Brain is not checked out, try to see if we can retrieve the thumbnail from the server.
                var serverConnector = await _clientLogic.GetServerLogicConnectorAsync(userId);
                var response = await serverConnector.GetBrainThumbnailAsync(brainId);
                if (response.IsSuccess())
                    return File(response.Stream, MimeTypeMap.GetMimeType(".png"));
                return NotFound();
            }
            else
            {
                // A local brain with no thumbnail file yields 404, not a server fallback.
                var thumbnailPath = await _clientLogic.GetBrainThumbnailPathAsync(brainInfo);
                if (thumbnailPath == null)
                    return NotFound();

                string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(thumbnailPath));
                return PhysicalFile(thumbnailPath, contentType);
            }
        }

        [HttpGet("favicon/{filename}")]
        public IActionResult GetFavicon(string filename)
        {
            // The name must contain "-favicon" and must not start with a dot; e.g.
            // "site-favicon.ico" passes, while ".a-favicon" and "site.ico" return 404.
            if (filename.StartsWith(".") || !filename.Contains("-favicon"))
                return NotFound();

            string filePath = Path.Combine(_venusConfiguration.FaviconCachePath, filename);

            // Path.Combine returns filename unchanged if it is rooted, and ".." segments survive
            // Combine. The full-path check after it rejects both cases.
            if (!IsPathWithinDirectory(_venusConfiguration.FaviconCachePath, filePath))
                return NotFound();

            if (!System.IO.File.Exists(filePath))
                return NotFound();

            string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(filename));
            return PhysicalFile(filePath, contentType);
        }

        [HttpGet("stock-icons/{category}/{iconId}")]
        public IActionResult GetStockIcon(string category, string iconId)
        {
            if (category.StartsWith(".") || iconId.StartsWith("."))
                return NotFound();

            string stockIconsDir = _applicationFilePathResolver.ResolveStockIconsDir();
            // The path is built with '/' separators rather than Path.Combine; the containment
            // check below still normalizes it.
            string filePath = $"{stockIconsDir}/{category}/{iconId}";

            if (!IsPathWithinDirectory(stockIconsDir, filePath))
                return NotFound();

            if (!System.IO.File.Exists(filePath))
                return NotFound();

            // Every stock icon is served as SVG, whatever its extension.
            string contentType = "image/svg+xml";
            return PhysicalFile(filePath, contentType);
        }

        [HttpGet("custom-icons/{category}/{iconId}")]
        public IActionResult GetCustomIcon(string category, string iconId)
        {
            if (category.StartsWith(".") || iconId.StartsWith("."))
                return NotFound();

            string customIconsDir = _applicationFilePathResolver.ResolveCustomIconsDir();
            // Path.Combine joins category and iconId, so either one may add subfolders or "..".
            // IsPathWithinDirectory decides whether the result stays inside the custom icons
            // folder.
            string filePath =
                Path.Combine(customIconsDir, category, iconId);

            if (!IsPathWithinDirectory(customIconsDir, filePath))
                return NotFound();

            if (!System.IO.File.Exists(filePath))
                return NotFound();

            string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(iconId));
            return PhysicalFile(filePath, contentType);
        }

        [HttpGet("custom-icons-root/{iconId}")]
        public IActionResult GetCustomIconFromRoot(string iconId)
        {
            // Names starting with a dot or containing either separator are refused, so only a file
            // directly in the custom icons folder can be named here.
            if (iconId.StartsWith(".") || iconId.Contains('/') || iconId.Contains('\\'))
                return NotFound();

            string filePath = Path.Combine(_applicationFilePathResolver.ResolveCustomIconsDir(), iconId);

            if (!System.IO.File.Exists(filePath))
                return NotFound();

            string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(iconId));
            return PhysicalFile(filePath, contentType);
        }

        [HttpGet("notes-image-request/{brainId:guid}/{filename}")]
        public async Task<IActionResult> GetNotesImageAsync(Guid brainId, string filename)
        {
            // This wrapper adds only timing and logging. The logged result type name, e.g.
            // NotFoundResult or PhysicalFileResult, shows how the request ended.
            var sw = Stopwatch.StartNew();
            logger.Debug(LogMessage.Create($"notes-image-request start: {filename}"));
            try
            {
                var result = await GetNotesImageCoreAsync(brainId, filename);
                logger.Debug(LogMessage.Create($"notes-image-request done: {filename} -> {result.GetType().Name} in {sw.ElapsedMilliseconds}ms"));
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"notes-image-request failed: {filename} after {sw.ElapsedMilliseconds}ms: {ex}"));
                // A bare throw rethrows the same exception object and keeps its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Lookups run in this order: an attachment by the id in the file name, then an HTML note
        /// image attachment by file name, then a file in the pasted-images folder. The first source
        /// that exists decides the result.
        /// </summary>
        private async Task<IActionResult> GetNotesImageCoreAsync(Guid brainId, string filename)
        {
            var userId = _clientInfo.UserId;

            // The file name without its extension must parse as a GUID, e.g. "<guid>.png". A name
            // such as "photo.png" returns 404 before any lookup, including the pasted-images
            // fallback.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filename), out var attachmentId))
                return NotFound();

            var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId, false);
            // A user with no access to the brain gets 404, the same result as a missing image.
            if (accessContext.AccessType == AccessType.None)
                return NotFound();

            Attachment attachment = await _brainProvider.GetAttachmentForImageRequestAsync(userId, brainId, attachmentId);
            // The content type comes from the requested file name, not from the attachment's
            // stored name.
            string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(filename));
            if (attachment != null)
            {
                // Image is stored as attachment.

                var response = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                if (response.IsSuccess() && response.Stream != null)
                    return FileFromBlobResponse(response, contentType);

                // Image is in the Brain but not yet downloaded. Download it.

                bool isReady = await VerifyFileIsReadyAsync(accessContext, attachment);
                if (isReady)
                {
                    response = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                    if (response.IsSuccess() && response.Stream != null)
                        return FileFromBlobResponse(response, contentType);
                }

                // Brain synchronization error?
                return NotFound();
            }

            {
                // Maybe it's HTML note image and the attachment has been deleted already.

                attachment = await _brainProvider.GetAttachmentForHtmlNoteImageRequestAsync(userId, brainId, filename);
                // This is reached only when the id lookup found no attachment; a match here
                // follows the same read, fetch and reread steps.
                if (attachment != null)
                {
                    var response = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                    if (response.IsSuccess() && response.Stream != null)
                        return FileFromBlobResponse(response, contentType);
                    bool isReady = await VerifyFileIsReadyAsync(accessContext, attachment);
                    if (isReady)
                    {
                        response = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                        if (response.IsSuccess() && response.Stream != null)
                            return FileFromBlobResponse(response, contentType);
                    }

                    return NotFound();
                }
            }

            // Not an attachment.
            // Is it a Pasted Notes Image? If there's a backlog of image downloads then there
            // may be a delay in the pasted image being processed.
            string imagesDir = _vulcanConfiguration.PastedNotesImagesDirectory + "/.data/md-images/";
            // imagesDir ends with '/', so the file name is appended as a direct child. The check
            // below rejects names whose ".." segments would leave that folder.
            string path = imagesDir + filename;
            if (!IsPathWithinDirectory(imagesDir, path))
                return NotFound();
            // Waiting happens only if an image download started within the last 30 seconds; e.g.
            // 12 s ago means polling, while 45 s ago means one existence check.
            bool wasPasted = (DateTime.UtcNow - FileManager.LastImageDownloadStartTime).TotalSeconds < 30;
            if (wasPasted)
            {
                // Polite wait-for-completion
                var stopWatch = Stopwatch.StartNew();
                // The first loop polls every 100 ms until the file exists and is non-empty, or the
                // 5000 ms limit passes.
                while ((!System.IO.File.Exists(path) || new FileInfo(path).Length == 0) &&
                       stopWatch.ElapsedMilliseconds < MAX_WAIT_TIME)
                {
                    await Task.Delay(100);
                }

                // A file that exists but is still empty when time runs out goes on to the lock
                // check instead of returning 404.
                if (!System.IO.File.Exists(path))
                    return NotFound();

                // The second loop uses the time left on the same stopwatch. If the file still
                // cannot be opened when time runs out, the code falls through to the final
                // existence check.
                while (stopWatch.ElapsedMilliseconds < MAX_WAIT_TIME)
                {
                    try
                    {
                        // PhysicalFile opens the file only when the response is written, so it is
                        // opened here once to see whether the writer still holds it.
                        using (System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                        return PhysicalFile(path, contentType);
                    }
                    catch (IOException)
                    {
                        // An IOException here is taken to mean another process still holds the
                        // file, so the loop retries after 100 ms.
                        await Task.Delay(100);
                    }
                }
            }

            // This serves the file if it exists, even when the wait ended without a successful
            // open.
            return System.IO.File.Exists(path) ? PhysicalFile(path, contentType) : NotFound();
        }

        /// <summary>
        /// Both paths are made absolute, so "." and ".." segments are resolved before comparing. An
        /// empty or null base means the current directory.
        /// </summary>
        private static bool IsPathWithinDirectory(string baseDir, string filePath)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling folder with a longer name from matching; e.g.
            // base "/icons" must not accept "/icons-old/x.png".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
                fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            // The comparison ignores case, so a path differing from the base only in letter case
            // still counts as inside.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        [HttpGet("image-request/{tempId:guid}/{size:int?}")]
        public async Task<IActionResult> GetImageAsync(Guid tempId, int? size)
        {
            // Requests are looked up per client; a null result means the id was never registered
            // for this client.
            var imageRequestInfo = _imageRequestManager.GetImageRequest(_clientInfo.ClientId, tempId);
            if (imageRequestInfo == null)
                return NotFound();

            // Node icon requests do not read an attachment here; the manager supplies a URL, and
            // the browser is redirected to it.
            if (imageRequestInfo.Value.RequestType is ImageRequestType.GraphNodeIcon
                or ImageRequestType.ThoughtNodeIcon)
            {
                // Node Icon image request - redirect to either custom icon or thumbnail (i.e. node's link target).
                return Redirect(_imageRequestManager.GetRedirectTarget(imageRequestInfo.Value));
            }

            if (imageRequestInfo.Value.RequestType == ImageRequestType.Empty)
            {
                logger.Error(
                    LogMessage.Create(
                        $"ImageRequestType.Empty encountered for ImageRequest '{tempId}'. This can happen if Thought is retrieved from BrainContext and BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance is not called before displaying."));
                return NotFound();
            }

            // Only note images, note icon images and wallpaper images go on to the attachment
            // lookup; every other type is logged and answered with 404.
            if (imageRequestInfo.Value.RequestType is not (ImageRequestType.NoteImage
                or ImageRequestType.NoteIconImage
                or ImageRequestType.WallpaperImage))
            {
                logger.Error(
                    LogMessage.Create(
                        $"ImageRequestType.Empty encountered for ImageRequest '{tempId}'. This can happen if Thought is retrieved from BrainContext and BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance is not called before displaying."));
                return NotFound();
            }

            // BrainId and SourceId are taken with .Value, so a request registered without them
            // throws InvalidOperationException instead of returning 404.
            var accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId,
                imageRequestInfo.Value.BrainId!.Value, false);

            Attachment attachment;
            // Note icons use a dedicated lookup; if the icon is a URL rather than an attachment,
            // it returns null, which leads to 404.
            if (imageRequestInfo.Value.RequestType == ImageRequestType.NoteIconImage)
            {
                // Icon can be represented either as an image attachment or as a URL. Check if the source image is an attachment.
                attachment = await _brainProvider.GetIconAttachmentForImageRequestAsync(_clientInfo.UserId,
                    imageRequestInfo.Value.BrainId!.Value, imageRequestInfo.Value.SourceId!.Value);
            }
            else
            {
                attachment = await _brainProvider.GetAttachmentForImageRequestAsync(_clientInfo.UserId,
                    imageRequestInfo.Value.BrainId!.Value, imageRequestInfo.Value.SourceId!.Value,
                    imageRequestInfo.Value.Path);
            }

            if (attachment != null)
            {
                // Unlike notes images, the content type is derived from the attachment's stored
                // name.
                string extension = Path.GetExtension(attachment.Name);
                string contentType = MimeTypeMap.GetMimeType(extension);
                var response = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                if (response.IsSuccess() && response.Stream != null)
                {
                    // The wildcard CORS header lets pages from any origin read the image response.
                    Response.Headers.Append("Access-Control-Allow-Origin", "*");
                    if (size.HasValue)
                    {
                        // The image is resized within a size×size square, and the resized stream
                        // is served with the original content type.
                        var newStream = _imageRequestManager.ResizeImage(response.Stream,
                            size.Value, size.Value, out var didResizeImage);
                        return File(newStream, contentType);
                    }

                    return FileFromBlobResponse(response, contentType);
                }
                else
                {
                    // Image is in the Brain but not yet downloaded. Download it.
                    bool isReady = await VerifyFileIsReadyAsync(accessContext, attachment);
                    // As with the first read, a resize is applied only on success; a ready
                    // attachment that still fails to read falls through to the final 404.
                    if (isReady)
                    {
                        response = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                        if (response.IsSuccess() && response.Stream != null)
                        {
                            Response.Headers.Append("Access-Control-Allow-Origin", "*");
                            if (size.HasValue)
                            {
                                var newStream = _imageRequestManager.ResizeImage(response.Stream,
                                    size.Value, size.Value, out var didResizeImage);
                                return File(newStream, contentType);
                            }

                            return FileFromBlobResponse(response, contentType);
                        }
                    }
                    else
                    {
                        // Brain synchronization error?
                        return NotFound();
                    }
                }
            }
            else
            {
                return NotFound();
            }

            // This is reached when the helper reported the attachment ready but the second read
            // still returned no usable stream.
            return NotFound();
        }
    }
}
