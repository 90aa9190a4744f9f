/*
 * Checks two host-side helpers directly, without going through a page. One is
 * HostHookHelper.CallAsync on a channel that nothing serves, and the other is
 * ElectronNativeClipboard's round trips of text, images and a custom format. RecordingLogger keeps
 * each message prefixed with its level, so the failure line can be matched by prefix.
 */
using Dekutron.Services;
using SkiaSharp;
using TheBrain.Sys.Logging;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class HostHookTests
{
    private sealed class RecordingLogger : ILogger
    {
        public List<string> Lines { get; } = [];
        public void Debug(LogMessage message, int code = 0) => Lines.Add("DEBUG " + message);
        public void Info(LogMessage message, int code = 0) => Lines.Add("INFO " + message);
        public void Warn(LogMessage message, int code = 0) => Lines.Add("WARN " + message);
        public void Error(LogMessage message, int code = 0) => Lines.Add("ERROR " + message);
    }

    private sealed class Reply
    {
        public bool Success { get; set; }
    }

    [Fact]
    public async Task ChannelTheHostDoesNotServeGivesNullAndIsLogged()
    {
        var logger = new RecordingLogger();

        // The call fails, and the expected outcome is a null reply plus an ERROR line naming the
        // channel, with no exception reaching the caller.
        var reply = await HostHookHelper.CallAsync<Reply>("no-such-channel", logger, "x");

        Assert.Null(reply);
        Assert.Contains(logger.Lines, line => line.StartsWith("ERROR HostHook 'no-such-channel' failed"));
    }

    [Fact]
    public void LinuxClipboardRoundTripsTextImageAndCustomFormat()
    {
        var clipboard = new ElectronNativeClipboard();

        Assert.True(clipboard.SetText("hello"));
        Assert.Equal("hello", clipboard.GetText());

        using var bitmap = new SKBitmap(3, 2);
        bitmap.Erase(SKColors.Red);
        using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        Assert.True(clipboard.SetImageFromBytes(png.ToArray()));
        Assert.True(clipboard.HasImage());
        // The image read back is decoded and sampled. A matching 3x2 size and a red pixel show
        // that the PNG survived the round trip.
        using var image = SKBitmap.Decode(clipboard.GetImage());
        Assert.Equal((3, 2), (image.Width, image.Height));
        Assert.Equal(SKColors.Red, image.GetPixel(1, 1));

        // Setting every format at once should keep the plain text readable alongside the custom
        // format's bytes.
        Assert.True(clipboard.SetAllFormats("plain", "<b>rich</b>", "application/x-thought", [1, 2, 3]));
        Assert.True(clipboard.ContainsFormat("application/x-thought"));
        Assert.Equal([1, 2, 3], clipboard.GetData("application/x-thought"));
        Assert.Equal("plain", clipboard.GetText());

        // After Clear, both the text and the custom format should be gone.
        Assert.True(clipboard.Clear());
        Assert.True(string.IsNullOrEmpty(clipboard.GetText()));
        Assert.False(clipboard.ContainsFormat("application/x-thought"));
    }
}
