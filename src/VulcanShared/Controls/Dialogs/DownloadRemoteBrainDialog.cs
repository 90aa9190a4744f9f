/*
 * A modal whose content comes from component state, not parameters. Show stores the brain and the
 * download action and makes the dialog visible. Cancel hides it, and Download runs DownloadAsync.
 * While the action runs, _isWorking disables both buttons and changes the label. The dialog hides
 * when the action finishes or throws, and renders nothing while hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;

namespace VulcanShared.Controls.Dialogs;

/// <summary>Asks whether to download a remote brain to this device; Download runs the given action.</summary>
public class DownloadRemoteBrainDialog : ComponentBase
{
    private bool _isVisible;
    private bool _isWorking;
    private ExtendedBrainInfo? _brain;
    private Func<Task>? _onDownloadAsync;

    public void Show(ExtendedBrainInfo brain, Func<Task> onDownloadAsync)
    {
        _brain = brain;
        _onDownloadAsync = onDownloadAsync;
        _isVisible = true;
        // Show can be called from code outside the component, so the re-render goes through
        // InvokeAsync. The returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task DownloadAsync()
    {
        // Set before the await, so the render Blazor does when the handler first yields shows
        // "Downloading..." and both buttons disabled.
        _isWorking = true;
        try
        {
            if (_onDownloadAsync != null)
                await _onDownloadAsync();
        }
        finally
        {
            // The reset is in a finally block, so a failing action still closes the dialog and the
            // exception still reaches the event callback. _brain and _onDownloadAsync stay set
            // until the next Show.
            _isWorking = false;
            _isVisible = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal");
        builder.AddMarkupContent(4, "<h2>Download brain</h2>");
        builder.OpenElement(5, "p");
        // If _brain is null, the name inside the quotes is empty.
        builder.AddContent(6, $"\"{_brain?.Name}\" is stored remotely. Download it to this device to open it?");
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-buttons");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "disabled", _isWorking);
        // Cancel only clears the flag. The EventCallback then re-renders, which removes the
        // dialog.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => _isVisible = false));
        builder.AddContent(12, "Cancel");
        builder.CloseElement();
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "disabled", _isWorking);
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, DownloadAsync));
        builder.AddContent(16, _isWorking ? "Downloading..." : "Download");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
