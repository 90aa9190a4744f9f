/*
 * Builds and runs the desktop host: an ASP.NET Core server that serves a Blazor Server UI inside
 * Electron windows and also exposes a key-protected local REST API with Swagger pages. Main runs
 * in fixed phases. It installs process-wide proxy and exception hooks, rewrites configuration
 * placeholders, chooses data directories and registers services. It then builds the app, hands
 * resolved services to the static ElectronWindowManager, blocks on startup, and configures the
 * request pipeline before running. Directory values computed by SetDirectories and
 * GetAppDataDirectory feed the shared CoreConfiguration instance that later services and logging
 * read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElectronNET.API;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Middleware;
using VulcanShared.Model;
using Dekutron.Services;
using Deku.Services.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VulcanShared.Services;
using Deku.Services;
using Deku.Services.Platform;
using Deku.Services.Deployment;
using Dekutron.Components;
using Orion.Shared;
using Orion.Shared.Controllers;
using TheBrain.Client.Sync;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Swashbuckle.AspNetCore.Filters;
using Microsoft.OpenApi.Models;
using TheBrain.Sys;

namespace Dekutron
{
    /// <summary>
    /// Entry point that wires every service and middleware by hand; all logic lives in static
    /// methods, so nothing here keeps instance state.
    /// </summary>
    public class Program
    {
        private static readonly TheBrain.Sys.Logging.ILogger Logger = LogManager.GetLogger("Dekutron.Program");

        /// <summary>
        /// Registration order matters throughout: later single-service registrations override
        /// earlier ones, and the post-Build section resolves services that must already be
        /// registered.
        /// </summary>
        public static void Main(string[] args)
        {
            // A proxy object with no address is installed as the default for HttpClient instances
            // that do not set their own proxy; local targets are listed for bypass.
            var proxy = new System.Net.WebProxy();
            proxy.BypassProxyOnLocal = true;
            // The bypass entries are regular expressions, which is why the IPv4 dots and the IPv6
            // brackets are escaped.
            proxy.BypassList = new[] { "localhost", @"127\.0\.0\.1", @"\[::1\]", "::1" };
            HttpClient.DefaultProxy = proxy;

            // Unhandled exceptions whose message contains "Cannot access socket bridge" are
            // dropped silently. All others are logged, and NLog is shut down so buffered log
            // entries are flushed before the process ends.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                if (ex != null && ex.Message.Contains("Cannot access socket bridge"))
                {
                    return;
                }
                Logger.Error(LogMessage.Create($"Unhandled exception: {e.ExceptionObject}"), 51);
                NLog.LogManager.Shutdown();
            };

            // Both the aggregate and its first inner exception are checked for the socket-bridge
            // message. Every path calls SetObserved, so no unobserved task exception escalates;
            // only non-matching ones are logged.
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                if (e.Exception.InnerException?.Message.Contains("Cannot access socket bridge") == true ||
                    e.Exception.Message.Contains("Cannot access socket bridge"))
                {
                    e.SetObserved();
                    return;
                }
                Logger.Error(LogMessage.Create($"Unobserved task exception: {e.Exception}"), 62);
                e.SetObserved();
            };

            // The content root is pinned to the executable's folder rather than the current
            // working directory, so relative content paths resolve the same however the process is
            // launched.
            var webApplicationOptions = new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory };
            var builder = WebApplication.CreateBuilder(webApplicationOptions);
            // Enables static web assets from referenced projects, which the _content paths below
            // build on.
            builder.WebHost.UseStaticWebAssets();
            
            DekuUtilities.AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            DekuUtilities.OperatingSystemName = System.Environment.OSVersion.VersionString;
            // Scope and build-time validation are turned off, so the container does not check at
            // Build whether scoped services are resolved from singletons or whether every
            // registration can be constructed.
            builder.Host.UseDefaultServiceProvider(options =>
            {
                options.ValidateScopes = false;
                options.ValidateOnBuild = false;
            });
            ExpandPlaceholders(builder.Configuration);
            builder.Services.AddRazorPages();
            builder.Services.AddControllers();
            // Blazor Server circuits are kept for 30 days after a disconnect, and at most 10
            // unacknowledged render batches are buffered per circuit.
            builder.Services.AddServerSideBlazor(options =>
            {
                options.MaxBufferedUnacknowledgedRenderBatches = 10;
                options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromDays(30);
                options.DetailedErrors = true;
            }).AddHubOptions(options => {
                // 50 × 1024 × 1024 = 52,428,800 bytes is the largest single SignalR message the
                // hub accepts from a client.
                options.MaximumReceiveMessageSize = 50L * 1024 * 1024;
            });
            builder.Services.AddElectron();
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddHttpClient();

            // Create platform information
            var osType = OperatingSystem.IsWindows() ? OsType.Windows :
                        OperatingSystem.IsMacOS() ? OsType.MacOs :
                        OperatingSystem.IsAndroid() ? OsType.Android :
                        OperatingSystem.IsIOS() ? OsType.Ios :
                        OperatingSystem.IsLinux() ? OsType.Linux : OsType.BlazorWasm;

            var machineSignature = MachineSignatureHelper.GetMachineSignature();
            // A missing assembly version becomes 1.0.0.
            var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            var brainVersion = assemblyVersion.Minor == 0 && assemblyVersion.Build == 0 && assemblyVersion.Revision == 0
                ? new Version(15, 0, 0, 0)
                : assemblyVersion;

            // The same platformInfo instance is used for the startup log lines and registered as a
            // singleton, so the IsElectron flag set below is visible to every consumer.
            var platformInfo = BackendPlatformInfo.Create(
                machineSignature,
                brainVersion,
                TheBrain.Core.Model.EnvironmentType.Production,
                osType,
                System.Environment.OSVersion.Version,
                System.Environment.OSVersion.VersionString,
                System.Environment.MachineName
            );
            platformInfo.IsElectron = true;
            builder.Services.AddSingleton(platformInfo);

            // Load configuration settings
            var coreConfiguration = CoreConfiguration.GetConfiguration(builder.Configuration);
            // Must follow GetConfiguration, because on macOS it derives WorkingDirectory from
            // ApplicationDataDirectory. The same object is then registered, so these directory
            // values are what every service sees.
            SetDirectories(coreConfiguration);
            builder.Services.AddSingleton(coreConfiguration);
            // Stand-in for the kill-switch rules server (stubs/KillSwitchRules): serves the file named by
            // KillSwitch:RulesFile at CoreConfiguration:KillSwitchRulesUrl.
            KillSwitchRules.KillSwitchRulesServer.Start(coreConfiguration.KillSwitchRulesUrl, builder.Configuration["KillSwitch:RulesFile"]);
            // Stand-in for the update service (stubs/UpdateService): answers update checks at
            // CoreConfiguration:UpdateServiceUrl from the feed folder named by UpdateService:FeedFolder.
            UpdateService.UpdateServiceServer.Start(coreConfiguration.UpdateServiceUrl, builder.Configuration["UpdateService:FeedFolder"]);

            // Create and register the localizer using the shared implementation
            var localizer = new CoreConfigurationLocalizer(coreConfiguration);
            // One localizer instance is registered under both interfaces, so either lookup returns
            // the same object.
            builder.Services.AddSingleton<ILocalizer>(localizer);
            builder.Services.AddSingleton<ILocalizerSingleton>(localizer);

            // Log output goes to a Logs subfolder of the application data directory. LogFilePath
            // records the Output.log path there for other services to read.
            var defaultLogDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Logs");
            LogManager.SetLogOutputDirectory(defaultLogDirectory);
            coreConfiguration.LogFilePath = Path.Combine(defaultLogDirectory, "Output.log");

            // Fixed to false, so the banner below always reads "[RELEASE]".
            bool debug = false;

            // Startup information with environment
            Logger.Info(LogMessage.Create("================================================================"));
            Logger.Info(LogMessage.Create("STARTING THEBRAIN DEKUTRON " + (debug ? "[DEBUG]" : "[RELEASE]") + "..."));
            Logger.Info(LogMessage.Create("================================================================"));
            Logger.Info(LogMessage.Create($">>>> Build time: {BuildInfoUtility.GetBuildDate(typeof(Program).Assembly)} <<<<"));
            Logger.Info(LogMessage.Create("Platform OS: " + platformInfo.OsType + " " + platformInfo.OsVersionString));
            Logger.Info(LogMessage.Create("Device Name: " + platformInfo.DeviceName));
            Logger.Info(LogMessage.Create("Application Version: " + platformInfo.ApplicationVersion.ToString()));
            Logger.Info(LogMessage.Create(".NET Runtime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));
            Logger.Info(LogMessage.Create("Content Root: " + AppContext.BaseDirectory));
            Logger.Info(LogMessage.Create("ApplicationDataDirectory: " + coreConfiguration.ApplicationDataDirectory));
            Logger.Info(LogMessage.Create("BrainDataDirectory: " + coreConfiguration.BrainDataDirectory));
            Logger.Info(LogMessage.Create("WorkingDirectory: " + coreConfiguration.WorkingDirectory));
            Logger.Info(LogMessage.Create("Log File: " + coreConfiguration.LogFilePath));

            // Load Vulcan configuration
            var vulcanConfiguration = VulcanConfiguration.GetConfiguration(builder.Configuration);
            // Registered before RegisterAllServices so that method and the services it adds can be
            // given the same instance. ResourcePrefix on this object is overwritten later, once
            // the server URL is known.
            builder.Services.AddSingleton(vulcanConfiguration);

            // Create platform services configuration with concrete implementations
            var platformServices = new PlatformServices
            {
                HttpClientFactoryType = typeof(ElectronHttpClientFactory),
                ClipboardServiceType = typeof(ElectronClipboardService),
                UrlOpenerType = typeof(ElectronUrlOpener),
                DekuBridgeType = typeof(ElectronDekuBridge),
                NativeCoreUtilitiesType = typeof(ElectronNativeCoreUtilities),
                NativeClientUtilitiesType = typeof(ElectronNativeCoreUtilities),
                PlatformUtilitiesType = typeof(ElectronPlatformUtilities),
                WindowTabManagerAccessorType = typeof(ElectronWindowTabManagerAccessor),
                DekuContainerLocatorType = typeof(ElectronDekuContainerLocator),
                LocalizerHelperType = typeof(DekuLocalizerHelper),
                PersistentApplicationStateType = typeof(ElectronPersistentApplicationState),
                DeepLinkServiceType = typeof(DeepLinkService),
                UpdateHelperType = typeof(ElectronUpdateHelper),
                BackgroundSyncExecutorType = typeof(BackgroundSyncExecutor),
                PlatformAppType = typeof(ElectronPlatformApp),
                BundledResourceProviderType = typeof(ElectronBundledResourceProvider),
                NotificationManagerServiceType = typeof(ElectronNotificationManagerService),
                NativeHandlersBaseType = null,
                AttachmentSourceDirectoryVerifierHelperType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
                ClientSyncOrchestratorType = typeof(ClientSyncOrchestrator),
                RecentSyncsInfoType = typeof(SyncNotificationTracker),
                AttachmentSourceDirectoryVerifierType = typeof(DekuAttachmentSourceDirectoryVerifier),
                FileSystemEventProcessorType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
                AllowProProviderType = typeof(DekuAllowProProvider),
                WindowManagerType = typeof(ElectronWindowManager),
                DeepLinkCoordinatorType = typeof(ElectronDeepLinkCoordinator)
            };

            builder.Services.AddSingleton<ElectronPdfExporter>();
            builder.Services.AddSingleton<ElectronTitleBarService>();
            builder.Services.AddSingleton<DevToolsAccessService>();

            // Registrations made after this call for a service it already registered take
            // precedence when a single instance is resolved.
            builder.Services.RegisterAllServices(builder.Configuration, coreConfiguration, vulcanConfiguration, platformServices);
            
            // Orion
            var orionConfiguration = OrionConfiguration.GetConfiguration(builder.Configuration);
            builder.Services.AddSingleton(orionConfiguration);

            // Local API key authentication
            builder.Services.AddAuthentication()
                .AddScheme<AuthenticationSchemeOptions, LocalOrionApiKeyAuthenticationHandler>("OrionApiKey", null);
            // [Authorize] without a named policy requires an authenticated user under the
            // OrionApiKey scheme. With FallbackPolicy null, endpoints that carry no authorization
            // metadata, such as Blazor and static pages, need no authentication.
            builder.Services.AddAuthorization(options =>
            {
                options.DefaultPolicy = new AuthorizationPolicyBuilder("OrionApiKey")
                    .RequireAuthenticatedUser()
                    .Build();
                options.FallbackPolicy = null;
            });

            // A second AddControllers call adds to the same MVC options. The route-prefix
            // convention is applied to every controller, including those from the Orion assembly
            // added as an application part.
            builder.Services.AddControllers(options =>
            {
                options.Conventions.Add(new OrionApiRoutePrefixConvention());
                // Inserted at index 0 so the JSON Patch formatter is tried before the default JSON
                // input formatter.
                options.InputFormatters.Insert(0, JsonPatchInputFormatterHelper.Get());
            })
                .AddApplicationPart(typeof(OrionControllerBase).Assembly);

            // swagger
            builder.Services.AddSwaggerGen(c =>
            {
                var orionQuickStartDescription =
                    "Welcome to the TheBrain Local API. You can try out the API right here on this page:\n\n" +
                    "* Find your API key in the desktop app under **Settings > User > Local API Key**.\n" +
                    "* Click the `Authorize` button below, paste your key, click `Authorize` then `Close`.\n" +
                    "* Click an endpoint to view its documentation.\n" +
                    "* Click the `Try it out` button, fill out the required items and click the `Execute` button.\n" +
                    "* The resulting request and response are displayed.\n\n" +
                    "You can also see example projects for <a href=\"https://code.example/samples/api-quickstart-blazor\" target=\"_blank\">Blazor</a>,\n" +
                    "<a href=\"https://code.example/samples/api-quickstart-python\" target=\"_blank\">Python</a>,\n" +
                    "and <a href=\"https://code.example/samples/api-quickstart-node\" target=\"_blank\">Node</a>\n" +
                    "on GitHub. Note that these examples target the cloud API — to use them locally, replace the base URL with this server's address (e.g. <code>http://localhost:{port}/api/</code>) and use your local API key.\n\n" +
                    "<hr/>\n\n" +
                    "**App Control** endpoints (under <code>/api/app</code>) are unique to the local API and let you read and change the desktop application state — get the active brain and thought, open brains, navigate to thoughts, etc. These are not available in the cloud API.";
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "TheBrain Local API", Version = "1.0", Description = orionQuickStartDescription });
                OrionSwaggerConfiguration.AddOrionSecurity(c);
                OrionSwaggerConfiguration.AddOrionXmlComments(c);
            });
            // Registers example providers found in the Orion assembly, so Swagger shows sample
            // payloads.
            builder.Services.AddSwaggerExamplesFromAssemblyOf<OrionControllerBase>();

            // ElectronAppStateManager is registered by concrete type and forwarded to
            // IAppStateManager, so both resolve to one singleton.
            builder.Services.AddSingleton<ElectronAppStateManager>();
            builder.Services.AddSingleton<IAppStateManager>(sp => sp.GetRequiredService<ElectronAppStateManager>());

            // Register core app actions and E2E test service
            builder.Services.AddScoped<VulcanShared.Services.ICoreAppActions, VulcanShared.Services.CoreAppActions>();
            builder.Services.AddScoped<VulcanShared.Services.IE2ETestService, VulcanShared.Services.E2ETestService>();

            // External authentication services
            builder.Services.AddSingleton<VulcanShared.Services.ExternalAuth.IExternalAuthProvider, ElectronExternalAuthProvider>();
            builder.Services.AddSingleton<VulcanShared.Services.ExternalAuth.IExternalAuthExchangeService, DekuExternalAuthExchangeService>();
            // Resolves IDekuContainerLocator and casts it, so the concrete type shares the
            // instance registered through PlatformServices. The cast throws if that interface
            // resolves to another type.
            builder.Services.AddSingleton(sp => (ElectronDekuContainerLocator)sp.GetRequiredService<IDekuContainerLocator>());
            // Each VulcanInteractionManager request creates a new DekuInteractionManager. The next
            // line lets the concrete type be resolved directly as well.
            builder.Services.AddTransient<VulcanInteractionManager, DekuInteractionManager>();
            builder.Services.AddTransient<DekuInteractionManager>();

            // Only Windows, macOS and Linux get a file opener. On any other OS, no IFileOpener is
            // registered here.
            if (OperatingSystem.IsWindows())
            {
                builder.Services.AddScoped<IFileOpener, WindowsFileOpener>();
            }
            else if (OperatingSystem.IsMacOS())
            {
                builder.Services.AddScoped<IFileOpener, MacFileOpener>();
            }
            else if (OperatingSystem.IsLinux())
            {
                builder.Services.AddScoped<IFileOpener, LinuxFileOpener>();
            }

            // Windows and macOS use native clipboard classes, while Linux uses the Electron-based
            // one. Other systems get none here.
            if (OperatingSystem.IsWindows())
            {
                builder.Services.AddSingleton<INativeClipboard, WindowsNativeClipboard>();
            }
            else if (OperatingSystem.IsMacOS())
            {
                builder.Services.AddSingleton<INativeClipboard, MacNativeClipboard>();
            }
            else if (OperatingSystem.IsLinux())
            {
                builder.Services.AddSingleton<INativeClipboard, ElectronNativeClipboard>();
            }

            builder.Services.AddSingleton<IFileTypeAccessor, DefaultFileTypeAccessor>();

            builder.Services.AddScoped<VulcanShared.Services.TemplateService>();

            builder.Services.AddScoped<IDekuWidgetProvider, DekuWidgetProvider>();

            builder.Services.AddScoped<IMainThreadDispatcher, ElectronMainThreadDispatcher>();

            builder.Services.AddSingleton<IPlatformUpdateLogic, ElectronPlatformUpdateLogic>();

            // The native handlers are registered directly because the PlatformServices table
            // leaves NativeHandlersBaseType null.
            builder.Services.AddSingleton<INativeHandlersBase, ElectronNativeHandlers>();

            builder.Services.AddSingleton<ElectronBrowserViewManager>();
            builder.Services.AddTransient<IWebEmbedRenderer, ElectronWebEmbedRenderer>();

            builder.Services.AddScoped<IWindowTabManager, ElectronWindowTabManager>();

            builder.Services.AddSingleton(sp => (ElectronDekuBridge)sp.GetRequiredService<IDekuBridge>());
            builder.Services.AddSingleton(sp => (ElectronPersistentApplicationState)sp.GetRequiredService<IPersistentApplicationState>());
            builder.Services.AddScoped<ICrossWindowTabService, ElectronCrossWindowTabService>();
            builder.Services.AddSingleton<ElectronGlobalWebViewPoolManager>();

            // Add CircuitMessageBus
            builder.Services.AddSingleton<VulcanShared.Services.CircuitMessageBus>();
            builder.Services.AddSingleton<VulcanShared.Services.ICircuitMessageBus>(sp => sp.GetRequiredService<VulcanShared.Services.CircuitMessageBus>());
            builder.Services.AddSingleton(sp => (ElectronDeepLinkCoordinator)sp.GetRequiredService<IDeepLinkCoordinator>());
            // Scoped services in Blazor Server live per circuit, so each window's circuit gets its
            // own context and overlay service.
            builder.Services.AddScoped<ElectronCircuitContext>();
            builder.Services.AddScoped<VulcanShared.Services.ICircuitContext>(sp => sp.GetRequiredService<ElectronCircuitContext>());
            // Two CircuitHandler registrations coexist, and Blazor resolves all of them:
            // LoggingCircuitHandler and the per-circuit CrossCircuitOverlayService.
            builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, LoggingCircuitHandler>();

            builder.Services.AddScoped<CrossCircuitOverlayService>();
            builder.Services.AddScoped<VulcanShared.Services.ICrossCircuitOverlayService>(sp =>
                sp.GetRequiredService<CrossCircuitOverlayService>());
            // Forwarding keeps the overlay service's CircuitHandler role and its interface on the
            // same scoped instance within a circuit.
            builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler>(sp =>
                sp.GetRequiredService<CrossCircuitOverlayService>());

            builder.Services.AddScoped<VulcanShared.Services.IDragFeedbackWrapper, ElectronDragFeedbackService>();
            builder.Services.AddSingleton<Venus.Services.ICursorTracker, ElectronCursorTracker>();
            
            builder.Services.AddSingleton<ElectronWindowStateService>();
            builder.Services.AddSingleton<VulcanShared.Services.IWindowStateService>(sp => sp.GetRequiredService<ElectronWindowStateService>());

            builder.Services.AddSingleton<ElectronWindowControlActionService>();
            builder.Services.AddSingleton<VulcanShared.Services.IWindowControlActionService>(sp => sp.GetRequiredService<ElectronWindowControlActionService>());

            builder.Services.AddSingleton<Venus.Services.IFullscreenService, ElectronFullscreenService>();

            // ElectronStartup is registered by concrete type and forwarded to IAppStartup. Main
            // resolves the concrete type after Build to run StartAsync and to supply the exit
            // callback.
            builder.Services.AddSingleton<ElectronStartup>();
            builder.Services.AddSingleton<IAppStartup>(sp => sp.GetRequiredService<ElectronStartup>());
            // Same cast pattern: the concrete helper type maps to the
            // IAttachmentSourceDirectoryVerifierHelper singleton.
            builder.Services.AddSingleton(sp => (DekuAttachmentSourceDirectoryVerifierHelper)sp.GetRequiredService<IAttachmentSourceDirectoryVerifierHelper>());

            // Register the menu service
            builder.Services.AddSingleton<ElectronMenuService>();
            builder.Services.AddSingleton<ElectronWindowEventService>();
            builder.Services.AddSingleton<ElectronPowerMonitorService>();

            // Window states are read from disk before Build because the Electron ready callback
            // and CompleteFirstWindowSetup both use them. FirstOrDefault yields null when nothing
            // is stored.
            var storedWindowStates = ElectronPersistentApplicationState.LoadStoredWindowStates(coreConfiguration);

            // The proxy configuration file is written into the Electron directory before Electron
            // starts, based on the application data directory.
            ElectronProxyService.WriteProxyConfigFileFromDatabase(coreConfiguration.ApplicationDataDirectory, ElectronProxyService.GetElectronDirectory());

            // Declared before UseElectron so later lambdas can capture the variable. It is
            // assigned at Build.
            WebApplication? app = null;
            // The callback runs once Electron reports ready. It registers app-level events and
            // then opens the first window from the first stored state, if any.
            builder.UseElectron(args, async () =>
            {
                ElectronWindowManager.InitializeAppEvents();
                await ElectronWindowManager.CreateFirstWindowAsync(storedWindowStates.FirstOrDefault());
            });

            app = builder.Build();

            // These singletons are resolved right after Build, so each is created once here and
            // shared with the window manager.
            var startup = app.Services.GetRequiredService<ElectronStartup>();
            var persistentApplicationState = app.Services.GetRequiredService<IPersistentApplicationState>();
            var startupChecksService = app.Services.GetRequiredService<StartupChecksService>();
            var electronGlobalPoolManager = app.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>();
            var windowStateService = app.Services.GetRequiredService<ElectronWindowStateService>();
            var windowControlActionService = app.Services.GetRequiredService<ElectronWindowControlActionService>();
            var windowEventService = app.Services.GetRequiredService<ElectronWindowEventService>();
            var circuitMessageBus = app.Services.GetRequiredService<VulcanShared.Services.CircuitMessageBus>();
            var brainPageLocator = app.Services.GetRequiredService<VulcanShared.Control.BrainPageLocator>();
            // Polling starts before the power monitor is wired, so Suspend and Resume apply to an
            // already running service.
            windowEventService.StartPolling();
            var powerMonitor = app.Services.GetRequiredService<ElectronPowerMonitorService>();
            var browserViewManager = app.Services.GetRequiredService<ElectronBrowserViewManager>();
            // On system sleep, window event polling and browser views are paused, and on wake both
            // resume. Handlers are attached before Start so events raised after Start reach them.
            powerMonitor.OnSuspending += () =>
            {
                windowEventService.Suspend();
                browserViewManager.Suspend();
            };
            powerMonitor.OnResuming += () =>
            {
                windowEventService.Resume();
                browserViewManager.Resume();
            };
            powerMonitor.Start();

            LightweightComponentRegistry.Register<LightweightTestComponent>();

            // Each dependency is given to the static ElectronWindowManager before
            // CompleteFirstWindowSetup runs, since that step and the windows it drives use these
            // static references.
            ElectronWindowManager.SetCircuitMessageBus(circuitMessageBus);
            ElectronWindowManager.SetBrainPageLocator(brainPageLocator);
            ElectronWindowManager.SetPageLocators(
                app.Services.GetRequiredService<VulcanShared.Control.PageContainerLocator>(),
                app.Services.GetRequiredService<VulcanShared.Control.BrainsListPageLocator>()
            );
            ElectronWindowManager.SetDekuContainerLocator(app.Services.GetRequiredService<ElectronDekuContainerLocator>());
            ElectronWindowManager.SetGlobalPoolManager(electronGlobalPoolManager);
            ElectronWindowManager.SetWindowStateService(windowStateService);
            ElectronWindowManager.SetWindowControlActionService(windowControlActionService);
            ElectronWindowManager.SetWindowEventService(windowEventService);
            // Receives the stored states, an exit callback that calls ExitApplicationAsync(true,
            // false), and an async callback that publishes the server address.
            ElectronWindowManager.CompleteFirstWindowSetup(
                persistentApplicationState,
                startupChecksService,
                storedWindowStates,
                () => startup.ExitApplicationAsync(true, false),
                async () =>
                {
                    // Wait for server to be listening
                    var timeout = DateTime.UtcNow.AddSeconds(30);
                    // Checks app.Urls every 100 ms for at most 30 seconds, about 300 checks.
                    while (!app.Urls.Any() && DateTime.UtcNow < timeout)
                    {
                        await Task.Delay(100);
                    }
                    var serverUrl = app.Urls.FirstOrDefault();
                    if (serverUrl != null)
                    {
                        ElectronWindowManager.BaseUrl = serverUrl.TrimEnd('/');
                        Logger.Info(LogMessage.Create($"Blazor Server listening on: {serverUrl}"));
                        vulcanConfiguration.ResourcePrefix = serverUrl.TrimEnd('/');
                    }

                    // The application menu is set up here only on macOS, after the server address
                    // is known.
                    if (OperatingSystem.IsMacOS())
                    {
                        var menuService = app.Services.GetRequiredService<ElectronMenuService>();
                        await menuService.SetupApplicationMenuAsync();
                    }
                }
            );

            // Blocks Main until application startup finishes, so the request pipeline below is
            // configured only afterward.
            startup.StartAsync().Wait();

            // Outside the Development environment, errors go to the /Error page and HSTS headers
            // are added.
            if (!app.Environment.IsDevelopment())
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseHttpsRedirection();
            // Shared by all three static file providers, so the browser revalidates every static
            // file instead of reusing a cached copy.
            var noCacheHeader = new Action<StaticFileResponseContext>((ctx) =>
            {
                ctx.Context.Response.Headers.CacheControl = "no-cache";
            });
            // Static file middleware sits before the API key middlewares, so any request it serves
            // from disk returns without reaching them.
            app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = noCacheHeader });

            // Serve Venus framework static files from Venus project directly
            // (Electron launches dotnet from the output folder, so WebRootPath won't point to Venus)
            var venusWebRoot = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..", "Athena", "Venus", "wwwroot"
            ));
            // The path climbs six folders from the output directory. It exists only when running
            // from a source tree, and otherwise this provider is skipped without error.
            if (Directory.Exists(venusWebRoot))
            {
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(venusWebRoot),
                    RequestPath = "/_content/Venus",
                    OnPrepareResponse = noCacheHeader,
                });
            }

            // Serve Vulcan static files from Vulcan.Shared project directly
            var vulcanWebRoot = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..", "Vulcan", "Vulcan.Shared", "wwwroot"
            ));
            // Same six-level climb as the Venus path, serving the shared Vulcan assets under
            // /_content/VulcanShared when that folder exists.
            if (Directory.Exists(vulcanWebRoot))
            {
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(vulcanWebRoot),
                    RequestPath = "/_content/VulcanShared",
                    OnPrepareResponse = noCacheHeader,
                });
            }

            // Register Swagger after static files to ensure proper content type for CSS
            app.UseSwagger(options =>
            {
                options.RouteTemplate = "api/{documentName}/docs.json";
                options.PreSerializeFilters.Add((swagger, httpReq) =>
                {
                    if (swagger.Info?.Description != null)
                    {
                        swagger.Info.Description = swagger.Info.Description.Replace("{port}", httpReq.Host.Port?.ToString() ?? "");
                    }
                });
            });
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/api/v1/docs.json", "TheBrain Local API");
                // RoutePrefix "api" puts the Swagger UI at /api itself.
                c.RoutePrefix = "api";
                c.DocumentTitle = "TheBrain Local API";
                c.InjectStylesheet("/api/swagger-ui/SwaggerDark.css", "screen");
            });

            // Serve dark theme CSS from embedded Orion.Shared resource
            app.MapGet("/api/swagger-ui/SwaggerDark.css", async (CancellationToken cancellationToken) =>
            {
                // Reads the stylesheet embedded in the Orion assembly. If the resource name is not
                // found, the endpoint returns 404.
                var assembly = typeof(OrionControllerBase).Assembly;
                using var stream = assembly.GetManifestResourceStream("Orion.Shared.SwaggerDark.css");
                if (stream == null) return Results.NotFound();
                // The buffer is sized to the whole resource length, and ReadExactlyAsync fills all
                // of it or throws.
                var css = new byte[stream.Length];
                await stream.ReadExactlyAsync(css, cancellationToken);
                // ExcludeFromDescription on this endpoint keeps it out of the generated API
                // document.
                return Results.File(css, "text/css");
            }).ExcludeFromDescription();

            // Three custom middlewares run in order (E2E key, local API key, Electron-only) before
            // routing, so they see requests that reach this point before any endpoint is selected.
            app.UseMiddleware<E2EApiKeyMiddleware>();
            // API key authentication for /api/ endpoints
            app.UseMiddleware<LocalOrionApiKeyMiddleware>();

            app.UseMiddleware<ElectronOnlyMiddleware>();

            // Authentication and authorization must sit between UseRouting and the endpoint
            // mappings so the selected endpoint's authorization metadata is applied.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.MapBlazorHub();
            app.MapRazorPages();
            // Any route not matched by controllers, the hub or Razor pages falls back to the _Host
            // page, which boots the Blazor app.
            app.MapFallbackToPage("/_Host");

            // Blocks the calling thread until the host shuts down.
            app.Run();
        }

        /// <summary>
        /// Walks every configuration key and writes back values with the literal, case-sensitive
        /// token %APPDATA% replaced. For example "%APPDATA%/Data" becomes "&lt;local app
        /// data&gt;/&lt;app folder&gt;/Data". Keys with null values, such as section nodes, are
        /// left alone.
        /// </summary>
        private static void ExpandPlaceholders(IConfiguration configuration)
        {
            var appDataDirectory = GetAppDataDirectory();

            foreach (var pair in configuration.AsEnumerable())
            {
                if (pair.Value != null)
                {
                    configuration[pair.Key] = pair.Value.Replace("%APPDATA%", appDataDirectory);
                }
            }
        }

        /// <summary>
        /// Most platforms use a fixed folder under LocalApplicationData. macOS first checks for a
        /// legacy v9 folder under a hidden directory in the user's home and returns it if it
        /// exists.
        /// </summary>
        private static string GetAppDataDirectory()
        {
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TheBrain");
            }
            else if (OperatingSystem.IsMacOS())
            {
                var userHome = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                var legacyV9Path = Path.Combine(userHome, ".TheBrain", "v9");

                if (Directory.Exists(legacyV9Path))
                {
                    return legacyV9Path;
                }

                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TheBrain");
            }
            else
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TheBrain");
            }
        }

        /// <summary>
        /// Sets WorkingDirectory and BrainDataDirectory per OS. It overwrites whatever
        /// configuration supplied, and only the macOS branch reads an existing value
        /// (ApplicationDataDirectory).
        /// </summary>
        static void SetDirectories(CoreConfiguration coreConfiguration)
        {
            if (OperatingSystem.IsWindows())
            {
                coreConfiguration.WorkingDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    "BrnTmp");

                // On Windows, Documents\Brains is chosen when it contains user brain folders;
                // otherwise the profile's Brains folder is used without checking that it exists.
                var documentsBrains = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Brains");
                var userBrains = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Brains");
                coreConfiguration.BrainDataDirectory = TheBrain.Client.ClientLogic.ContainsUserBrainFolders(documentsBrains)
                    ? documentsBrains
                    : userBrains;
            }
            else if (OperatingSystem.IsMacOS())
            {
                coreConfiguration.WorkingDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Working");

                var userHome = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                var documentsBrains = Path.Combine(userHome, "Documents", "Brains");
                var userBrains = Path.Combine(userHome, "Brains");
                // macOS makes the same Documents-versus-home choice as Windows but also checks
                // that the chosen folder exists. If it does not, it falls back to Brains under
                // LocalApplicationData.
                var userBrainsDir = TheBrain.Client.ClientLogic.ContainsUserBrainFolders(documentsBrains)
                    ? documentsBrains
                    : userBrains;
                if (Directory.Exists(userBrainsDir))
                {
                    coreConfiguration.BrainDataDirectory = userBrainsDir;
                }
                else
                {
                    coreConfiguration.BrainDataDirectory = Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Brains");
                }
            }
            else if (OperatingSystem.IsLinux())
            {
                // Linux uses fixed tmp and Brains folders in the user profile with no existence
                // checks.
                coreConfiguration.WorkingDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    "tmp");
                coreConfiguration.BrainDataDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    "Brains");
            }
            else
            {
                // Any other OS gets the same paths as Linux.
                coreConfiguration.WorkingDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    "tmp");
                coreConfiguration.BrainDataDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    "Brains");
            }
        }

    }
}
