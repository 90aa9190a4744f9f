// Stand-in for the kill-switch rules server: serves the local rules file named by a setting at the rules address
// the app fetches, on this machine.

using System.Net;

namespace KillSwitchRules;

/// <summary>
/// Answers a GET of the rules address with the rules file as it is on disk (the JSON array the kill-switch client
/// reads), and 404 while there is no such file. One server per process; when the address is taken, the server
/// already there answers instead.
/// </summary>
public static class KillSwitchRulesServer
{
    private static HttpListener? _listener;
    private static string? _rulesFile;

    /// <summary>Starts serving <paramref name="rulesFile"/> at <paramref name="rulesUrl"/>; does nothing when either is unset.</summary>
    public static void Start(string? rulesUrl, string? rulesFile)
    {
        if (string.IsNullOrEmpty(rulesUrl) || string.IsNullOrEmpty(rulesFile))
        {
            return;
        }
        // The latest setting wins, so a later start in the same process serves its own file.
        _rulesFile = rulesFile;
        if (_listener != null)
        {
            return;
        }

        var url = new Uri(rulesUrl);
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
        Log($"serves {rulesFile} at {rulesUrl}");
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
                var file = _rulesFile;
                if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != path || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    continue;
                }
                var body = await File.ReadAllBytesAsync(file);
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex)
            {
                Log($"a request failed: {ex.Message}");
            }
            finally
            {
                response.Close();
            }
        }
    }

    private static void Log(string message) => Console.WriteLine($"kill-switch rules stand-in: {message}");
}
