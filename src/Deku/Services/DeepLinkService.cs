namespace Deku.Services;

/// <summary>Turns a deep-link URL into the app route it opens.</summary>
public interface IDeepLinkService
{
    /// <summary>The route for the link (e.g. "/brain/{brainId}/{thoughtId}", "/new-note"), or "" when it names none.</summary>
    Task<string> ParseDeepLinkUriAsync(Uri uri);
}

/// <summary>
/// Reads links of the form <c>brain://brain/{brainId}[/{thoughtId}]</c> (any scheme, or an http link whose path
/// holds <c>/brain/{brainId}[/{thoughtId}]</c>) and <c>brain://new-note</c>.
/// </summary>
public class DeepLinkService : IDeepLinkService
{
    public Task<string> ParseDeepLinkUriAsync(Uri uri)
    {
        var (brainId, thoughtId, isNewNote) = Parse(uri);
        if (isNewNote) return Task.FromResult("/new-note");
        if (brainId == Guid.Empty) return Task.FromResult("");
        return Task.FromResult(thoughtId == Guid.Empty ? $"/brain/{brainId}" : $"/brain/{brainId}/{thoughtId}");
    }

    /// <summary>The brain and thought a link names (Guid.Empty when absent) and whether it asks for a new note.</summary>
    public static (Guid BrainId, Guid ThoughtId, bool IsNewNote) Parse(Uri uri)
    {
        var segments = new List<string>();
        if (!uri.IsFile && !string.IsNullOrEmpty(uri.Host) && !uri.Scheme.StartsWith("http")) segments.Add(uri.Host);
        segments.AddRange(uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));

        if (segments.Any(s => s.Equals("new-note", StringComparison.OrdinalIgnoreCase)))
            return (Guid.Empty, Guid.Empty, true);

        var start = segments.FindIndex(s => s.Equals("brain", StringComparison.OrdinalIgnoreCase));
        var ids = segments.Skip(start + 1).Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty).ToList();
        var brainId = ids.Count > 0 ? ids[0] : Guid.Empty;
        var thoughtId = ids.Count > 1 && brainId != Guid.Empty ? ids[1] : Guid.Empty;
        return (brainId, thoughtId, false);
    }
}
