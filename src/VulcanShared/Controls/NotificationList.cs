/*
 * Subscribes to ClientInfo.NotificationsChanged when initialized and unsubscribes in Dispose,
 * re-rendering whenever the list changes. Each render goes through ClientInfo.Notifications in
 * order. Each dismiss button calls DismissNotification with its own notification's id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>The client's notifications (VulcanClientInfo.AddNotification), each with its title, text and a button that dismisses it.</summary>
public class NotificationList : ComponentBase, IDisposable
{
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    protected override void OnInitialized() => ClientInfo.NotificationsChanged += OnNotificationsChanged;

    /// <summary>
    /// The event may be raised outside the renderer's context, so the re-render is sent through
    /// InvokeAsync and its task is discarded.
    /// </summary>
    private void OnNotificationsChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notification-list");
        foreach (var notification in ClientInfo.Notifications)
        {
            builder.OpenElement(2, "div");
            // Keying by id keeps the DOM of the remaining notifications in place when one of them
            // is dismissed.
            builder.SetKey(notification.Id);
            builder.AddAttribute(3, "class", "notification");
            builder.OpenElement(4, "strong");
            builder.AddContent(5, notification.Title);
            builder.CloseElement();
            builder.OpenElement(6, "p");
            builder.AddContent(7, notification.Description);
            builder.CloseElement();
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "title", "Dismiss");
            // The lambda captures the foreach variable. C# gives each iteration its own copy, so
            // each button dismisses the notification it was rendered for.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClientInfo.DismissNotification(notification.Id)));
            builder.AddContent(11, "\u2715");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Removing the handler stops ClientInfo from holding on to the disposed component and
    /// re-rendering it.
    /// </summary>
    public void Dispose() => ClientInfo.NotificationsChanged -= OnNotificationsChanged;
}
