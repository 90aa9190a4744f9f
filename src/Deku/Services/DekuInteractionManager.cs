using VulcanShared;

namespace Deku.Services;

/// <summary>The interaction manager of this app: also knows the tab a command was aimed at.</summary>
public class DekuInteractionManager : VulcanInteractionManager
{
    public DekuInteractionManager(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    /// <summary>The tab a tab-bar command (e.g. from the tab's context menu) acts on.</summary>
    public IBrainTab? TargetTab { get; set; }
}
