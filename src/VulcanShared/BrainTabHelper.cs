using System.Web;
using Deku.Services;
using TheBrain.Client;
using TheBrain.Core.Model;
using TheBrain.Sys;
using VulcanShared.Controls;
using VulcanShared.Model;

namespace VulcanShared;

/// <summary>What a window's tab manager needs to create a tab.</summary>
public class BrainTabCreateInfo
{
    public Guid TabId { get; set; } = Guid.NewGuid();
    public Guid ActiveThoughtId { get; set; }
    public List<BrainSetting>? TabBrainSettingsOverrides { get; set; }
    public bool SkipAutoIndexOnLoad { get; set; }
    public string? ThoughtName { get; set; }
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
    public string BrainIconSrc { get; set; } = "";
    public string BrainName { get; set; } = "";
    public bool IsRemoteBrain { get; set; }
    public string? CustomRoute { get; set; }
}

/// <summary>Routes and creation data of brain tabs.</summary>
public static class BrainTabHelper
{
    private const string LoadingPath = "/loading";

    /// <summary>
    /// Reduces a navigation string to the app route it targets: an absolute URL becomes its path and query, and a
    /// loading-page URL becomes the route it carries.
    /// </summary>
    public static string ExtractTargetRoute(string? route)
    {
        if (string.IsNullOrEmpty(route))
            return "";

        if (Uri.TryCreate(route, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            route = uri.PathAndQuery;

        var queryStart = route.IndexOf('?');
        var path = queryStart < 0 ? route : route[..queryStart];
        if (path == LoadingPath || path == "/")
        {
            var target = queryStart < 0 ? null : HttpUtility.ParseQueryString(route[queryStart..])["route"];
            if (!string.IsNullOrEmpty(target))
                return ExtractTargetRoute(HttpUtility.UrlDecode(target));
            return path == LoadingPath ? "" : route;
        }

        return route;
    }

    public static BrainTabCreateInfo CreateBrainsListTabInfo(Guid userId, ILocalizer localizer) => new()
    {
        UserId = userId,
        BrainName = localizer["Button.NewTab"],
        BrainIconSrc = TheBrainLogoIcon.GetAddress(hasStrike: false, forElectron: true)
    };

    /// <summary>Info for a brain that is not available locally: only its id is known.</summary>
    public static BrainTabCreateInfo CreateBrainTabInfoWithBrainIdOnly(Guid brainId, Guid thoughtId, Guid userId, ILocalizer localizer,
        string? customRoute = null) => new()
    {
        UserId = userId,
        BrainId = brainId,
        ActiveThoughtId = thoughtId,
        BrainName = localizer["Button.NewTab"],
        BrainIconSrc = TheBrainLogoIcon.GetAddress(hasStrike: false, forElectron: true),
        CustomRoute = customRoute
    };

    /// <summary>Info for a tab of <paramref name="brain"/>; a null brain gives a new-tab info with no brain id.</summary>
    public static Task<BrainTabCreateInfo> CreateBrainTabInfoAsync(ExtendedBrainInfo? brain, Guid activeThoughtId, Guid userId,
        BrainIconManager brainIconManager, BrainProvider brainProvider, Guid clientId, ILocalizer localizer,
        bool skipAutoIndexOnLoad = false, List<BrainSetting>? tabBrainSettingsOverrides = null, string? customRoute = null)
    {
        var info = brain == null
            ? CreateBrainsListTabInfo(userId, localizer)
            : new BrainTabCreateInfo
            {
                UserId = userId,
                BrainId = brain.Id,
                BrainName = brain.Name,
                BrainIconSrc = brainIconManager.GetBrainThumbnailPath(brain.Id, userId),
                IsRemoteBrain = brain.BrainStatus == BrainStatus.Remote
            };
        info.ActiveThoughtId = activeThoughtId;
        info.SkipAutoIndexOnLoad = skipAutoIndexOnLoad;
        info.TabBrainSettingsOverrides = tabBrainSettingsOverrides;
        info.CustomRoute = customRoute;
        return Task.FromResult(info);
    }

    public static string GetRouteForTab(IBrainTab tab)
        => GetRouteForTab(tab.BrainId, tab.TabState.ActiveThoughtId, tab.UserId, tab.IsRemoteBrain, tab.IsBrainBox, tab.CustomRoute,
            tab.TabState.FocusedId);

    /// <summary>The route that shows a tab: its custom route, the brains list, or the brain (and thought, and focus).</summary>
    public static string GetRouteForTab(Guid brainId, Guid activeThoughtId, Guid userId, bool isRemote, bool isBrainBox,
        string? customRoute, Guid? focusedId = null)
    {
        if (!string.IsNullOrEmpty(customRoute))
            return customRoute;
        if (brainId == Guid.Empty)
            return "/brains";

        var route = Utils.GetBrainRoute(brainId, activeThoughtId, userId: userId, isRemote: isRemote, isBb: isBrainBox);
        if (route.StartsWith("/brain/") && activeThoughtId != Guid.Empty && focusedId is { } focused && focused != Guid.Empty && focused != activeThoughtId)
            route += $"/focus/{focused}";
        return route;
    }

    /// <summary>
    /// The loading page URL that opens <paramref name="route"/>. The route is encoded twice, because the loading
    /// page decodes its already decoded <c>route</c> query value once more.
    /// </summary>
    public static string GetLoadingPageUrl(string? route)
        => string.IsNullOrEmpty(route)
            ? LoadingPath
            : $"{LoadingPath}?route={Uri.EscapeDataString(Uri.EscapeDataString(route))}";
}
