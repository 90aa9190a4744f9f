/*
 * Reports the app as never packaged and remembers the window of the page that last received input.
 */
using Deku.Services.Platform;

namespace Dekutron.Services
{
    public class ElectronPlatformApp : IPlatformApp
    {
        public bool IsPackaged => false;

        private IPlatformWindow? _lastActiveWindow;
        public IPlatformWindow? LastActiveWindow => _lastActiveWindow;

        public void SetLastWindowToReceiveInput(IMainPage mainPage, string inputType)
        {
            // A null page clears the remembered window.
            _lastActiveWindow = mainPage?.Window;
        }
    }
}
