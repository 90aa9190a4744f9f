/*
 * Renders the window's title bar and routes its clicks. Content actions go out on the circuit
 * message bus, tagged with this window's id; tab clicks go to the cascaded tab manager; tab drags
 * go to the cross-window tab service; window buttons go to the window control service. The bar
 * keeps little state of its own: Back and Forward enablement arrives in navigation-state-update
 * messages, and tab-list or maximize changes only trigger a re-render that reads current values
 * again. Handlers are attached in OnInitialized and OnParametersSet and released in Dispose.
 */
using System.Text.Json;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Deku.Services.Controls;

/// <summary>
/// The window's title bar: menu, back/forward, brains, the tab strip, new tab, BrainBox, settings, account and the
/// window buttons. Buttons that act on the content publish <c>toolbar-click:*</c> circuit messages (payload
/// <c>{x,y[,tabId]}</c>, page coordinates of the click) to this window's active content circuit; tab clicks
/// activate or close tabs through the window's tab manager.
/// </summary>
public class DekutronWindowToolbar : ComponentBase, IDisposable
{
    [Inject] private ICircuitMessageBus CircuitMessageBus { get; set; } = null!;
    [Inject] private ICircuitContext CircuitContext { get; set; } = null!;
    [Inject] private IWindowControlActionService WindowControlActionService { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ICrossWindowTabService CrossWindowTabService { get; set; } = null!;

    [Parameter] public bool ShowTabs { get; set; }
    [CascadingParameter(Name = "WindowTabManager")] public IWindowTabManager? WindowTabManager { get; set; }

    /// <summary>
    /// The manager OnTabsChanged is attached to, kept apart from the parameter so the old one can
    /// be detached when the cascade supplies another, and so Dispose detaches the right one.
    /// </summary>
    private IWindowTabManager? _subscribedTabManager;
    /// <summary>
    /// Both start false, so Back and Forward render disabled until the first
    /// navigation-state-update arrives.
    /// </summary>
    private bool _canGoBack;
    private bool _canGoForward;
    /// <summary>
    /// Tail of the drag chain: each ondrag wraps the previous task, so positions reach the
    /// cross-window service one at a time and in order; it starts completed so the first drag runs
    /// at once.
    /// </summary>
    private Task _dragOver = Task.CompletedTask;

    protected override void OnInitialized()
    {
        // The active content view answers with navigation-state-update, and sends it again whenever its history moves.
        CircuitMessageBus.OnMessage += OnCircuitMessage;
        // The host reports a maximize or restore after the button's click has rendered.
        WindowControlActionService.MaximizeChanged += OnMaximizeChanged;
        // Sent only after subscribing, so the content view's answer cannot arrive before the
        // handler is attached.
        CircuitMessageBus.Publish("request-navigation-state", null, CircuitContext.WindowId, CircuitMessageSource.MainWindow);
    }

    private void OnCircuitMessage(object? sender, CircuitMessage message)
    {
        // The bus carries every window's messages; only this window's navigation updates with a
        // payload are used.
        if (message.MessageType != "navigation-state-update" || message.WindowId != CircuitContext.WindowId || message.Payload == null)
            return;
        // The payload must hold canGoBack and canGoForward as JSON booleans, since GetProperty and
        // GetBoolean throw otherwise; e.g. {"canGoBack":true,"canGoForward":false} enables Back
        // and disables Forward.
        using var state = JsonDocument.Parse(message.Payload);
        _canGoBack = state.RootElement.GetProperty("canGoBack").GetBoolean();
        _canGoForward = state.RootElement.GetProperty("canGoForward").GetBoolean();
        // Re-rendered through InvokeAsync because the event can be raised outside the component's
        // dispatcher; the returned task is not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void OnParametersSet()
    {
        // Same manager as before, or null both times: the existing subscription stays, instead of
        // a second handler being added on every parameter set.
        if (ReferenceEquals(_subscribedTabManager, WindowTabManager))
            return;
        if (_subscribedTabManager != null)
            _subscribedTabManager.OnTabsChanged -= OnTabsChanged;
        _subscribedTabManager = WindowTabManager;
        if (_subscribedTabManager != null)
            _subscribedTabManager.OnTabsChanged += OnTabsChanged;
    }

    private void OnTabsChanged(object? sender, EventArgs e) => _ = InvokeAsync(StateHasChanged);

    private void OnMaximizeChanged(object? sender, int windowId)
    {
        // Maximize changes arrive for every window; only this window re-renders, which swaps the
        // maximize icon through IsMaximized.
        if (windowId == CircuitContext.WindowId)
            _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Every toolbar message is the toolbar-click: prefix plus the button's name, e.g.
    /// toolbar-click:back, addressed to this window.
    /// </summary>
    private void Publish(string click, string? payload) =>
        CircuitMessageBus.Publish("toolbar-click:" + click, payload, CircuitContext.WindowId, CircuitMessageSource.MainWindow);

    /// <summary>
    /// A click at (40, 12) on a tab yields {"x":40,"y":12,"tabId":"&lt;the id&gt;"}; without a tab
    /// id only x and y are sent.
    /// </summary>
    private static string Position(MouseEventArgs e, Guid? tabId = null) => tabId is { } id
        ? JsonSerializer.Serialize(new { x = e.ClientX, y = e.ClientY, tabId = id.ToString() })
        : JsonSerializer.Serialize(new { x = e.ClientX, y = e.ClientY });

    private async Task ActivateTabAsync(IBrainTab tab)
    {
        // Only a manager of the concrete type tested here is asked to activate; with any other
        // manager the click does nothing.
        if (WindowTabManager is ElectronWindowTabManager manager)
            await manager.ActivateTabAsync(tab);
    }

    private async Task CloseTabAsync(IBrainTab tab)
    {
        // Without a cascaded manager, the close click does nothing.
        if (WindowTabManager != null)
            await WindowTabManager.RemoveTabAsync(tab.Id);
    }

    /// <summary>
    /// A drag position is handled after the one before it, and the drop after the last one, so the highlight a late
    /// position sets does not outlast the drop.
    /// </summary>
    private async Task DragOverAsync(Task previous, DragEventArgs e)
    {
        // Waits for the earlier position; if that link faulted, the exception surfaces here, and
        // so in every later link and in the drop.
        await previous;
        await CrossWindowTabService.DragTabOverAsync(CircuitContext.WindowId, e.ScreenX, e.ScreenY);
    }

    private void OnAccountClicked(MouseEventArgs e)
    {
        // Signed in: the account menu is placed 8 pixels below the click, so a click at y 20 sends
        // y 28. Otherwise a login message carries the /login path instead of coordinates.
        if (ClientInfo.Account is { IsAuthenticated: true })
            Publish("account", JsonSerializer.Serialize(new { x = e.ClientX, y = e.ClientY + 8 }));
        else
            Publish("login", "/login");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "window-toolbar flex items-center gap-1 px-2 bg-vapp-surface-1");
        // The bar is a window drag region for the host; every clickable child sets no-drag so it
        // still receives its clicks.
        builder.AddAttribute(2, "style", "-webkit-app-region: drag; height: 31px;");

        builder.AddContent(3, Button("fa-bars", "Menu", EventCallback.Factory.Create<MouseEventArgs>(this, e => Publish("main-menu", Position(e)))));
        // Back and Forward pass their navigation flags as enabled, so they stay disabled until the
        // content reports history.
        builder.AddContent(4, Button("fa-arrow-left", "Back", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Publish("back", null)), _canGoBack));
        builder.AddContent(5, Button("fa-arrow-right", "Forward", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Publish("forward", null)), _canGoForward));
        builder.AddContent(6, Button("fa-brain", "Brains", EventCallback.Factory.Create<MouseEventArgs>(this, e => Publish("brains-list", Position(e)))));

        // Without both ShowTabs and a cascaded manager there is no tab strip and no New tab
        // button.
        if (ShowTabs && WindowTabManager != null)
        {
            // Read once per render; each tab is compared to it by reference to mark the active
            // one, and a null result marks none.
            var activeTab = WindowTabManager.GetActiveTab();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "tab-strip flex items-center gap-1 overflow-hidden");
            foreach (var tab in WindowTabManager.Tabs)
            {
                builder.OpenElement(9, "div");
                // Keyed by id so that, when tabs are reordered or removed, each element stays
                // matched to its own tab instead of to a position.
                builder.SetKey(tab.Id);
                builder.AddAttribute(10, "class", "tab flex items-center gap-1" + (tab == activeTab ? " active" : ""));
                builder.AddAttribute(11, "style", "-webkit-app-region: no-drag;");
                // The lambda captures this iteration's tab, so each element activates its own tab.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => ActivateTabAsync(tab)));
                builder.AddAttribute(13, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this,
                    e => Publish("tab-context-menu", Position(e, tab.Id))));
                // Suppresses the browser's own context menu, so only the published tab menu
                // appears.
                builder.AddEventPreventDefaultAttribute(14, "oncontextmenu", true);
                // Dragged out of the strip: the window under the pointer (screen position) takes the tab, or a new one.
                builder.AddAttribute(15, "draggable", "true");
                // Each drag event appends to the chain and stores the new tail; the callback
                // itself returns at once.
                builder.AddAttribute(16, "ondrag", EventCallback.Factory.Create<DragEventArgs>(this, e => _dragOver = DragOverAsync(_dragOver, e)));
                builder.AddAttribute(17, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, async e =>
                {
                    // The drop runs only after every queued drag position has been handled.
                    await _dragOver;
                    await CrossWindowTabService.DropTabAsync(tab.Id, CircuitContext.WindowId, e.ScreenX, e.ScreenY);
                }));
                if (!string.IsNullOrEmpty(tab.BrainIconSrc))
                {
                    builder.OpenElement(18, "img");
                    builder.AddAttribute(19, "src", tab.BrainIconSrc);
                    builder.AddAttribute(20, "alt", "");
                    builder.AddAttribute(21, "style", "height:16px");
                    // A brain without a thumbnail (404) shows the logo, as a Brains tab does.
                    builder.AddAttribute(22, "onerror", EventCallback.Factory.Create(this, () => tab.BrainIconSrc = TheBrainLogoIcon.GetAddress(false, true)));
                    builder.CloseElement();
                }
                builder.OpenElement(23, "span");
                // The brains-list tab is labelled Brains; any other tab shows its brain's name.
                builder.AddContent(24, tab.IsBrainsListPageTab ? "Brains" : tab.BrainName);
                builder.CloseElement();
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "tab-close");
                builder.AddAttribute(27, "title", "Close tab");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => CloseTabAsync(tab)));
                // Keeps the close click from bubbling to the tab's onclick, which would otherwise
                // try to activate the tab being closed.
                builder.AddEventStopPropagationAttribute(29, "onclick", true);
                builder.AddContent(30, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(31, Button("fa-plus", "New tab", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Publish("open-brains-tab", null))));
        }

        builder.OpenElement(32, "div");
        // Flexible spacer that pushes the remaining buttons to the right end.
        builder.AddAttribute(33, "class", "flex-1");
        builder.CloseElement();
        builder.AddContent(34, Button("fa-inbox", "BrainBox", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Publish("brainbox", null))));
        builder.AddContent(35, Button("fa-gear", "Settings", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Publish("settings", null))));
        builder.AddContent(36, Button("fa-circle-user", "Account", EventCallback.Factory.Create<MouseEventArgs>(this, OnAccountClicked)));

        // Copied to a local so the window-button lambdas use the id read during this render.
        int windowId = CircuitContext.WindowId;
        builder.AddContent(37, Button("fa-window-minimize", "Minimize", EventCallback.Factory.Create<MouseEventArgs>(this,
            _ => WindowControlActionService.MinimizeAsync(windowId))));
        // The icon follows the host's current state; OnMaximizeChanged re-renders to switch it.
        builder.AddContent(38, Button(WindowControlActionService.IsMaximized(windowId) ? "fa-window-restore" : "fa-window-maximize", "Maximize",
            EventCallback.Factory.Create<MouseEventArgs>(this, _ => WindowControlActionService.ToggleMaximizeAsync(windowId))));
        builder.AddContent(39, Button("fa-xmark", "Close", EventCallback.Factory.Create<MouseEventArgs>(this,
            _ => WindowControlActionService.CloseAsync(windowId))));
        builder.CloseElement();
    }

    /// <summary>
    /// The fragment uses its own sequence numbers, independent of the caller's. disabled is passed
    /// as !enabled, and the renderer omits a false boolean attribute, so an enabled button carries
    /// no disabled attribute.
    /// </summary>
    private static RenderFragment Button(string icon, string title, EventCallback<MouseEventArgs> onClick, bool enabled = true) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "toolbar-button");
        builder.AddAttribute(2, "title", title);
        builder.AddAttribute(3, "disabled", !enabled);
        builder.AddAttribute(4, "style", "-webkit-app-region: no-drag;");
        builder.AddAttribute(5, "onclick", onClick);
        builder.OpenElement(6, "i");
        builder.AddAttribute(7, "class", "fa " + icon);
        builder.CloseElement();
        builder.CloseElement();
    };

    public void Dispose()
    {
        // Detaches every handler attached in OnInitialized and OnParametersSet, so the publishers
        // stop calling into a disposed component.
        CircuitMessageBus.OnMessage -= OnCircuitMessage;
        WindowControlActionService.MaximizeChanged -= OnMaximizeChanged;
        if (_subscribedTabManager != null)
            _subscribedTabManager.OnTabsChanged -= OnTabsChanged;
    }
}
