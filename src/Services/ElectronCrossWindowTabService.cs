using Deku.Services;

namespace Dekutron.Services;

/// <summary>
/// Per-circuit service for moving tabs between windows. The interface has no members yet; the move
/// itself runs through ElectronWindowTabManager and ElectronGlobalWebViewPoolManager.
/// </summary>
public class ElectronCrossWindowTabService : ICrossWindowTabService
{
}
