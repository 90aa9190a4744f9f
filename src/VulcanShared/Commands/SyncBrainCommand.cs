using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Client.Sync;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>
/// "Brain.Sync": a brain kept only on the server (<see cref="BrainStatus.Remote"/>) is fetched to this device and
/// then opened; a synced brain is synced with the server. It runs while sync is allowed.
/// </summary>
public class SyncBrainCommand : VulcanCommandBaseFullyAsync
{
    public const string Id = "Brain.Sync";

    public SyncBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    private ExtendedBrainInfo? Brain => InteractionManager.BrainContext?.BrainInfo;

    public override Task<bool> CanExecuteAsync() =>
        Task.FromResult(InteractionManager.ServiceProvider.GetService<IUserManager>() is DekuUserManager { AllowSync: true }
                        && Brain is { BrainStatus: BrainStatus.Remote or BrainStatus.Cloud });

    protected override async Task ExecuteAsync()
    {
        var brain = Brain!;
        var services = InteractionManager.ServiceProvider;
        var orchestrator = services.GetRequiredService<ClientSyncOrchestrator>();
        var userId = brain.AccessContext.UserId;
        if (brain.BrainStatus != BrainStatus.Remote)
        {
            await orchestrator.SyncAllAsync(userId);
            return;
        }

        if (!await orchestrator.DownloadBrainAsync(userId, brain.Id))
            throw new InvalidOperationException($"The server has no brain {brain.Id} for user {userId}.");
        // The list knows the brain as remote until it is read again.
        await services.GetRequiredService<BrainProvider>().PopulateCacheWithRemoteBrainsAsync(userId);
        var navigate = services.GetRequiredService<ICoreAppActions>().OnNavigateToBrain
            ?? throw new InvalidOperationException("No container handles navigation in this circuit.");
        await navigate(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(brain.Id) });
    }
}
