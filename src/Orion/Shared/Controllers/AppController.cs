using System.Text.Json;
using Dekutron.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using VulcanShared.Services;

namespace Orion.Shared.Controllers;

/// <summary>
/// App Control: reads and changes the state of the desktop window the person works in (the focused one).
/// Opening a brain and navigating to a thought run in that window's container through its ICoreAppActions,
/// so the window's tabs follow.
/// </summary>
[Authorize]
[Route("app")]
public class AppController : OrionControllerBase
{
    private static readonly TimeSpan ActionTimeout = TimeSpan.FromSeconds(30);
    private readonly ElectronWindowManager _windowManager;
    private readonly ICircuitMessageBus _bus;

    public AppController(ElectronWindowManager windowManager, ICircuitMessageBus bus)
    {
        _windowManager = windowManager;
        _bus = bus;
    }

    /// <summary>The brain open in the active tab of the focused window.</summary>
    /// <response code="200">The active brain.</response>
    /// <response code="404">No window, or its active tab shows no brain.</response>
    [HttpGet("activeBrain")]
    public async Task<ActionResult<ActiveBrainInfo>> GetActiveBrainAsync()
    {
        var (windowId, tab) = await ActiveTabAsync();
        if (tab == null || tab.BrainId == Guid.Empty)
            return NotFound();
        return new ActiveBrainInfo(tab.BrainId, tab.BrainName, tab.Id, windowId);
    }

    /// <summary>The active thought of the brain in the active tab of the focused window.</summary>
    /// <response code="200">The active thought.</response>
    /// <response code="404">No brain is active, or it has no active thought yet.</response>
    [HttpGet("activeThought")]
    public async Task<ActionResult<ActiveThoughtInfo>> GetActiveThoughtAsync()
    {
        var (_, tab) = await ActiveTabAsync();
        if (tab == null || tab.BrainId == Guid.Empty || tab.TabState.ActiveThoughtId == Guid.Empty)
            return NotFound();
        return new ActiveThoughtInfo(tab.BrainId, tab.TabState.ActiveThoughtId);
    }

    /// <summary>Opens the brain in the focused window.</summary>
    /// <response code="200">The brain was opened.</response>
    [HttpPost("brains/{brainId:guid}/open")]
    public Task<IActionResult> OpenBrainAsync(Guid brainId)
        => RunInFocusedWindowAsync("open-brain", correlationId => new { brainId, correlationId });

    /// <summary>Navigates the focused window to the thought of the brain.</summary>
    /// <response code="200">The thought was activated.</response>
    [HttpPost("brains/{brainId:guid}/thoughts/{thoughtId:guid}/navigate")]
    public Task<IActionResult> NavigateToThoughtAsync(Guid brainId, Guid thoughtId)
        => RunInFocusedWindowAsync("activate-thought", correlationId => new { brainId, thoughtId, correlationId });

    private async Task<(int WindowId, ElectronBrainTab? Tab)> ActiveTabAsync()
    {
        var window = await ElectronWindowManager.GetFocusedWindowAsync(fallbackToFirst: true);
        if (window == null)
            return (0, null);
        return (window.Id, _windowManager.GetWindowTabManager(window.Id)?.GetActiveTab() as ElectronBrainTab);
    }

    private async Task<IActionResult> RunInFocusedWindowAsync(string command, Func<string, object> payload)
    {
        var window = await ElectronWindowManager.GetFocusedWindowAsync(fallbackToFirst: true);
        if (window == null)
            return NotFound("No desktop window is open.");

        var correlationId = Guid.NewGuid().ToString();
        var reply = await E2ETestService.RunInWindowAsync(_bus, command, JsonSerializer.Serialize(payload(correlationId)), correlationId,
            window.Id, ActionTimeout, HttpContext.RequestAborted);
        if (reply == null)
            return StatusCode(StatusCodes.Status504GatewayTimeout, "The window did not answer.");
        if (reply.MessageType != E2ETestService.CompletedMessageType)
            return StatusCode(StatusCodes.Status500InternalServerError, reply.Payload);
        return Ok();
    }
}

/// <summary>The brain in the active tab.</summary>
public record ActiveBrainInfo(Guid BrainId, string BrainName, Guid TabId, int WindowId);

/// <summary>The active thought of the brain in the active tab.</summary>
public record ActiveThoughtInfo(Guid BrainId, Guid ThoughtId);
