using Dekutron.Services.Commands;
using Dekutron.Views;
using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using KezaCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using TheBrain;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Extensions;
using TheBrain.Core.LocalData;
using TheBrain.Core.Model;
using TheBrain.Core.Model.Definition;
using TheBrain.Core.Model.Transient;
using TheBrain.Proxies;
using TheBrain.Sys;
using TheBrain.Sys.Exceptions;
using UglyToad.PdfPig;
using Venus;
using Venus.CommandManager;
using VulcanShared.Components;
using VulcanShared.Components.Data;
using VulcanShared.Pages;
using VulcanShared.Resources;
using VulcanShared.Services;
using Microsoft.Extensions.FileSystemGlobbing.Internal;
using TheBrain.Core.Response;
using UglyToad.PdfPig.Core;
using VulcanShared.Helpers;
using Dekutron.Services;
using System.Reflection.Metadata;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Core.Model.Recognition.Classifier;
using static Dekutron.Services.MicrosoftDetailsService;

namespace Dekutron.Pages;

public partial class DekutronContainer
{
    public class DekutronSettings
    {
        public string? VulcanProxyUrl { get; set; }

        public bool VulcanProxyIsDefault { get; set; }

        public string? CloudProxyUrl { get; set; }

        public string? BrainProxyUrl { get; set; }
    }

    public static DekutronContainer? Instance { get; set; }

    /// <summary>
    /// Pages (and other components) register #preview-download links here. When the user
    /// clicks one, Electron's will-download fires on the Projection preview window and we
    /// look up by URL to know this click came from a specific .11c file preview.
    ///
    /// Using a registry rather than letting the UI child claim any download in a time
    /// window: multiple pages may preview at once (download pane, search pane, recyclebin,
    /// settings), and in-page downloads (PrepInstall's key binary) would otherwise be
    /// hijacked by whichever preview happened last. Each registration is removed when its
    /// download completes, is cancelled, or its target window closes.
    /// </summary>
    public readonly Dictionary<string, PreviewDownloadRegistration> PreviewDownloads = new();

    public const string DekutronShutdownPath = @"api/dekutron/app/shutdown";

    public bool MustRegister { get; set; }
    public bool MustLogin { get; set; }
    public bool HasConfig { get; set; }

    public Venus.NavigationManager? _navManager { get; set; }

    public List<VulcanUser> Users { get; set; } = new();
    public EditContext? LoginContext;
    public string? Token { get; set; }
    public string? UserName { get; set; }
    public bool Busy { get; set; }

    public VulcanAccountService? _vulcanAccountService;
    public VulcanAccountService VulcanAccountService => _vulcanAccountService!;

    public VulcanService? _vulcanService { get; set; }

    public VulcanService VulcanService => _vulcanService!;

    public IGlobalWebView GlobalWebView { get; } = CreateGlobalWebView();

    private static IGlobalWebView CreateGlobalWebView()
    {
        // Root's render tree creates its own web view slot so pages that inject
        // IGlobalWebView get the same instance root's JS-interop callbacks arrive on.
        // Default mode: desktop (Electron available). The shared account-on-web path
        // applies the mobile UA later via SetDesktopMode().
        return new ElectronGlobalWebViewSlot();
    }
    public int Availability { get; set; }

    public async Task LoginAsync( bool onlyIfAuthenticated = false )
    {
        if (_vulcanService != null)
            _vulcanService.Token = null;
        VulcanUserId = 0;
        UserName = null;
        Password = null;
        QueryMode? oldMode = Query?.QueryMode;

        if (!string.IsNullOrWhiteSpace(VulcanUserId.ToString()) && !string.IsNullOrWhiteSpace(Password))
        {
            Busy = true;

            try
            {
                var result = await VulcanAccountService.Login(_vulcanService, VulcanUserId, Password);
                if (result.Error == VulcanLoginError.None)
                {
                    // build the user menu
                    await GetUserMenuFromVulcan(_vulcanService);
                    ThisDb = new Thought().Pin(_stem, ThoughtTypeId.Database, _settings.PersonalDb, true, true);

                    if (oldMode == null) //*was* logged in first time
                    {
                        Query = new Query();
                        Query.QueryMode = QueryMode.thoughts;
                        if (_vulcanAccountService != null)
                        {
                            Toaster.TopFor("Logged in as: " + _vulcanAccountService.AuthenticatingUser.Title, 2);
                        }
                    }
                    else
                        Query = new Query();

                    Query.QueryMode = oldMode;
                    LoadData();
              
                }
                else
                {
                    // A missing network keeps the toast up for 5 seconds, and other login errors
                    // for 3.
                    Toaster.TopFor(result.ErrorMessage, result.Error == VulcanLoginError.NoNetwork ? 5 : 3);
                }
                Busy = false;
            }
            catch        
            {
                //needed for face logins
                Busy = false;
            }

        }
    }

    public void OnPasswordLinkChanged( VulcanUser item )
    {
        _vulcanAccountService!.OnStorePasswordChanged(item);
    }

    public string AuthenticationMessage { get; set; } = "Please enter account credentials.";

    /// <summary>
    /// Any dialog result other than Login returns true without contacting the account service. A
    /// failed login returns false, with the error shown in AuthenticationMessage.
    /// </summary>
    public async Task<bool> SubmitLoginAsync(DialogResult result, EditContext context)
    {
        if (result == DialogResult.Login)
        {
            Busy = true;
            var form = context.Model as AuthenticatePage;
            AuthenticationMessage = "Logging in...";
            StateHasChanged();
            try
            {
                var (loginResult, svcRef) = await VulcanAccountService.LoginAsync(form!.VulcanUserId, form!.Password!);
                if (loginResult.Error != VulcanLoginError.None)
                {
                    AuthenticationMessage = loginResult.ErrorMessage;
                }
                else
                {
                    // The service returned by a successful login replaces the current one for all
                    // later calls.
                    _vulcanService = svcRef;
                    return true;
                }
            }
            catch (Exception err)
            {
                AuthenticationMessage = err.Message;
            }
            Busy = false;
            StateHasChanged();
            return false;
        }
        return true;
    }

    public string? Password { get; set; }

    public SettingsProfile SettingsProfile { get; set; } = null!;

    public Settings _settings => SettingsProfile.Settings;

    public string CursorName
    {
        get
        {
            return _frame.CursorName ?? "";
        }
        set
        {

        }
    }

    public int InputWidth
    {
        get
        {
            return _frame.InputWidth;
        }
        set
        {

        }
    }

    public void SetInputWidth(int width)
    {
        // A render happens only when the width actually changes.
        if (_frame.InputWidth != width)
        {
            _frame.InputWidth = width;
            StateHasChanged();
        }
    }

    public async Task Shutdown(bool kill)
    {
        await Electron.App.QuitAsync();
    }

    public string? ExclusiveInteractionImagePath
    {
        get
        {
            return _settings?.ExclusiveInteractionImagePath;
        }
        set
        {

        }
    }

    public List<VulcanMenuItem> VulcanMenuItems { get; set; } = new();

    private async Task<List<VulcanMenuItem>> GetUserMenuFromVulcan(VulcanService vulcanService)
    {
        var items = await vulcanService.GetAsync<List<VulcanMenuItem>>(GetUserMenuRequest(
           vulcanService.AuthenticatedUser, _settings.AuthenticatedDevice, Filter.MenuTitle));
        // The fetched list replaces VulcanMenuItems, and the same list is returned.
        VulcanMenuItems = items;
        return items;
    }

    public List<VulcanMenuItem> ReadJsonMenuItems()
    {
        // The relative path resolves against the process working directory.
        var s = System.IO.File.ReadAllText(System.IO.Path.Combine("wwwroot", "vulcanmenuitems.json"));

        var items = JsonHelper.Deserialize<List<VulcanMenuItem>>(s);

        return items;
    }

    public async Task _GetUserMenuFromVulcanAsync()
    {
        _vulcanService = _GetService();
        if( _vulcanService != null )
            await GetUserMenuFromVulcan( _vulcanService );
    }

    public VulcanService? _GetService()
    {
        var config = ConfigurationManager.Current;

        VulcanService? vulcanService = null;
        var vulcanUserId = SettingsProfile.Settings.AuthenticatedUserId;
        var token = SettingsProfile.Settings.AuthenticationToken;

        // A service is built only when the saved user id is nonzero and both the token and the
        // proxy are non-blank. Otherwise the result is null.
        if (vulcanUserId != 0 && !string.IsNullOrWhiteSpace(token) && 
            !string.IsNullOrWhiteSpace(SettingsProfile.Settings.VulcanProxy))
        {
            try
            {
                vulcanService = new VulcanService(config!, SettingsProfile.Settings.VulcanProxy, vulcanUserId, 
                    token, TimeSpan.FromSeconds(SettingsProfile.Settings.VulcanTimeoutInSeconds));
                var vulcanUser = _RegisterVulcanService(vulcanService);
                vulcanService.AssociatedUser = new VulcanUser() { VulcanUserId = vulcanUserId, 
                    FirstName = vulcanService.AuthenticatedUser!.Title, Token = token };
            }
            catch( Exception e )
            {

            }
           
        }

        return vulcanService;
    }

    public void _RegisterVulcanService(VulcanService svc, VulcanUser vulcanUser)
    {
    }

    public VulcanUser? _RegisterVulcanService(VulcanService svc)
    {
        // AssociatedUser is filled from AuthenticatedUser only when it is unset, so an existing
        // association is kept.
        if( svc.AssociatedUser == null )
        {
            svc.AssociatedUser = new VulcanUser() { VulcanUserId = svc.AuthenticatedUser!.Id, 
                FirstName = svc.AuthenticatedUser.Title };
        }



        return null;
    }

    // Bumped up offline canvas size so pinch/scroll has more height to work with
    // without blurring or stretching the rendered graph.
    public double OfflineCanvasHeight { get; set; } = 4000;
    public double OfflineCanvasWidth { get; set; } = 4000;

    public string PaneWidth { get => _frame.PaneWidth; }
    public string GetThoughtWidth
    {
        get => $"{GetThoughtWidthNumber}px";
    }
    /// <summary>
    /// The width is fixed, so GetThoughtWidth is always "420px".
    /// </summary>
    public int GetThoughtWidthNumber => 420; // Locked: left pane is permanently hidden, use full screen width

    /// <summary>
    /// In tab mode the second graph takes no width.
    /// </summary>
    public int GetThought2WidthNumber => SearchGraphsInTabs ? 0 : _frame.Thoughts2WidthNumber;
    public string GetThought2Width
    {
        get => $"{GetThought2WidthNumber}px";
    }

    public string GetSearchWidth
    {
        get => $"{GetSearchWidthNumber}px";
    }

    /// <summary>
    /// In tab mode the search pane takes no width.
    /// </summary>
    public int GetSearchWidthNumber => SearchGraphsInTabs ? 0 : _frame.SearchWidthNumber;

    public string ThemeCursor
    {
        get
        {
            var n = SettingsProfile.CurrentTheme.Name;
            // Only the theme named "Aquarium" gets the crosshair cursor.
            if (n == "Aquarium")
                return "crosshair";
            else
                return "default";
        }
    }

    public void OnPinchX(double scale)
    {
        //12 must match canvasWidth in VulcanGraph
        var x = (int)(GetThought2WidthNumber * scale);
        // The scaled width plus the 12 px canvas margin is clamped to 100..800. For example, 300
        // px at scale 1.5 gives 450 + 12 = 462, while scale 0.2 gives 60 + 12 = 72, which is
        // raised to 100. When SearchGraphsInTabs is set, the base width reads as 0, so the stored
        // width becomes 100.
        _frame.Thoughts2WidthNumber = x + 12 < 100 ? 100 : x + 12 > 800 ? 800 : x+12;
        StateHasChanged();
    }

    public void OnPinchY(double scale)
    {

        // The table height is scaled and never drops below one row. The pane below follows at
        // table height + 200, so 400 at scale 1.5 gives a table of 600 and a pane of 800. Anything
        // over 1000 is capped at 1000, and the pane then shrinks to 200.
        var x = (int)(THOUGHTTABLEHEIGHT * scale);
        THOUGHTTABLEHEIGHT = x < TABLEROWHEIGHT ? TABLEROWHEIGHT : x;
        if (THOUGHTTABLEHEIGHT > 1000)
        {
            _frame.Thoughts3Height = 200;
            THOUGHTTABLEHEIGHT = 1000;
        }
        else
        {
            _frame.Thoughts3Height = THOUGHTTABLEHEIGHT + 200;
        }
        // A pane taller than MaxTableHeight no longer fits, so the layout switches to the Browser
        // display mode instead.
        if( _frame.Thoughts3Height > MaxTableHeight )
        {
            GoToDisplayMode(DisplayMode.Browser);
        }
        StateHasChanged();
    }

    /// <summary>
    /// The frame stores a percentage, which is returned here as a factor, for example 125 becomes
    /// 1.25.
    /// </summary>
    public double DisplayMultiplier => _frame.DisplayMultiplier / 100.0;
    
    /// <summary>
    /// Zoom is added in percentage points, for example 100 + 10 gives "110%".
    /// </summary>
    public string ZoomedDisplayMultiplier => (_frame.DisplayMultiplier + _frame.Zoom).ToString() + "%";

    public int THOUGHTTABLEHEIGHT
    {
        get
        {
            return _frame.ThoughtTableHeight;
        }
        set
        {
            _frame.ThoughtTableHeight = value;

        }
    }

    public int SEARCHTABLEHEIGHT
    {
        get
        {
            return _frame.SearchTableHeight;
        }
        set
        {

            _frame.SearchTableHeight = value;
        }
    }

    public string? GetPaneColor
    {
        get
        {
            // Without a theme, a fixed fallback color is used.
            if (SettingsProfile.CurrentTheme != null)
                return "background-color:" + SettingsProfile.CurrentTheme.PaneColor;
            else
                return "background-color:#03005d9f";
        }
    }

    public string GetThoughtTypeColor
    {
        get
        {
            if (SettingsProfile.CurrentTheme != null)
                return "background-color:" + SettingsProfile.CurrentTheme.ThoughtTypeColor;
            else
                return "background-color:#6b7b00";
        }
    }

    public string? GetThought2TypeColor
    {
        get
        {
            if (SettingsProfile.CurrentTheme != null)
                return "background-color:" + SettingsProfile.CurrentTheme.Thought2TypeColor;
            else
                return "background-color:#3b5b00";
        }
    }

    public string? GetSearchTypeColor
    {
        get
        {
            if (SettingsProfile.CurrentTheme != null)
                return "background-color:" + SettingsProfile.CurrentTheme.SearchTypeColor;
            else
                return "background-color:#3b5b00";
        }
    }

    public bool IsEditing { get; set; }

    /// <summary>
    /// Clears and re-renders before the empty check, so an empty store still blanks the previous
    /// result. Database thoughts and ordinary thoughts get a fresh depth-1 query in both
    /// directions. A Brain thought keeps the current Query. BrowserOnly and ThoughtGraph plans use
    /// mode all, SearchGraph uses thoughts, and any other plan keeps thoughts.
    /// </summary>
    public async Task LoadBrowseListAsync(TheBrain.Core.Model.Thought thought)
    {
        QueryResult = null;

        StateHasChanged();

        if ( Thoughts.Count == 0 )
        {
            Toaster.TopFor(m_ErrorNoThoughtsText,3);
            return;
        }

        Query query = Query;

        if (thought.TypeId == ThoughtTypeId.Database )
        {


            query =new Query() { Target = thought,  Depth = 1, 
                Direction = TheBrain.Core.Direction.IncomingAndOutgoing, ThoughtId=thought.Id,
                QueryMode = QueryMode.thoughts };

            if (DisplayPlan == DisplayPlan.BrowserOnly)
                query.QueryMode = QueryMode.all;
            else if(DisplayPlan == DisplayPlan.SearchGraph)
                query.QueryMode = QueryMode.thoughts;
            else if( DisplayPlan == DisplayPlan.ThoughtGraph)
                query.QueryMode = QueryMode.all;

        }
        else if( thought.TypeId != ThoughtTypeId.Brain)
        {
            query = new Query() { Target = thought, Depth = 1, 
                Direction = TheBrain.Core.Direction.IncomingAndOutgoing, ThoughtId=thought.Id, 
                QueryMode = QueryMode.thoughts };

            if (DisplayPlan == DisplayPlan.BrowserOnly)
                query.QueryMode = QueryMode.all;
            else if (DisplayPlan == DisplayPlan.SearchGraph)
                query.QueryMode = QueryMode.thoughts;
            else if (DisplayPlan == DisplayPlan.ThoughtGraph)
                query.QueryMode = QueryMode.all;
        }

        // The graph context only changes outside the Browser display mode.
        CheckAndSelectGraph(GraphContext.Search, query, thought.Id);

        await GetLoginServiceTask( DekutronService.GetQueryResult( query, user => OnLoadBrowseList(user, thought) ) );     
    }

    public void CheckAndSelectGraph(GraphContext context, Query? query, Guid thoughtId)
    {
        // In Browser mode the current graph context is left as it is.
        if (DisplayMode != DisplayMode.Browser)
        {
            SelectGraphContext(context, thoughtId);
        }
    }

    public List<ValueTuple<Thought, int>>? SearchIdsVersions { get; set; }

    public async Task OpenBrowseViewAsync(TheBrain.Core.Model.Thought thought)
    {
        if( thought.TypeId == ThoughtTypeId.Web)
        {
            try
            {
                if (_browseHistory.Count > 0) // so local file browse history won't be crowded out
                    _browseHistory.RemoveAt(_browseHistory.Count - 1);
                var path = DekutronService.GetCachePathForThought(thought, LocalDataCacheTypes.FileCache);

                if (path == null)
                {
                    // This changes the type of the thought object passed in, so it stays File for
                    // every holder of that object. With no cached copy, the title is used as a
                    // local file path.
                    thought.TypeId = ThoughtTypeId.File; // thought name is the url
                    // Directories live in the DB with an empty-string name; File.OpenText can't
                    // load one, so surface a friendly message rather than a 404.
                    if (string.IsNullOrEmpty(thought.Title))
                    {
                        ShowIFrame(new InteractionMessage(InteractionMessage.HumanMessage,
                            "This thought has no name, and names point to URLs. It cannot be opened."));
                        return;
                    }
                    try
                    {
                        FilePath = thought.Title;
                        FileContent = File.OpenText(thought.Title).ReadToEnd();
                    }
                    catch
                    {
                        //see if it is a url
                        var address = MakeValidUrl(thought.Title);
                        // FilePath was set to the title just before the read, so both parts of the
                        // message show the same name.
                        ShowIFrame(new InteractionMessage(InteractionMessage.HumanMessage, $"The file at {thought.Title} is not on this system." +
                            $" If in fact the file is at a URL then add the prefix 'http://' to the name of the thought and reopen," +
                            $" i.e., 'http://{FilePath}'."));
                    }
                }
                else
                {
                    ShowIFrame(new InteractionMessage(InteractionMessage.FileMessage + thought.Name,
                        "Reopen this in your own web browser."));
                }

                StateHasChanged();

            }
            catch (Exception e)
            {
                Toaster.TopFor(e.Message, 3);
            }
        }
        else if( thought.TypeId == ThoughtTypeId.Database)
        {
            // Local DBs run in-process via SQLite. No file on this machine (e.g. opened on a
            // server whose library exists but whose .11d wasn't copied over) means no data, so
            // surface a message instead of a cryptic sqlite error further down.
            if (!DekutronService.HasLocalDb(thought.Name!))
            {
                Toaster.TopFor($"{GetThoughtName(thought)}: no local database file found.", 4);
                return;
            }

            if (SearchGraphsInTabs && BrainTabs.Count <= 1)
            {
                // First clicked DB auto-pins to tab 0 so the tab bar renders.
                OpenDbInTab(thought);
                return;
            }

            // Once a database is on display, or there is browse history, the existing context is
            // reused through LoadBrowseListAsync instead of building a new offline context.
            if (DisplayDatabase || _browseHistory.Count > 0)
            {
                await LoadBrowseListAsync(thought);
            }
            else
            {

                // The local DB is selected on the service before the BrainContext below is built
                // from that same service.
                DekutronService.SetLocalDb(thought.Name!);

                DbName = thought.Name;

                Query = new Query() { Target = thought, Depth = 1, Direction = TheBrain.Core.Direction.IncomingAndOutgoing };
                try
                {
                    // The offline context is labelled "offline" because no account is involved.
                    BrainContext = new BrainContext(DekutronService)
                    {
                        UserName = "offline"
                    };

                    QueryResult = BrainContext.GetQueryResult(Query);

                    ApplyDataSourceToThoughts(DekutronService, BrainContext.LocalDbEntityStore.Thoughts, QueryResult.Thoughts,
                        false);

                    IQueryable<Link> links = BrainContext.LocalDbEntityStore.Links;

                    if (QueryResult != null && QueryResult.LinkIds != null)
                    {
                        links = QueryResult.ApplyLinkResultAttributesToLinks(BrainContext.DataSource,
                            BrainContext.LocalDbEntityStore.Links);
                    }

                    SearchThoughtsTable = new BrainThoughtsTable
                    {
                        Thoughts = BrainContext.LocalDbEntityStore.ThoughtsToList(PaneFilterType.Everything),
                        ThoughtType = thought.TypeAsThought,
                        Query = new Query() { QueryMode = QueryMode.all }
                    };

                    if (DisplayPlan == DisplayPlan.BrowserOnly)
                    {
                        if (SearchThoughtsTable.Thoughts.Count == 0) // having synthetic versions
                        {
                            // thought store is empty so browse from thought!
                            var x = new Query() { Target = thought, Depth = 1,
                                 Direction = TheBrain.Core.Direction.IncomingAndOutgoing, 
                                QueryMode = QueryMode.all }; // and here it must be thought mode, otherwise dmenu keywords search wrong table

                            // The previous result is cleared and rendered away before the async
                            // load, so the old graph is not shown while the new one is fetched.
                            QueryResult = null;

                            StateHasChanged();

                            await GetLoginServiceTask(DekutronService.GetQueryResult(x, user => OnLoadBrowseList(user, thought, true)));
                        }
                        else
                        {
                            StateHasChanged();
                        }

                    }
                    else
                    {
                        Query.QueryMode = QueryMode.all; // thoughts are empty cause nothing selected
                        SelectGraphContext(GraphContext.Search);
                        SearchThoughtsTableCopy = SearchThoughtsTable.DeepCopy();
                    }

                    // The count is taken after the table above has been built.
                    LocalDbThoughtCount = ThoughtStore.Count(true);

                    // Set only after every step above succeeds. If anything throws, the toast is
                    // shown and DisplayDatabase stays false, so the next click on a database
                    // rebuilds the context through this branch again.
                    DisplayDatabase = true;
                }
                catch (Exception e)
                {
                    Toaster.TopFor(e.Message, 3);
                }
            }
        }
    }

   

    public void OnAnnotate(VulcanUser user)
    {
        var bcontext = _getBrainContext(user);
        if (bcontext != null)
        { 
            var result = bcontext.MarkupBlock();
            _hideCaptureUi = true;
            StateHasChanged();

            // The capture runs off the render path. The 900 ms delay gives the render triggered
            // above time to remove the camera triggers before the window is grabbed.
            _ = Task.Run(async () =>
            {
                await Task.Delay(900);
                var capture = await CaptureImageAsBase64(Electron.MainWindow, 500);
                // Restored only after the capture returns, so the image never contains the
                // triggers.
                _hideCaptureUi = false;
                // Focus the root page window before opening the feedback dialog.
                // Annotate hid the root window (as part of the screenshot) and
                // never showed the dialog's parent, so without this the dialog
                // opens on an invisible parent and the user can't see it.
                BringToFront();
                // This code runs on a pool thread, so the dialog has to be opened through the UI
                // thread.
                InvokeOnUIThread(() => ShowRecognizableFeedback(bcontext, result, capture));
            });
        }
    }



    public async Task OnTheBrainMenu(VulcanUser user) => await ShowTheBrainMenu(user);
    public async Task OnThoughtsMenu(VulcanUser user) => await ShowThoughtsMenu(user);

    public void ResetMenu(bool single = false)
    {
        try
        {
            ClearCommandMode();
            DismissInlineMenu();
            // Errors from clearing or building the menu are shown as a toast rather than thrown to
            // the caller.
            if( single )
            {
                ShowSingleCommandMenu( null );
            }
            else
            {
                // Default bottom menu while nothing is selected: New + Tags.
                // Clicking Tags opens the category-sorter tag browser, which
                // restores everything (including copy/link/move/delete) once
                // the user unchecks all active boxes.
                ShowBottomMenu(new List<MenuItem>
                {
                    new VulcanMenuItem { Title = MenuNames.NewThought, Path = "DekutronContainer/_CreateNewAsync" },
                    new VulcanMenuItem { Title = MenuNames.Tags, Path = "DekutronContainer/ShowTagBrowser" }
                }, useRoot:true);
            }

        }
        catch( Exception e )
        {
            Toaster.TopFor(e.Message,3);
        }
    }

    public async Task ChangeDatabase(VulcanUser user)
    {
        // Uses the focused thought and the user's token, which is asserted to be non-null.
        _ = await _ProcessLoginTask(DekutronService.ChangeAsync(GetMenuFocusedThoughtId(), user.VulcanUserId, user.Token!));
    }

    public void SetDefaultExclusiveInteractionImagePath()
    {
        _settings.ExclusiveInteractionImagePath = @"/images/backgrounds/149182367[dragon2].jpeg";
    }
    public string? BackgroundImageType
    {
        get
        {
            // Null means no background image; any path at all reports "url".
            return _settings.ExclusiveInteractionImagePath == null ? "none" : "url";
        }
        set
        {
            // "none" clears the path. Any other value installs the default image only when no path
            // is set, so a custom image is kept.
            if (value == "none")
                _settings.ExclusiveInteractionImagePath = null;
            else if (_settings.ExclusiveInteractionImagePath == null)
                SetDefaultExclusiveInteractionImagePath();
        }
    }

    public bool HasCameras { get; set; }
    /// <summary>
    /// Hide the paper/ascii camera triggers while an annotate/screenshot capture
    /// is in progress, so the captured image doesn't contain them.
    /// </summary>
    public bool _hideCaptureUi;

    public MarkupForm? _viewModel { get; set; }
    _ThoughtFinderForm? _localViewModel { get; set; }
    public MarkupForm? _GetViewModel() => _viewModel;
    public void _SetViewModel( MarkupForm viewModel ) => _viewModel = viewModel;


    public void SetFocus(Guid? thoughtId)
    {
        var context = MenuInteractionContext;
        if (context != null)
        {
            // A menu context may carry only the id. It is resolved through Thoughts and cached on
            // the context. An id that is not found falls through to the main context.
            if (context.PlanetThought == null && context.PlanetThoughtId != null)
            {
                if (Thoughts.TryGetValue(context.PlanetThoughtId, out var thought))
                    context.PlanetThought = thought;
            }

            // When a menu context with a planet thought exists, it takes the selection and the
            // main context is left untouched.
            if (context.PlanetThought != null)
            {
                context.SetSelection(context.PlanetThought, ThoughtId);
                return;
            }
        }
        MainInteractionContext?.SetSelection( thoughtId );
    }
 

    public Guid? GetMainThoughtId( )
    {
        var context = MenuInteractionContext;
        if (context != null ) 
        {
            if (context.PlanetThought == null && context.PlanetThoughtId != null)
            {
                if (Thoughts.TryGetValue(context.PlanetThoughtId, out var thought))
                    context.PlanetThought = thought;
            }

            if (context.PlanetThought != null)
            {
                var id = context.GetSelectedThought()?.Id;
                return id;
            }
        }
        return MainInteractionContext?.GetSelectedThought()?.Id;
    }
    public Guid? GetMenuTypeThoughtId( )
    {
        var context = MenuInteractionContext;
        if (context != null )
        {
            if( context.PlanetThought == null && context.PlanetThoughtId != null )
            {
                if (Thoughts.TryGetValue(context.PlanetThoughtId, out var thought))
                    context.PlanetThought = thought;
            }

            if( context.PlanetThought != null )
                return context.GetSelectedThought()?.TypeId!;
        }
        return MainInteractionContext?.GetSelectedThought()?.TypeId!;
    }

    public Guid? GetMenuFocusedThoughtId( )
    {
        var context = MenuInteractionContext;
        if (context != null )
        {
            if (context.PlanetThought == null && context.PlanetThoughtId != null)
            {
                if (Thoughts.TryGetValue(context.PlanetThoughtId, out var thought))
                    context.PlanetThought = thought;
            }
        }
        return MainInteractionContext?.GetSelectedThought()!.Id;
    }

    /// <summary>
    /// For any thought that is not a Type, this returns that thought's own type id. For a Type, it
    /// returns the first parent reached by a subtype-concept link. With no such link it returns
    /// Undefined.
    /// </summary>
    public Guid? GetMenuParentTypeId( )
    {
        if( GetMenuTypeThoughtId( ) != ThoughtTypeId.Type )
        {
            return GetMenuTypeThoughtId( );
        }
        else if( MainInteractionContext?.BrainThoughtsTable != null )
        {
            var thought = ThoughtsTable!.GetSelectedFirst();
            var parents = BrainContext.GetParentActionLinks(thought!);

            foreach( var parent in parents )
            {
                if( parent.Link != null && parent.Link.HasTypeInContext(ThoughtTypeId.Subtypes_ParentLinkConcept, true) )
                    return parent.RemoteThoughtId;
            }

        }

        return ThoughtTypeId.Undefined;
    }

    /// <summary>
    /// This mirrors GetMenuParentTypeId but walks child links, taking the first child joined by a
    /// subtype-concept link.
    /// </summary>
    public Guid? GetMenuChildTypeId( )
    {
        if( GetMenuTypeThoughtId( ) != ThoughtTypeId.Type )
        {
            return GetMenuTypeThoughtId( );
        }
        else if( ThoughtsTable != null )
        {
            var thought = ThoughtsTable.GetSelectedFirst();
            var children = BrainContext.GetChildActionLinks( thought! );

            foreach( var child in children )
            {
                if( child.Link != null && child.Link.HasTypeInContext(ThoughtTypeId.Subtypes_ParentLinkConcept, true) )
                    return child.RemoteThoughtId;
            }

        }

        return ThoughtTypeId.Undefined;
    }

    public void _BrainConnect()
    {

        // The proxy URL is pushed into the global configuration before the pool is asked for a
        // context.
        ConfigurationManager.Current.BrainProxyUrl = SettingsProfile!.Settings.BrainProxy;

        try
        {
            BrainContext best = DekutronService.BrainContextPool.GetDefaultBrainContext();

            // If the pool's default context is for the brain already in use, that pooled instance
            // is adopted rather than creating a default from settings.
            if (best != null && BrainContext != null && best.BrainId == BrainContext.BrainId)
            {
                SkipFinalBrainConnect = true;
                BrainContext = best;
            }
            else
            {
                // The default is rebuilt from the saved user and brain. A null result leaves
                // BrainContext unchanged.
                best = DekutronService.BrainContextPool.SetDefaultBrainContext(SettingsProfile.Settings.AuthenticatedUserId, SettingsProfile.Settings.SelectedBrainId);

                if (best != null)
                {
                    SkipFinalBrainConnect = true;
                    BrainContext = best;
                }
            }
        }

        catch
        {

        }

    }

    // Sets the focused thought's type, or clears it when it already has that type.
    private async Task ToggleFocusedThoughtTypeAsync(Guid typeId)
    {
        var context = InteractionManager?.BrainContext;
        var thoughtId = GetMenuFocusedThoughtId();
        if (context == null || thoughtId == null)
            return;

        // The type is read from the graph rather than the menu selection. If the thought is not
        // found, the current type is null and the type is set.
        var currentTypeId = context.BrainGraph
            .GetThoughts(new List<Guid> { thoughtId.Value }, true, false, true, null)
            .FirstOrDefault()?.TypeId;

        if (currentTypeId == typeId)
            await context.ClearThoughtTypeAsync(thoughtId.Value);
        else
            await context.SetTypeAsync(thoughtId.Value, typeId);

        // The snapshot is sent only after the change is awaited, so the menu state reflects it.
        // The early returns above send none.
        await SendMenuStateSnapshotAsync();
    }

    // Adds the tag to the focused thought, or removes it when already tagged.
    private async Task ToggleFocusedThoughtTagAsync(Guid tagId)
    {
        var context = InteractionManager?.BrainContext;
        var thoughtId = GetMenuFocusedThoughtId();
        if (context == null || thoughtId == null)
            return;

        var graph = await context.GetThoughtGraphAsync(thoughtId.Value, false, null);

        // The full graph is fetched just to read the current tags and decide whether to add or
        // remove.
        if (graph.Data.Tags.Any(t => t.Id == tagId))
            await context.RemoveTagAsync(thoughtId.Value, tagId);
        else
            await context.SetTagAsync(thoughtId.Value, tagId);

        await SendMenuStateSnapshotAsync();
    }

    // Sets the type of all selected thoughts, or clears it when all of them already have it.
    private async Task ToggleSelectionTypeAsync(Guid selectionTypeId)
    {
        var context = InteractionManager?.BrainContext;
        var selected = InteractionManager?.SelectedThoughts;
        if (context == null || selected == null || selected.Count <= 0)
            return;

        var ids = selected.Select(t => t.Id).ToList();

        // Clearing happens only when every selected thought already has the type. A mixed
        // selection gets the type set on all of them.
        if (selected.All(t => t.TypeId == selectionTypeId))
            await context.ClearSelectionTypeAsync(ids);
        else
            await context.SetSelectionTypeAsync(ids, selectionTypeId);

        await SendMenuStateSnapshotAsync();
    }

    // Tags all selected thoughts, or removes the tag when every one of them already has it.
    private async Task ToggleSelectionTagAsync(Guid selectionTagId)
    {
        var context = InteractionManager?.BrainContext;
        var ids = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
        if (context == null || ids == null || ids.Count <= 0)
            return;

        // One graph fetch is made per selected id until the first untagged thought is found. From
        // that point the tag is set on all of them, so removal happens only when every one is
        // tagged.
        bool allTagged = true;
        foreach (var id in ids)
        {
            var graph = await context.GetThoughtGraphAsync(id, false, null);
            if (graph.Data.Tags.All(t => t.Id != selectionTagId))
            {
                allTagged = false;
                break;
            }
        }

        if (allTagged)
            await context.RemoveSelectionTagAsync(ids, selectionTagId);
        else
            await context.SetSelectionTagAsync(ids, selectionTagId);

        await SendMenuStateSnapshotAsync();
    }

    // Applies the link type to the first selected link.
    private async Task ApplySelectedLinkTypeAsync(Guid linkTypeId)
    {
        var context = InteractionManager?.BrainContext;
        // Only the first selected link changes; the other selected links keep their type.
        var link = InteractionManager?.InteractionContext?.GetSelectedLinks()?.FirstOrDefault();
        if (context == null || link == null)
            return;

        await context.SetLinkTypeAsync(link.Id, linkTypeId);

        await SendMenuStateSnapshotAsync();
    }

}
