// Stand-in for the update service: answers the app's update check at the service address, on this machine, from
// the local feed named by a setting (a folder holding "latest.json", the feed the auto-updater stand-in reads).

using System.Net;
using System.Text.Json;
using LocalJsonServer;

namespace UpdateService;

/// <summary>
/// Answers a GET of the service address (with <c>?channel=NAME</c>) with the channel's latest version and the feed
/// it is downloaded from: <c>{"version": "2.1.0", "feedUrl": "file:///.../feed"}</c>, the version read from the
/// feed's latest.json; 404 while there is no such file (no release). One server per process; when the address is
/// taken, the server already there answers instead.
/// </summary>
public static class UpdateServiceServer
{
    private static bool _listening;
    private static string? _feedFolder;

    /// <summary>Starts answering at <paramref name="serviceUrl"/> from <paramref name="feedFolder"/>; does nothing when either is unset.</summary>
    public static void Start(string? serviceUrl, string? feedFolder)
    {
        if (string.IsNullOrEmpty(serviceUrl) || string.IsNullOrEmpty(feedFolder))
        {
            return;
        }
        // The latest setting wins, so a later start in the same process serves its own feed.
        _feedFolder = Path.GetFullPath(feedFolder);
        if (_listening)
        {
            return;
        }
        _listening = LocalJsonListener.Start(new Uri(serviceUrl), AnswerAsync, Log);
        if (_listening)
        {
            Log($"answers update checks at {serviceUrl} from the feed {_feedFolder}");
        }
    }

    private static async Task<byte[]?> AnswerAsync(HttpListenerRequest request)
    {
        var folder = _feedFolder!;
        var latest = Path.Combine(folder, "latest.json");
        if (!File.Exists(latest))
        {
            return null;
        }
        using var feed = JsonDocument.Parse(await File.ReadAllTextAsync(latest));
        var version = feed.RootElement.GetProperty("version").GetString();
        Log($"channel {request.QueryString["channel"]}: version {version}");
        return JsonSerializer.SerializeToUtf8Bytes(new { version, feedUrl = new Uri(folder).AbsoluteUri });
    }

    private static void Log(string message) => Console.WriteLine($"update service stand-in: {message}");
}
