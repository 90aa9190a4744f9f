using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Services;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Core;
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
            // The window manager's default start route "/" is the loading page itself: the view would never leave it.
            NewWindowId => windows.CreateNewWindowAsync(null, null, null, null, "/brains"),
            CloseWindowId => services.GetRequiredService<IWindowControlActionService>().CloseAsync(services.GetRequiredService<ICircuitContext>().WindowId),
            _ => windows.CloseAllWindowsAndExitAsync()
        };
    }
}

/// <summary>
/// The native menu's tab commands on this window's tabs: "MainMenu.File.NewTab" and "MainMenu.File.OpenBrainsTab" open
/// a brains tab (as the toolbar's + does), "MainMenu.File.PreviousTab" and "MainMenu.File.NextTab" activate the
/// neighbour of the active tab (the last and the first tab are neighbours), "MainMenu.File.DuplicateTab" opens a new
/// tab on the active tab's route and "MainMenu.File.MoveTabToNewWindow" pops the active tab out into a new window.
/// </summary>
public class TabCommand : VulcanCommandBaseFullyAsync
{
    public const string NewTabId = "MainMenu.File.NewTab";
    public const string OpenBrainsTabId = "MainMenu.File.OpenBrainsTab";
    public const string PreviousTabId = "MainMenu.File.PreviousTab";
    public const string NextTabId = "MainMenu.File.NextTab";
    public const string DuplicateTabId = "MainMenu.File.DuplicateTab";
    public const string MoveTabToNewWindowId = "MainMenu.File.MoveTabToNewWindow";

    private readonly string _id;

    public TabCommand(VulcanInteractionManager interactionManager, string id) : base(interactionManager)
    {
        _id = id;
    }

    private ElectronWindowTabManager? Tabs =>
        InteractionManager.ServiceProvider.GetService<IWindowTabManagerAccessor>()?.WindowTabManager as ElectronWindowTabManager;

    public override Task<bool> CanExecuteAsync() =>
        Task.FromResult(Tabs is { } tabs && (_id is NewTabId or OpenBrainsTabId || tabs.GetActiveTab() != null));

    protected override async Task ExecuteAsync()
    {
        var tabs = Tabs!;
        var tab = tabs.GetActiveTab()!;
        switch (_id)
        {
            case PreviousTabId or NextTabId:
                var index = tabs.Tabs.ToList().IndexOf(tab) + (_id == NextTabId ? 1 : tabs.Tabs.Count - 1);
                await tabs.ActivateTabAsync(tabs.Tabs[index % tabs.Tabs.Count]);
                break;
            // The brains list would replace itself rather than open beside itself.
            case DuplicateTabId when tab.IsBrainsListPageTab:
                await tabs.CreateBrainsTabAsync(activateTab: true);
                break;
            case DuplicateTabId:
                await tabs.NavigateAndUpdateTabsAsync(BrainTabHelper.GetRouteForTab(tab), forceUseCurrentTab: false, activateTab: true);
                break;
            case MoveTabToNewWindowId:
                // The new window opens a little below and right of this one, at this one's size.
                var (x, y, _, _) = await tabs.GetCurrentWindowFullBoundsAsync();
                await InteractionManager.ServiceProvider.GetRequiredService<ICrossWindowTabService>().PopOutTabAsync(tab.Id, tabs.WindowId, x + 30, y + 30);
                break;
            default:
                await tabs.CreateBrainsTabAsync(activateTab: true);
                break;
        }
    }
}

/// <summary>
/// The native menu's help, view and debug commands on the desktop app: "MainMenu.Help.CheckForUpdate" checks for an
/// update as the user asked for it, "MainMenu.Help.ShowVenusDemoPage" turns this tab to the controls demo,
/// "MainMenu.Help.OpenLogDirectory" opens the log folder with the desktop's file opener, "View.AlwaysOnTop" toggles
/// the focused window's always-on-top (checked while it is on), "MainMenu.Debug.OpenMainWindowDevTools" opens the
/// focused window's dev tools and "MainMenu.Debug.OpenActiveTabDevTools" its active tab's, while they are unlocked.
/// </summary>
public class DesktopCommand : VulcanCommandBaseFullyAsync
{
    public const string CheckForUpdateId = "MainMenu.Help.CheckForUpdate";
    public const string ShowVenusDemoPageId = "MainMenu.Help.ShowVenusDemoPage";
    public const string OpenLogDirectoryId = "MainMenu.Help.OpenLogDirectory";
    public const string AlwaysOnTopId = "View.AlwaysOnTop";
    public const string OpenMainWindowDevToolsId = "MainMenu.Debug.OpenMainWindowDevTools";
    public const string OpenActiveTabDevToolsId = "MainMenu.Debug.OpenActiveTabDevTools";

    private readonly string _id;

    public DesktopCommand(VulcanInteractionManager interactionManager, string id) : base(interactionManager)
    {
        _id = id;
    }

    private IDekuBridge Bridge => InteractionManager.ServiceProvider.GetRequiredService<IDekuBridge>();

    public override Task<bool> CanExecuteAsync() => Task.FromResult(_id is not (OpenMainWindowDevToolsId or OpenActiveTabDevToolsId) || Bridge.IsDevToolsAccessEnabled);

    public override async Task<bool> IsCheckedAsync() =>
        _id == AlwaysOnTopId && await ElectronWindowManager.GetFocusedWindowAsync() is { } window && await window.IsAlwaysOnTopAsync();

    protected override async Task ExecuteAsync()
    {
        var services = InteractionManager.ServiceProvider;
        switch (_id)
        {
            case CheckForUpdateId:
                services.GetRequiredService<IUpdateHelper>().BeginInteractiveUpdate(isUserInitiated: true);
                break;
            case ShowVenusDemoPageId:
                var navigate = services.GetRequiredService<ICoreAppActions>().OnNavigateToBrain
                    ?? throw new InvalidOperationException("No container handles navigation in this circuit.");
                await navigate(new NavigateToBrainEventArgs { Route = "/venus", ForceUseCurrentTab = true });
                break;
            case OpenLogDirectoryId:
                await services.GetRequiredService<IFileOpener>().OpenFileAsync(Path.GetDirectoryName(services.GetRequiredService<CoreConfiguration>().LogFilePath)!);
                break;
            case AlwaysOnTopId:
                await Bridge.ToggleAlwaysOnTopAsync();
                break;
            case OpenActiveTabDevToolsId:
                await Bridge.OpenActiveTabDevToolsAsync();
                break;
            default:
                await Bridge.OpenMainWindowDevToolsAsync();
                break;
        }
    }
}
