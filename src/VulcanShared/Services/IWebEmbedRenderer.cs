using Microsoft.AspNetCore.Components;

namespace VulcanShared.Services;

/// <summary>Renders an embedded web page (a web link or attachment) inside a content view.</summary>
public interface IWebEmbedRenderer
{
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    EventHandler<WebNavigatedEventArgs>? OnNavigatedEvent { get; set; }
    Func<object, WebNavigatingEventArgs, Task>? OnNavigatingEvent { get; set; }
    RenderFragment Render(string source, string classes, string style, bool ignoreOverlay = false);
    void GoBack();
    void GoForward();
    void Reload();
    void Navigate(string url);
    void SetHidden(bool hidden);
}

public class WebNavigatedEventArgs : EventArgs
{
}

public class WebNavigatingEventArgs : EventArgs
{
}
