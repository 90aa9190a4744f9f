namespace TheBrain.Client;

/// <summary>Client-side routing helper.</summary>
public static class Utils
{
    /// <summary>
    /// Route of a brain page: "/brains" for no brain, "/brainbox" for the BrainBox, otherwise
    /// "/brain/{brainId}[/{thoughtId}]" or "/brain/{brainId}/event/{calendarEventId}". The other ids
    /// go into the query string when set.
    /// </summary>
    public static string GetBrainRoute(Guid brainId, Guid thoughtId = default, Guid decisionId = default,
        Guid attachmentId = default, Guid annotationId = default, Guid userId = default, bool isRemote = false,
        bool isBb = false, Guid calendarEventId = default)
    {
        if (brainId == Guid.Empty)
            return "/brains";
        if (isBb)
            return "/brainbox";

        // Remote brains open in the same brain page; the page loads them through the brain provider.
        var route = $"/brain/{brainId}";
        if (calendarEventId != Guid.Empty)
            return $"{route}/event/{calendarEventId}";
        if (thoughtId != Guid.Empty)
            route += $"/{thoughtId}";

        var query = new List<string>();
        if (decisionId != Guid.Empty) query.Add($"decisionId={decisionId}");
        if (attachmentId != Guid.Empty) query.Add($"attachmentId={attachmentId}");
        if (annotationId != Guid.Empty) query.Add($"annotationId={annotationId}");
        if (userId != Guid.Empty) query.Add($"userId={userId}");
        return query.Count == 0 ? route : route + "?" + string.Join("&", query);
    }
}
