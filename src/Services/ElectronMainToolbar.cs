/*
 * Forwards toolbar back and forward commands to the circuit's page history. Each move is checked
 * first, so a press at either end of the history does nothing.
 */
using Deku.Services;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>The container's back/forward toolbar actions, over the circuit's page history.</summary>
public class ElectronMainToolbar : IDekuMainToolbar
{
    private readonly PageHistory _pageHistory;

    public ElectronMainToolbar(PageHistory pageHistory)
    {
        _pageHistory = pageHistory;
    }

    public void GoBack()
    {
        if (_pageHistory.CanGoBack())
        {
            _pageHistory.GoBack();
        }
    }

    public void GoForward()
    {
        if (_pageHistory.CanGoForward())
        {
            _pageHistory.GoForward();
        }
    }
}
