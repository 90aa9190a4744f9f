/*
 * Tests of the brains list and the brain view, run against the one started program this collection
 * shares. Each test first writes a sample brain of the signed-out user, whose folder is
 * Guid.Empty, under the app's Brains folder. Some tests then fetch a route's HTML through the
 * Electron client and search it for markup. Others render pages in bunit, with the program's
 * scoped services behind bunit's own, and drive clicks, inputs and navigation. Changes that land
 * asynchronously, such as the active tab, are polled with StartTests.WaitUntil.
 */
using System.Text.RegularExpressions;
using Bunit;
using Dekutron.Components;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace Dekutron.Tests;

/// <summary>The brains list and the brain view, on a sample brain of the signed-out user.</summary>
[Collection(nameof(DekutronApp))]
public class BrainViewTests(SharedDekutronApp app)
{
    /// <summary>
    /// The ids are fixed so the route theory's constant strings can name thoughts, links and the
    /// event; Garden's id is written out in those strings too, since a Guid field can't appear in
    /// an attribute.
    /// </summary>
    private static readonly Guid Garden = Guid.Parse("11111111-2222-3333-4444-555555555555");
    private const string Home = "aaaaaaaa-0000-0000-0000-000000000001";
    private const string Tomatoes = "aaaaaaaa-0000-0000-0000-000000000002";
    private const string Roses = "aaaaaaaa-0000-0000-0000-000000000003";

    private void SaveGarden()
    {
        // Home links to Tomatoes and Roses; Tomatoes carries the Vegetable type and the Summer
        // tag, and the one event points at Tomatoes through SourceId.
        var brain = new BrainFile
        {
            Id = Garden,
            Name = "Garden",
            Thoughts =
            [
                new Thought { Id = Guid.Parse(Home), Name = "Garden", Notes = "Plans for the year." },
                new Thought { Id = Guid.Parse(Tomatoes), Name = "Tomatoes", TypeId = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000010"), TagIds = [Guid.Parse("aaaaaaaa-0000-0000-0000-000000000020")] },
                new Thought { Id = Guid.Parse(Roses), Name = "Roses" },
                new Thought { Id = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000010"), Name = "Vegetable", Kind = ThoughtKind.Type },
                new Thought { Id = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000020"), Name = "Summer", Kind = ThoughtKind.Tag }
            ],
            Links =
            [
                new Link { Id = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000001"), ThoughtIdA = Guid.Parse(Home), ThoughtIdB = Guid.Parse(Tomatoes) },
                new Link { Id = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000002"), ThoughtIdA = Guid.Parse(Home), ThoughtIdB = Guid.Parse(Roses) }
            ],
            Events = [new CalendarEvent { Id = Guid.Parse("cccccccc-0000-0000-0000-000000000001"), SourceId = Guid.Parse(Tomatoes), Summary = "Plant tomatoes" }]
        };
        // Every test saves Garden again into the same folder, because the id is fixed and the app
        // and its brains folder are shared.
        brain.Save(Path.Combine(app.Brains, Guid.Empty.ToString(), Garden.ToString()));
    }

    /// <summary>A new brain of the signed-out user with one thought, Soup.</summary>
    private (Guid Kitchen, Guid Soup, string Folder) SaveKitchen()
    {
        // The brain and thought ids are new on each call, so a test that edits Soup's notes works
        // on a brain no other test touches.
        var kitchen = new BrainFile { Id = Guid.NewGuid(), Name = "Kitchen", Thoughts = [new Thought { Id = Guid.NewGuid(), Name = "Soup", Notes = "Salt." }] };
        var folder = Path.Combine(app.Brains, Guid.Empty.ToString(), kitchen.Id.ToString());
        kitchen.Save(folder);
        return (kitchen.Id, kitchen.Thoughts[0].Id, folder);
    }

    /// <summary>
    /// Each call takes a new client from the app's factory, one that sends an Electron user agent.
    /// </summary>
    private Task<string> GetAsync(string route) => app.CreateElectronClient().GetStringAsync(route);

    [Fact]
    public async Task ChoosingABrainInTheListOpensItInTheTab()
    {
        SaveGarden();
        // The program must finish starting before window 1's tab manager is asked for.
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetOrCreateWindowTabManager(1, app.Services);
        using var scope = app.Services.CreateScope();
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // bunit's own services answer first and the program's scoped services fill in the rest.
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        context.Services.GetRequiredService<NavigationManager>().NavigateTo("/brains?poolView=true&windowId=1");
        // The app's own scoped services (page history) hold the scope's navigation manager.
        ((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>())
            .Initialize("http://localhost/", "http://localhost/brains?poolView=true&windowId=1");

        // The Garden link is found by its href, built from the brain id.
        var page = context.Render<RootPage>();
        var link = page.WaitForElement($"a[href='/brain/{Garden}']");
        await link.ClickAsync(new MouseEventArgs());

        // The tab switches after the click returns, so the test polls for it.
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == Garden);
    }

    [Fact]
    public async Task OpeningAThoughtShowsItAndItsLinksLeadToTheLinkedThoughts()
    {
        SaveGarden();

        var home = await GetAsync($"/brain/{Garden}");
        // The href is taken from the anchor whose text is Tomatoes, so the test follows the link
        // as Home's page renders it instead of building the route itself.
        var href = Regex.Match(home, "<a href=\"([^\"]+)\"[^>]*>Tomatoes</a>").Groups[1].Value;
        var tomatoes = await GetAsync(href);

        Assert.Contains("<h1 class=\"thought-name\">Garden</h1>", home);
        Assert.Contains("Plans for the year.", home);
        Assert.Contains("<h1 class=\"thought-name\">Tomatoes</h1>", tomatoes);
        Assert.Contains("<p class=\"thought-type\">Vegetable</p>", tomatoes);
        Assert.Contains("<li>Summer</li>", tomatoes);
    }

    /// <summary>
    /// Each case appends a tail to /brain/{Garden}; for example, /{Home}/link/…0002 selects the
    /// Home–Roses link, so Roses's entry carries the selected-link class.
    /// </summary>
    [Theory]
    [InlineData($"/{Tomatoes}", "data-thought-id=\"" + Tomatoes + "\"")]
    [InlineData($"/{Home}/focus/{Roses}", "<li class=\"focused \"><a href=\"/brain/11111111-2222-3333-4444-555555555555/" + Roses)]
    [InlineData($"/{Home}/focus/{Roses}/edit/true", "<textarea class=\"thought-notes\">Plans for the year.</textarea>")]
    [InlineData($"/{Home}/edit/true", "<textarea class=\"thought-notes\">Plans for the year.</textarea>")]
    [InlineData($"/{Home}/link/bbbbbbbb-0000-0000-0000-000000000002", "<li class=\"selected-link\"><a href=\"/brain/11111111-2222-3333-4444-555555555555/" + Roses)]
    [InlineData("/event/cccccccc-0000-0000-0000-000000000001", "<p class=\"thought-event\">Plant tomatoes")]
    public async Task EveryBrainRouteFormTakesEffect(string rest, string expected)
    {
        SaveGarden();

        Assert.Contains(expected, await GetAsync($"/brain/{Garden}{rest}"));
    }

    [Fact]
    public async Task ARouteToAnotherBrainInAPageThatShowsABrainOpensThatBrain()
    {
        SaveGarden();
        var (kitchen, soup, _) = SaveKitchen();
        // The circuit starts at Garden's Home thought; App renders the router, which picks the
        // page.
        await using var content = new AppCircuit(app, $"/brain/{Garden}/{Home}?poolView=true&windowId=1");
        var page = content.Render<App>();
        page.WaitForAssertion(() => Assert.Equal("Garden", page.Find("h1.thought-name").TextContent));

        // As the container's thought activation routes the view.
        await page.InvokeAsync(() => page.Services.GetRequiredService<NavigationManager>().NavigateTo($"/brain/{kitchen}/{soup}"));

        // WaitForAssertion retries until the re-render shows Soup, and the brain name shows that
        // Kitchen loaded, not just another thought.
        page.WaitForAssertion(() => Assert.Equal("Soup", page.Find("h1.thought-name").TextContent));
        Assert.Equal("Kitchen", page.Find("p.brain-name").TextContent);
    }

    [Fact]
    public async Task ANotesDraftOutlivesARenderOfThePageIsSavedAndFollowsAnUndo()
    {
        var (kitchen, soup, folder) = SaveKitchen();
        await using var content = new AppCircuit(app, $"/brain/{kitchen}/{soup}/edit/true?poolView=true&windowId=1");
        var page = content.Render<Dekutron.Pages.BrainView.BrainPage>(p => p
            .Add(x => x.BrainIdString, kitchen.ToString()).Add(x => x.ThoughtIdString, soup.ToString()).Add(x => x.EnterEditMode, true));
        // Input raises only the input event, so the new text is a draft the file does not hold
        // yet.
        page.WaitForElement("textarea.thought-notes").Input("Salt. Serve hot.");

        // The page renders again, as it does when the window's menu opens.
        page.Render();
        // The change event commits the draft; the file on disk is read back to prove that it was
        // saved.
        await page.Find("textarea.thought-notes").ChangeAsync(new ChangeEventArgs { Value = "Salt. Serve hot." });
        Assert.Equal("Salt. Serve hot.", BrainFile.Load(folder)!.Thoughts.Single().Notes);

        // Undo "Edit Notes": the editor shows the restored notes, and leaving it again keeps them.
        await page.InvokeAsync(() => page.FindComponent<VulcanShared.Pages.BrainView.BrainPage>().Instance.BrainContext!.UndoAsync());
        // Rendering again lets the editor take up the notes the undo restored.
        page.Render();
        Assert.Equal("Salt.", page.Find("textarea.thought-notes").GetAttribute("value"));
        await page.Find("textarea.thought-notes").ChangeAsync(new ChangeEventArgs { Value = "Salt." });
        Assert.Equal("Salt.", BrainFile.Load(folder)!.Thoughts.Single().Notes);
    }

    [Theory]
    [InlineData("/brainbox")]
    [InlineData("/new-note")]
    public async Task BrainBoxRoutesOpenTheUsersInbox(string route)
    {
        var html = await GetAsync(route);

        // The BrainBox is the user's meta brain, whose id is derived from the user id, here
        // Guid.Empty for the signed-out user.
        Assert.Contains($"data-brain-id=\"{UserMetaBrainHelper.GetBrainId(Guid.Empty)}\"", html);
        Assert.Contains("<h1 class=\"thought-name\">BrainBox</h1>", html);
    }
}
