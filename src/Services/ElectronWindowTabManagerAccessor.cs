/*
 * Resolves the tab manager for the window the current circuit belongs to. It asks
 * ElectronWindowManager for it by the WindowId held in ElectronCircuitContext, and gives null
 * until that context is initialized.
 */
using Deku.Services;

namespace Dekutron.Services;

public class ElectronWindowTabManagerAccessor : IWindowTabManagerAccessor
{
    private readonly ElectronCircuitContext _circuitContext;
    private readonly ElectronWindowManager _windowManager;

    public ElectronWindowTabManagerAccessor(
        ElectronCircuitContext circuitContext, 
        ElectronWindowManager windowManager )
    {
        _circuitContext = circuitContext;
        _windowManager = windowManager;
    }

    public IWindowTabManager WindowTabManager
    {
        get
        {
            if ( !_circuitContext.IsInitialized )
            {
                return null; // Circuit not set up yet
            }
            
            // The lookup is repeated on every read, so the result follows whatever tab manager the
            // window manager holds for this window at that moment.
            return _windowManager.GetWindowTabManager(_circuitContext.WindowId);
        }
    }

    // Setter not needed - ElectronWindowManager auto-manages the TabManager
    public void SetWindowTabManager( IWindowTabManager windowTabManager ) { }
}
