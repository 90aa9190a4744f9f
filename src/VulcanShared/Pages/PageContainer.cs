/*
 * Wraps page content in a full-height, vertically scrolling div, preceded by a style element whose
 * scrollbar rules follow the session's light or dark mode. It registers with the locator under the
 * tab id read at initialization, and unregisters under that stored id on dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using Venus;
using VulcanShared.Control;

namespace VulcanShared.Pages;

/// <summary>Frame of a content page: a scrolling area with the app's scrollbars. Registers itself for its tab.</summary>
public class PageContainer : ComponentBase, IDisposable
{
    [Inject] private PageContainerLocator Locator { get; set; } = null!;
    [Inject] private TabState TabState { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;

    [Parameter] public RenderFragment? PageFragment { get; set; }

    private Guid _registeredTabId;

    /// <summary>CSS for thin scrollbars in the colours of the session's mode (dark when unknown).</summary>
    public static string GetScrollbarCss(VenusSession? session)
    {
        // Only an IsDark of exactly false picks the light colours. A null session or true gives
        // the dark pair.
        var (thumb, track) = session?.IsDark == false ? ("#b9b6c0", "#ecebef") : ("#4a4856", "#1f1e24");
        return "::-webkit-scrollbar { width: 10px; height: 10px; } " +
               $"::-webkit-scrollbar-thumb {{ background: {thumb}; border-radius: 5px; }} " +
               $"::-webkit-scrollbar-track {{ background: {track}; }}";
    }

    protected override void OnInitialized()
    {
        _registeredTabId = TabState.TabId;
        Locator.Register(_registeredTabId, this);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The CSS is recomputed on every render, so a mode change appears at the next render.
        builder.OpenElement(0, "style");
        builder.AddContent(1, GetScrollbarCss(VenusSession));
        builder.CloseElement();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-container h-screen overflow-y-auto");
        builder.AddContent(4, PageFragment);
        builder.CloseElement();
    }

    public void Dispose() => Locator.Unregister(_registeredTabId, this);
}
