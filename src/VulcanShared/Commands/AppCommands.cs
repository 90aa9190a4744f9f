/*
 * Three commands built on VulcanCommandBaseFullyAsync. Each pairs a CanExecuteAsync check with an
 * ExecuteAsync body. They fetch their services from the interaction manager's service provider
 * every time they are used, instead of keeping them. Two of the classes serve two menu ids each,
 * chosen by a bool fixed in the constructor. CanExecuteAsync does its work synchronously and
 * returns the result as a completed task.
 */
using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>"Brain.NavigateBackward" and "Brain.NavigateForward": one step through the circuit's page history.</summary>
public class NavigateHistoryCommand : VulcanCommandBaseFullyAsync
{
    public const string BackwardId = "Brain.NavigateBackward";
    public const string ForwardId = "Brain.NavigateForward";

    private readonly bool _forward;

    public NavigateHistoryCommand(VulcanInteractionManager interactionManager, bool forward) : base(interactionManager)
    {
        _forward = forward;
    }

    /// <summary>
    /// The history is fetched again on every access. GetRequiredService throws if no PageHistory is
    /// registered.
    /// </summary>
    private PageHistory History => InteractionManager.ServiceProvider.GetRequiredService<PageHistory>();

    /// <summary>
    /// Only the direction chosen at construction is checked. Example: a backward command is
    /// available when there is an earlier page, whatever the forward history holds.
    /// </summary>
    public override Task<bool> CanExecuteAsync() => Task.FromResult(_forward ? History.CanGoForward() : History.CanGoBack());

    protected override Task ExecuteAsync()
    {
        if (_forward)
            History.GoForward();
        else
            History.GoBack();
        return Task.CompletedTask;
    }
}

/// <summary>
/// "MainMenu.File.CloseTab" and "MainMenu.File.CloseOtherTabs": close the tab a tab's context menu was opened on
/// (<see cref="DekuInteractionManager.TargetTab"/> when the command is made), else the window's active tab, or every
/// other tab of the window.
/// </summary>
public class CloseTabsCommand : VulcanCommandBaseFullyAsync
{
    public const string CloseTabId = "MainMenu.File.CloseTab";
    public const string CloseOtherTabsId = "MainMenu.File.CloseOtherTabs";

    private readonly bool _others;

    public CloseTabsCommand(VulcanInteractionManager interactionManager, bool others) : base(interactionManager)
    {
        _others = others;
        // The target tab is read once, when the command is made, so later changes to TargetTab do
        // not affect this instance. A manager that is not a DekuInteractionManager gives null
        // here, and the command then falls back to the active tab.
        _targetTab = (interactionManager as DekuInteractionManager)?.TargetTab;
    }

    private readonly IBrainTab? _targetTab;

    /// <summary>
    /// GetService returns null when no accessor is registered. In that case Tabs is null, Tab is
    /// null unless a target tab was captured, and CanExecuteAsync reports false.
    /// </summary>
    private IWindowTabManager? Tabs => InteractionManager.ServiceProvider.GetService<IWindowTabManagerAccessor>()?.WindowTabManager;

    private IBrainTab? Tab => _targetTab ?? Tabs?.GetActiveTab();

    /// <summary>
    /// Closing the other tabs needs at least two tabs. Example: a window with one tab has nothing
    /// else to close, so the command is unavailable.
    /// </summary>
    public override Task<bool> CanExecuteAsync() =>
        Task.FromResult(Tab != null && (!_others || Tabs!.Tabs.Count > 1));

    protected override async Task ExecuteAsync()
    {
        // The null-forgiving operators depend on CanExecuteAsync having returned true before
        // ExecuteAsync runs.
        var tabs = Tabs!;
        var tab = Tab!;
        // ToList takes a snapshot of the other tabs before anything is removed, so RemoveTabAsync
        // changing the collection cannot disturb the loop. Tabs are matched by Id, and each
        // removal is awaited before the next one starts.
        foreach (var close in _others ? tabs.Tabs.Where(t => t.Id != tab.Id).ToList() : [tab])
            await tabs.RemoveTabAsync(close.Id);
    }
}

/// <summary>"MainMenu.Settings": shows the user's settings in the circuit's alert dialog.</summary>
public class SettingsCommand : VulcanCommandBaseFullyAsync
{
    public const string Id = "MainMenu.Settings";

    public SettingsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    private Venus.VenusSession Session => InteractionManager.ServiceProvider.GetRequiredService<Venus.VenusSession>();

    /// <summary>
    /// The command is available only when the session has an alert dialog to show the text in.
    /// </summary>
    public override Task<bool> CanExecuteAsync() => Task.FromResult(Session.AlertAndStatusDialog != null);

    protected override Task ExecuteAsync()
    {
        var clientInfo = InteractionManager.ServiceProvider.GetRequiredService<Model.VulcanClientInfo>();
        var settings = clientInfo.UserSettings;
        // The key is looked up again on every run, for the current user id.
        var apiKey = InteractionManager.ServiceProvider.GetRequiredService<TheBrain.Client.CoreSettings>().GetOrCreateLocalApiKey(clientInfo.UserId);
        // The theme, the two on/off flags and the local API key are put into one message, with a
        // blank line before the key.
        Session.DisplayAlert(
            $"Window theme: {settings.DekuWindowTheme}\nTall title bar: {(settings.TallTitleBar ? "on" : "off")}\n" +
            $"Capitalize new thought names: {(settings.AutoCapitalizeThoughtNameOnCreation ? "on" : "off")}\n\n" +
            $"User > Local API Key: {apiKey}", "Settings");
        return Task.CompletedTask;
    }
}
