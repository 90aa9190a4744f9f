using System.Collections.Concurrent;
using SkiaSharp;
using TheBrain.Core.Model;

namespace VulcanShared.Util;

/// <summary>Temporary ids under which a client's images are served at /image-request, and the resizing of those images.</summary>
public class ImageRequestManager
{
    private readonly ConcurrentDictionary<(Guid ClientId, Guid TempId), ImageRequest> _requests = new();

    /// <summary>Registers an image request and returns the temporary id to request it by.</summary>
    public Guid AddImageRequest(Guid clientId, ImageRequest request)
    {
        var tempId = Guid.NewGuid();
        _requests[(clientId, tempId)] = request;
        return tempId;
    }

    public ImageRequest? GetImageRequest(Guid clientId, Guid tempId) =>
        _requests.TryGetValue((clientId, tempId), out var request) ? request : null;

    /// <summary>Where a node icon is served from: an address or site path as given, otherwise the custom icon of that name.</summary>
    public string GetRedirectTarget(ImageRequest request)
    {
        if (!string.IsNullOrEmpty(request.Path))
        {
            return request.Path.StartsWith('/') || Uri.IsWellFormedUriString(request.Path, UriKind.Absolute)
                ? request.Path
                : $"/custom-icons-root/{Uri.EscapeDataString(request.Path)}";
        }
        throw new ArgumentException("The image request names no icon.", nameof(request));
    }

    /// <summary>
    /// Scales the image down to fit <paramref name="width"/> x <paramref name="height"/>, keeping its
    /// proportions and format. A smaller image, or one that cannot be decoded, comes back unchanged.
    /// </summary>
    public Stream ResizeImage(Stream source, int width, int height, out bool didResize)
    {
        didResize = false;
        var input = new MemoryStream();
        source.CopyTo(input);
        input.Position = 0;

        using var codec = SKCodec.Create(new MemoryStream(input.ToArray()));
        if (codec == null || width <= 0 || height <= 0)
            return input;

        var info = codec.Info;
        var scale = Math.Min((double)width / info.Width, (double)height / info.Height);
        if (scale >= 1)
            return input;

        using var bitmap = SKBitmap.Decode(codec);
        var target = new SKImageInfo(Math.Max(1, (int)(info.Width * scale)), Math.Max(1, (int)(info.Height * scale)));
        using var resized = bitmap?.Resize(target, new SKSamplingOptions(SKCubicResampler.Mitchell));
        if (resized == null)
            return input;

        var format = codec.EncodedFormat is SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Webp
            ? codec.EncodedFormat
            : SKEncodedImageFormat.Png;
        using var data = resized.Encode(format, 90);
        didResize = true;
        input.Dispose();
        return new MemoryStream(data.ToArray());
    }
}
