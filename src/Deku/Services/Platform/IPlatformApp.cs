/*
 * Platform app state: packaging, the last active window, and which page last received input.
 */
namespace Deku.Services.Platform;

public interface IPlatformApp
{
    bool IsPackaged { get; }
    IPlatformWindow? LastActiveWindow { get; }
    void SetLastWindowToReceiveInput(IMainPage mainPage, string inputType);
}
