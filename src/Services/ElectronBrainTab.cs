/*
 * Holds the state of one tab in an Electron window: user, brain, display name and icon, an
 * optional custom route, and flags derived from these ids that tell which kind of page the tab
 * shows.
 */
using Deku.Services;
using TheBrain.Client;
using TheBrain.Core;

namespace Dekutron.Services;

public class ElectronBrainTab : IBrainTab
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
    public bool IsRemoteBrain { get; set; }
    public bool IsBrainBox => UserMetaBrainHelper.IsUserMetaBrainId(BrainId, UserId);
    /// <summary>
    /// True only when no brain is set and CustomRoute is null or empty; a tab with a custom route
    /// is never the brains list.
    /// </summary>
    public bool IsBrainsListPageTab => BrainId == Guid.Empty && string.IsNullOrEmpty( CustomRoute );
    public string CustomRoute { get; set; }
    public string BrainIconSrc { get; set; } = "";
    public string BrainName { get; set; } = "";
    public TabState TabState { get; init; } = new TabState();
}
