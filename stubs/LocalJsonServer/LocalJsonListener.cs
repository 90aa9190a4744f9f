// The HTTP listener of the local server stand-ins (stubs/KillSwitchRules, stubs/UpdateService): each answers GETs
// of its one address on this machine with the JSON its own answer gives.

using System.Net;

namespace LocalJsonServer;

public static class LocalJsonListener
{
    /// <summary>
    /// Listens at the address's host and port and answers a GET of its path with the bytes
    /// <paramref name="answer"/> gives for the request, as JSON; 404 for other requests or when the answer is null,
    /// 500 when it fails. False when the address is taken (the server already there answers instead).
    /// </summary>
    public static bool Start(Uri address, Func<HttpListenerRequest, Task<byte[]?>> answer, Action<string> log)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"{address.Scheme}://{address.Authority}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            log($"{address.Authority} is taken ({ex.Message}); the server there answers");
            return false;
        }
        _ = ServeAsync(listener, address.AbsolutePath, answer, log);
        return true;
    }

    private static async Task ServeAsync(HttpListener listener, string path, Func<HttpListenerRequest, Task<byte[]?>> answer, Action<string> log)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var response = context.Response;
            try
            {
                var body = context.Request.HttpMethod == "GET" && context.Request.Url?.AbsolutePath == path
                    ? await answer(context.Request)
                    : null;
                if (body == null)
                {
                    response.StatusCode = 404;
                    continue;
                }
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex)
            {
                log($"a request failed: {ex.Message}");
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}
