// Stand-in for the update service: answers the app's update check at the service address, on this machine, from
// the local feed named by a setting (a folder holding "latest.json", the feed the auto-updater stand-in reads).

using System.Net;
using System.Text.Json;

namespace UpdateService;

/// <summary>
/// Answers a GET of the service address (with <c>?channel=NAME</c>) with the channel's latest version and the feed
/// it is downloaded from: <c>{"version": "2.1.0", "feedUrl": "file:///.../feed"}</c>, the version read from the
/// feed's latest.json; 404 while there is no such file (no release). One server per process; when the address is
/// taken, the server already there answers instead.
/// </summary>
public static class UpdateServiceServer
{
    private static HttpListener? _listener;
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
        if (_listener != null)
        {
            return;
        }

        var url = new Uri(serviceUrl);
        var listener = new HttpListener();
        listener.Prefixes.Add($"{url.Scheme}://{url.Authority}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            Log($"{url.Authority} is taken ({ex.Message}); the server there answers");
            return;
        }
        _listener = listener;
        Log($"answers update checks at {serviceUrl} from the feed {_feedFolder}");
        _ = ServeAsync(listener, url.AbsolutePath);
    }

    private static async Task ServeAsync(HttpListener listener, string path)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var response = context.Response;
            try
            {
                var folder = _feedFolder!;
                var latest = Path.Combine(folder, "latest.json");
                if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != path || !File.Exists(latest))
                {
                    response.StatusCode = 404;
                    continue;
                }
                using var feed = JsonDocument.Parse(await File.ReadAllTextAsync(latest));
                var version = feed.RootElement.GetProperty("version").GetString();
                Log($"channel {context.Request.QueryString["channel"]}: version {version}");
                var body = JsonSerializer.SerializeToUtf8Bytes(new { version, feedUrl = new Uri(folder).AbsoluteUri });
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex)
            {
                Log($"a request failed: {ex.Message}");
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }

    private static void Log(string message) => Console.WriteLine($"update service stand-in: {message}");
}
