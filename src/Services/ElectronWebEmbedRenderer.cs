/*
 * Renders an ElectronWebEmbedControl through a RenderFragment and exposes it through
 * IWebEmbedRenderer. The component reference capture records the most recently rendered control
 * and hooks its navigation events to private forwarding handlers. Those handlers read
 * OnNavigatedEvent and OnNavigatingEvent at event time, so subscribers may be swapped at any point
 * without touching the control. Until a control has been captured, the history flags report false
 * and commands do nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Dekutron.WebEmbed;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// Unified implementation of IWebEmbedRenderer for the Electron platform using a single BrowserView.
/// </summary>
public class ElectronWebEmbedRenderer : IWebEmbedRenderer, IDisposable
{
    public ElectronWebEmbedControl? WebEmbedControl { get; private set; }

    public bool CanGoBack => WebEmbedControl?.CanGoBack ?? false;
    public bool CanGoForward => WebEmbedControl?.CanGoForward ?? false;

    public EventHandler<WebNavigatedEventArgs>? OnNavigatedEvent { get; set; }
    public Func<object, WebNavigatingEventArgs, Task>? OnNavigatingEvent { get; set; }

    public RenderFragment Render(string source, string classes, string style, bool ignoreOverlay = false)
    {
        return builder =>
        {
            builder.OpenComponent<ElectronWebEmbedControl>(0);
            builder.AddAttribute(1, "Source", source);
            builder.AddAttribute(2, "Classes", classes);
            builder.AddAttribute(3, "Style", style);
            builder.AddAttribute(5, "IgnoreOverlay", ignoreOverlay);

            // Runs each time Blazor hands over a control instance, so a re-rendered control moves
            // the subscriptions from the old instance to the new one.
            builder.AddComponentReferenceCapture(4, obj =>
            {
                // Unsubscribe from the OLD control first to prevent leaks and duplicate triggers
                if (WebEmbedControl != null)
                {
                    WebEmbedControl.OnNavigatedEvent -= HandleNavigatedEvent;
                    WebEmbedControl.OnNavigatingEvent -= HandleNavigatingEvent;
                }

                // Assign NEW control and subscribe ONCE.
                // The forwarding handler always calls the CURRENT handler,
                // even if it changes later, while keeping the subscription on the control stable.
                WebEmbedControl = obj as ElectronWebEmbedControl;
                // If the captured object is not an ElectronWebEmbedControl, the cast yields null
                // and no handlers are attached.
                if (WebEmbedControl != null)
                {
                    WebEmbedControl.OnNavigatedEvent += HandleNavigatedEvent;
                    WebEmbedControl.OnNavigatingEvent += HandleNavigatingEvent;
                }
            });

            builder.CloseComponent();
        };
    }

    private void HandleNavigatedEvent(object? sender, WebNavigatedEventArgs e)
    {
        OnNavigatedEvent?.Invoke(sender, e);
    }

    /// <summary>
    /// The control awaits this task, so its wait covers the subscriber's async work; with no
    /// subscriber, the task completes at once.
    /// </summary>
    private async Task HandleNavigatingEvent(object? sender, WebNavigatingEventArgs e)
    {
        if (OnNavigatingEvent != null)
        {
            await OnNavigatingEvent.Invoke(sender!, e);
        }
    }

    public void GoBack() => WebEmbedControl?.GoBack();
    public void GoForward() => WebEmbedControl?.GoForward();
    public void Reload() => WebEmbedControl?.Reload();
    public void Navigate(string url) => WebEmbedControl?.Navigate(url);
    public void SetHidden(bool hidden) => WebEmbedControl?.SetHidden(hidden);

    /// <summary>
    /// Only detaches the forwarding handlers; the control itself is not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (WebEmbedControl != null)
        {
            WebEmbedControl.OnNavigatedEvent -= HandleNavigatedEvent;
            WebEmbedControl.OnNavigatingEvent -= HandleNavigatingEvent;
        }
    }
}
