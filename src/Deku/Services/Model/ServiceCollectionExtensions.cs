/*
 * Turns a platform's PlatformServices choices and a fixed list of shared types into container
 * registrations in one call. Platform slots go first, through a helper that skips null slots.
 * Where one platform type fills two slots, the second registration resolves the first, so both
 * share one instance. Shared app-wide services follow as singletons, and per-circuit services as
 * scoped.
 */
using Deku.Services.Deployment;
using Deku.Services.Platform;
using Deku.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Client.Connectors;
using TheBrain.Client.KillSwitch;
using TheBrain.Cloud.Core;
using TheBrain.Core;
using TheBrain.Core.Data;
using TheBrain.Core.FileSystem;
using TheBrain.Sys;
using Venus;
using Venus.CommandManager;
using Venus.Services;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;
using VulcanShared.Util;

namespace Deku.Services.Model;

/// <summary>
/// Holds the registration entry point and two small private implementations that it registers.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the application's services: the platform's implementation of each PlatformServices
    /// slot (null slots are skipped) and the shared services the pages, controllers and platform
    /// classes ask for. App-wide state is singleton; per-circuit state (tab, session, JS interop,
    /// page history, commands) is scoped. Program registers the configuration objects and, after
    /// this call, its own services (its registrations win).
    /// </summary>
    public static IServiceCollection RegisterAllServices(this IServiceCollection services, IConfiguration configuration,
        CoreConfiguration coreConfiguration, VulcanConfiguration vulcanConfiguration, PlatformServices platform)
    {
        // Platform slots: interface -> the platform's type, one singleton each.
        AddSingleton(services, typeof(IHttpClientFactory), platform.HttpClientFactoryType);
        AddSingleton(services, typeof(IClipboardService), platform.ClipboardServiceType);
        if (platform.UrlOpenerType != null)
        {
            // One opener serves both contracts.
            services.AddSingleton(typeof(IUrlOpener), platform.UrlOpenerType);
            // The cast runs at resolution time: a UrlOpenerType that is not also an
            // IBrowserLauncher throws when IBrowserLauncher is first requested.
            services.AddSingleton(sp => (IBrowserLauncher)sp.GetRequiredService<IUrlOpener>());
        }
        AddSingleton(services, typeof(IDekuBridge), platform.DekuBridgeType);
        AddSingleton(services, typeof(INativeCoreUtilities), platform.NativeCoreUtilitiesType);
        // Same type in both slots: INativeClientUtilities resolves the INativeCoreUtilities
        // singleton instead of creating a second object.
        if (platform.NativeClientUtilitiesType != null && platform.NativeClientUtilitiesType == platform.NativeCoreUtilitiesType)
        {
            services.AddSingleton(sp => (INativeClientUtilities)sp.GetRequiredService<INativeCoreUtilities>());
        }
        else
        {
            // A different type gets its own singleton; a null slot registers nothing.
            AddSingleton(services, typeof(INativeClientUtilities), platform.NativeClientUtilitiesType);
        }
        AddSingleton(services, typeof(IPlatformUtilities), platform.PlatformUtilitiesType);
        if (platform.WindowTabManagerAccessorType != null)
        {
            // Per circuit: it follows the circuit's window.
            services.AddScoped(typeof(IWindowTabManagerAccessor), platform.WindowTabManagerAccessorType);
        }
        AddSingleton(services, typeof(IDekuContainerLocator), platform.DekuContainerLocatorType);
        AddSingleton(services, typeof(ILocalizerHelper), platform.LocalizerHelperType);
        AddSingleton(services, typeof(IPersistentApplicationState), platform.PersistentApplicationStateType);
        AddSingleton(services, typeof(IDeepLinkService), platform.DeepLinkServiceType);
        AddSingleton(services, typeof(IUpdateHelper), platform.UpdateHelperType);
        // Slots without an interface register the platform type as its own service key; the helper
        // skips the slot when it is null.
        AddSingleton(services, platform.BackgroundSyncExecutorType, platform.BackgroundSyncExecutorType);
        AddSingleton(services, typeof(IPlatformApp), platform.PlatformAppType);
        AddSingleton(services, platform.BundledResourceProviderType, platform.BundledResourceProviderType);
        AddSingleton(services, typeof(INotificationManagerService), platform.NotificationManagerServiceType);
        AddSingleton(services, typeof(INativeHandlersBase), platform.NativeHandlersBaseType);
        AddSingleton(services, typeof(IAttachmentSourceDirectoryVerifierHelper), platform.AttachmentSourceDirectoryVerifierHelperType);
        // Sharing applies only when both slots name the same type; the factory then returns the
        // helper's instance under the processor type.
        if (platform.FileSystemEventProcessorType != null && platform.FileSystemEventProcessorType == platform.AttachmentSourceDirectoryVerifierHelperType)
        {
            // The same class does both jobs: one instance.
            services.AddSingleton(platform.FileSystemEventProcessorType, sp => sp.GetRequiredService<IAttachmentSourceDirectoryVerifierHelper>());
        }
        else
        {
            // A different type gets its own instance; a null slot registers nothing.
            AddSingleton(services, platform.FileSystemEventProcessorType, platform.FileSystemEventProcessorType);
        }
        AddSingleton(services, platform.ClientSyncOrchestratorType, platform.ClientSyncOrchestratorType);
        AddSingleton(services, platform.RecentSyncsInfoType, platform.RecentSyncsInfoType);
        AddSingleton(services, platform.AttachmentSourceDirectoryVerifierType, platform.AttachmentSourceDirectoryVerifierType);
        AddSingleton(services, platform.AllowProProviderType, platform.AllowProProviderType);
        if (platform.WindowManagerType != null)
        {
            // The concrete window manager is injected too and must be the same instance: it keeps
            // the per-window tab managers.
            services.AddSingleton(typeof(IWindowManager), platform.WindowManagerType);
            // The concrete type resolves through the interface, so both keys yield one object.
            services.AddSingleton(platform.WindowManagerType, sp => sp.GetRequiredService<IWindowManager>());
        }
        AddSingleton(services, typeof(IDeepLinkCoordinator), platform.DeepLinkCoordinatorType);

        // App-wide state, shared by all windows, circuits and HTTP requests.
        services.AddSingleton<DekuStateManager>();
        // These live for the whole process and are shared by every window. None of them should
        // take the scoped services below, which belong to a single circuit.
        services.AddSingleton<DekuStartup>();
        services.AddSingleton<StartupChecksService>();
        services.AddSingleton<KillSwitchClientService>();
        services.AddSingleton<DekuUserManager>();
        // IUserManager is forwarded to the DekuUserManager singleton, so both names reach the same
        // user state.
        services.AddSingleton<IUserManager>(sp => sp.GetRequiredService<DekuUserManager>());
        services.AddSingleton<VulcanClientInfo>();
        services.AddSingleton<CoreSettings>();
        services.AddSingleton<CloudConfiguration>();
        services.AddSingleton<EventBus>();
        services.AddSingleton<BrainTabEventBus>();
        services.AddSingleton<BrainProvider>();
        services.AddSingleton<IClientLogic, ClientLogic>();
        services.AddSingleton<ICoreBlobStore, BrainFolderBlobStore>();
        services.AddSingleton<BrainIconManager>();
        services.AddSingleton<MetaBrainManager>();
        services.AddSingleton<BrainPageLocator>();
        services.AddSingleton<PageContainerLocator>();
        services.AddSingleton<BrainsListPageLocator>();
        services.AddSingleton<FileDownloadManager>();
        services.AddSingleton<ImageRequestManager>();
        services.AddSingleton<VenusConfiguration>();
        services.AddSingleton<ApplicationFilePathResolver>();
        services.AddSingleton<LightSyncedBrainAttachmentHelper.Factory>();
        services.AddSingleton<IDeviceSettings, DeviceSettings>();
        services.AddSingleton<IBrainFilePathResolverFactory, BrainFilePathResolverFactory>();
        services.AddSingleton<IServerLogicConnectorFactory, ServerLogicConnectorFactory>();

        // Per circuit.
        services.AddScoped<TabState>();
        services.AddScoped<VenusSession>();
        services.AddScoped<VenusJS>();
        services.AddScoped<VulcanJS>();
        services.AddScoped<PageHistory>();
        services.AddScoped<FileDownloader>();
        services.AddScoped<VulcanCommandManager>();
        services.AddScoped<CommandStatusHub>();
        services.AddScoped<BrainBoxFileImporter>();
        // Scoped, so each circuit's resolver resolves from that circuit's scope and reaches its
        // own TabState, session and other scoped services.
        services.AddScoped<IDependencyResolver, ServiceProviderDependencyResolver>();

        return services;
    }

    /// <summary>
    /// Registers nothing when either type is null, which is how an unset slot is skipped; otherwise
    /// it adds a plain singleton.
    /// </summary>
    private static void AddSingleton(IServiceCollection services, Type? serviceType, Type? implementationType)
    {
        if (serviceType != null && implementationType != null)
        {
            services.AddSingleton(serviceType, implementationType);
        }
    }

    /// <summary>The contract has no members yet: one instance stands for it.</summary>
    private sealed class BrainFilePathResolverFactory : IBrainFilePathResolverFactory
    {
    }

    /// <summary>Resolves services from the scope it was created in.</summary>
    private sealed class ServiceProviderDependencyResolver(IServiceProvider serviceProvider) : IDependencyResolver
    {
        /// <summary>
        /// GetRequiredService throws when T is not registered, so a missing registration never
        /// comes back as null; the ! only silences the nullable warning.
        /// </summary>
        public T Resolve<T>() => serviceProvider.GetRequiredService<T>()!;
    }
}
