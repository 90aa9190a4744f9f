/*
 * Carries, for each service slot, the implementation type a platform supplies. RegisterAllServices
 * reads it once and registers each non-null slot, mostly as a singleton.
 */
namespace Deku.Services.Model;

/// <summary>
/// The platform's implementation type for each service slot, handed to RegisterAllServices. A null
/// slot registers nothing.
/// </summary>
public class PlatformServices
{
    public Type? HttpClientFactoryType { get; set; }
    public Type? ClipboardServiceType { get; set; }
    /// <summary>
    /// Registered for IUrlOpener and also served as IBrowserLauncher from the same instance, so
    /// this type must implement both.
    /// </summary>
    public Type? UrlOpenerType { get; set; }
    public Type? DekuBridgeType { get; set; }
    public Type? NativeCoreUtilitiesType { get; set; }
    /// <summary>
    /// When equal to NativeCoreUtilitiesType, both interfaces share one instance.
    /// </summary>
    public Type? NativeClientUtilitiesType { get; set; }
    public Type? PlatformUtilitiesType { get; set; }
    /// <summary>
    /// The only slot registered per circuit rather than as a singleton.
    /// </summary>
    public Type? WindowTabManagerAccessorType { get; set; }
    public Type? DekuContainerLocatorType { get; set; }
    public Type? LocalizerHelperType { get; set; }
    public Type? PersistentApplicationStateType { get; set; }
    public Type? DeepLinkServiceType { get; set; }
    public Type? UpdateHelperType { get; set; }
    public Type? BackgroundSyncExecutorType { get; set; }
    public Type? PlatformAppType { get; set; }
    public Type? BundledResourceProviderType { get; set; }
    public Type? NotificationManagerServiceType { get; set; }
    public Type? NativeHandlersBaseType { get; set; }
    public Type? AttachmentSourceDirectoryVerifierHelperType { get; set; }
    public Type? ClientSyncOrchestratorType { get; set; }
    public Type? RecentSyncsInfoType { get; set; }
    public Type? AttachmentSourceDirectoryVerifierType { get; set; }
    /// <summary>
    /// When equal to AttachmentSourceDirectoryVerifierHelperType, both registrations share one
    /// instance.
    /// </summary>
    public Type? FileSystemEventProcessorType { get; set; }
    public Type? AllowProProviderType { get; set; }
    public Type? WindowManagerType { get; set; }
    public Type? DeepLinkCoordinatorType { get; set; }
}
