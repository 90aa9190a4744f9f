using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>
/// The native menu's window commands: "MainMenu.File.NewWindow" opens a window on the brains list,
/// "MainMenu.File.CloseWindow" closes this window as its close button does, and "MainMenu.File.Exit" quits the app
/// (the window manager saves every window's layout first, then closes them all).
/// </summary>
public class WindowCommand : VulcanCommandBaseFullyAsync
{
    public const string NewWindowId = "MainMenu.File.NewWindow";
    public const string CloseWindowId = "MainMenu.File.CloseWindow";
    public const string ExitId = "MainMenu.File.Exit";

    private readonly string _id;

    public WindowCommand(VulcanInteractionManager interactionManager, string id) : base(interactionManager)
    {
        _id = id;
    }

    protected override Task ExecuteAsync()
    {
        var services = InteractionManager.ServiceProvider;
        var windows = services.GetRequiredService<IWindowManager>();
        return _id switch
        {
            NewWindowId => windows.CreateNewWindowAsync(null, null, null, null, null),
            CloseWindowId => services.GetRequiredService<IWindowControlActionService>().CloseAsync(services.GetRequiredService<ICircuitContext>().WindowId),
            _ => windows.CloseAllWindowsAndExitAsync()
        };
    }
}
