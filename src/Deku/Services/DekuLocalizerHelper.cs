using VulcanShared;

namespace Deku.Services;

/// <summary>Localization helper of the desktop app.</summary>
public class DekuLocalizerHelper : ILocalizerHelper
{
}
