/*
 * A two-call contract for switching the window into full-screen mode and back out of it.
 */
namespace Venus.Services;

public interface IFullscreenService
{
    void EnterFullScreen();
    void ExitFullScreen();
}
