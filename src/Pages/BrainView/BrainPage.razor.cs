/*
 * Maps several brain, thought, focus, edit, link and event URLs, plus /new-note and /brainbox,
 * onto one host that wraps the shared VulcanShared brain page in a DekutronContainer. Route values
 * pass down unchanged, along with the user id and callbacks. The callbacks route the inner page's
 * lifecycle events to the attachment directory helper and to the tab that holds this page.
 * Component references captured during rendering are linked together in OnAfterRender. After setup
 * completes, the tab's brain id, name and icon are refreshed. Disposal releases the inner page
 * before the container.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;
using VulcanShared;
using VulcanShared.Model;
using System.Runtime.InteropServices;
using ElectronNET.API;
using Deku.Services;
using Dekutron.Services;
using Venus;
using TheBrain.Client;
using SkiaSharp;

namespace Dekutron.Pages.BrainView
{
    /// <summary>
    /// For /new-note and /brainbox no route values are bound, so every id string passed down stays
    /// null and EnterEditMode stays false.
    /// </summary>
    [Route("/brain/{BrainIdString}")]
    [Route("/brain/{BrainIdString}/{ThoughtIdString}")]
    [Route("/brain/{BrainIdString}/{ThoughtIdString}/focus/{FocusedIdString}")]
    [Route("/brain/{BrainIdString}/{ThoughtIdString}/focus/{FocusedIdString}/edit/{EnterEditMode:bool}")]
    [Route("/brain/{BrainIdString}/{ThoughtIdString}/edit/{EnterEditMode:bool}")]
    [Route("/brain/{BrainIdString}/{ThoughtIdString}/link/{LinkIdString}")]
    [Route("/brain/{BrainIdString}/event/{EventIdString}")]
    [Route("/new-note")]
    [Route("/brainbox")]
    public class BrainPage : VenusComponentBase, IAsyncDisposable
    {
        #region Kezaweb private members

        [Inject] private VulcanShared.Model.BrainIconManager BrainIconManager { get; set; }
        [Inject] private ElectronCircuitContext CircuitContext { get; set; }
        [Inject] private IWindowManager WindowManager { get; set; }
        [Inject] private TabState TabState { get; set; }
        [Inject] private DekuAttachmentSourceDirectoryVerifierHelper AsdvHelper { get; set; }
        [Inject] private VenusSession VenusSession { get; set; }
        [Inject] private VulcanClientInfo ClientInfo { get; set; }

        #endregion

        #region Parameters

        [Parameter] public string BrainIdString { get; set; }
        [Parameter] public string ThoughtIdString { get; set; }
        [Parameter] public string FocusedIdString { get; set; }
        [Parameter] public string LinkIdString { get; set; }
        [Parameter] public string EventIdString { get; set; }
        [Parameter] public bool EnterEditMode { get; set; }

        #endregion



        #region Code-Behind

        private DekutronContainer _dekutronContainer;
        private VulcanShared.Pages.BrainView.BrainPage _brainPage;

        /// <summary>
        /// Hosts the shared brain page inside the container and wires up its callbacks.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DekutronContainer>(0);
            // The fragment runs when the container renders itself, not during this method, so the
            // inner page is built as the container's child content.
            builder.AddAttribute(1, "PageFragment", (RenderFragment)(pageBuilder =>
            {
                pageBuilder.OpenComponent<VulcanShared.Pages.BrainView.BrainPage>(2);
                pageBuilder.AddComponentParameter(3, "UserIdString", ClientInfo.UserId.ToString());
                pageBuilder.AddComponentParameter(4, "BrainIdString", BrainIdString);
                pageBuilder.AddComponentParameter(5, "ThoughtIdString", ThoughtIdString);
                pageBuilder.AddComponentParameter(6, "LinkIdString", LinkIdString);
                pageBuilder.AddComponentParameter(7, "FocusedIdString", FocusedIdString);
                pageBuilder.AddComponentParameter(8, "EventIdString", EventIdString);
                pageBuilder.AddComponentParameter(9, "EnterEditMode", EnterEditMode);
                // The callback is bound to whatever _dekutronContainer holds when the fragment
                // executes. It therefore depends on the reference captured at sequence 16 having
                // been assigned by then.
                pageBuilder.AddComponentParameter(10, "OnNavigateToBrain",
                    EventCallback.Factory.Create<VulcanShared.NavigateToBrainEventArgs>(this, _dekutronContainer.HandleNavigateToBrainAsync));
                pageBuilder.AddComponentParameter(11, "OnBrainPageSetupComplete",
                    (Action<IInteractionContext>)HandleBrainPageSetupComplete);
                // The monitoring and render-complete callbacks start asynchronous helper work
                // without awaiting it. They pass it through EnableExceptionLogging with a tag
                // naming the source. Stopping monitoring is a plain synchronous call.
                pageBuilder.AddComponentParameter(12, "BeginMonitoringBrainDirectory",
                    (Action<IInteractionContext>)(brainPage => { AsdvHelper.BeginMonitoringBrainPageAsync(brainPage).EnableExceptionLogging("BrainPage.BeginMonitoringBrainDirectory"); }));
                pageBuilder.AddComponentParameter(13, "StopMonitoringBrainDirectory",
                    (Action<IInteractionContext>)(brainPage => { AsdvHelper.StopMonitoringBrainPage(brainPage); }));
                pageBuilder.AddComponentParameter(14, "OnPlexRenderComplete",
                    (Action<IInteractionContext>)(brainPage => { AsdvHelper.HandlePlexRenderCompleteAsync(brainPage, true).EnableExceptionLogging("BrainPage.OnPlexRenderComplete"); }));
                // This capture and the one at sequence 16 both feed OnAfterRender, which needs
                // both instances to link them.
                pageBuilder.AddComponentReferenceCapture(15, value => _brainPage = (VulcanShared.Pages.BrainView.BrainPage)value);
                pageBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(16, value => _dekutronContainer = (DekutronContainer)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The link is attempted only on the first render. If either reference is still null at
        /// that point, SetPageContext is never called, because later renders skip this block.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            // Wire up page references after component renders
            if (firstRender && _dekutronContainer != null && _brainPage != null)
            {
                _dekutronContainer.SetPageContext(_brainPage);
            }
        }

        /// <summary>
        /// Called when BrainPage setup completes (kzins).
        /// Lets the attachment directory helper know the page was updated, and updates the tab display.
        /// </summary>
        private void HandleBrainPageSetupComplete(IInteractionContext brainPage)
        {
            // The helper update is discarded rather than awaited, so the tab display is updated
            // immediately without waiting for it to finish.
            _ = AsdvHelper.HandleBrainPageUpdatedAsync(brainPage, true)
                .EnableExceptionLogging("BrainPage.HandleBrainPageSetupComplete");

            // Update tab display
            UpdateTabFromBrainContext(brainPage);
        }

        /// <summary>
        /// Updates the tab's brain id, name and icon from the BrainPage's brain context.
        /// </summary>
        private void UpdateTabFromBrainContext(IInteractionContext brainPage)
        {
            if (brainPage.Brain == null)
            {
                return;
            }

            var windowManager = WindowManager as ElectronWindowManager;
            if (windowManager == null)
            {
                return;
            }

            var windowTabManager = windowManager.GetWindowTabManager(CircuitContext.WindowId);
            if (windowTabManager == null)
            {
                return;
            }

            // Find this page's tab by TabState.TabId
            var tab = windowTabManager.Tabs.FirstOrDefault(t => t.Id == TabState.TabId);
            if (tab == null)
            {
                return;
            }

            // Update brain info on the tab
            var brain = brainPage.Brain;
            // Tracks whether any tab field actually differs, so RefreshTabsUI runs only on a real
            // change. Reopening the same brain with the same icon path triggers no refresh.
            bool changed = false;

            if (tab.BrainId != brain.Id || tab.BrainName != brain.Name)
            {
                tab.BrainId = brain.Id;
                tab.BrainName = brain.Name;
                changed = true;
            }

            // The thumbnail path depends on both the brain id and the user id from the brain's
            // access context, so the same brain opened under another user can change the icon.
            var iconSrc = BrainIconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext.UserId);
            if (tab.BrainIconSrc != iconSrc)
            {
                tab.BrainIconSrc = iconSrc;
                changed = true;
            }

            if (changed)
            {
                windowTabManager.RefreshTabsUI();
            }
        }

        /// <summary>
        /// Disposes the inner brain page first and the container second. Each is null-checked
        /// because its reference may never have been captured.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_brainPage != null)
            {
                await _brainPage.DisposeAsync();
            }
            if (_dekutronContainer != null)
            {
                await _dekutronContainer.DisposeAsync();
            }
        }

        #endregion
    }
}
