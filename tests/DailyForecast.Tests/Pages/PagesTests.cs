/*
 * Renders the app's Blazor pages with bUnit over the real store from BunitStoreContext and drives
 * them through the DOM, finding controls by visible text, label caption or tab name. Open
 * navigates before rendering, so pages that read the route or query string see it, and then waits
 * for the loading panel to disappear. Licence registers the real licence and promotion services
 * built from a test configuration; their HttpClient goes through RecordingHandler, which records
 * every request and returns a fixed promotion. The constructor registers a licence with no
 * entitlement, and tests that need a model or limits call Licence again before rendering, so the
 * later registration is the one resolved.
 */
using System.Net;
using Bunit;
using DailyForecast.App.Licensing;
using DailyForecast.App.Pages;
using DailyForecast.App.Shared;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using DailyForecast.Tests.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;

namespace DailyForecast.Tests.Pages;

/// <summary>Dashboard, Profiles, Plans, the navigation menu and the account movement dialog, rendered by bUnit over the real store on a temp SQLite file.</summary>
public sealed class PagesTests : BunitStoreContext
{
    /// <summary>
    /// Shared with RecordingHandler, so tests can count how many requests the promotion client
    /// made.
    /// </summary>
    private readonly List<HttpRequestMessage> requests = [];

    public PagesTests() => Licence();

    /// <summary>The real licence and promotion services: an entitlement with these features (none: no entitlement), and an optional licensing API address whose requests are recorded.</summary>
    private void Licence(string? model = null, string? apiBaseUrl = null, params (string Key, object Value)[] features)
    {
        // Both services are built from one configuration, so the feature checks and the promotion
        // fetch see the same model and API address.
        var configuration = LicenceConfiguration(model, apiBaseUrl, features);
        ctx.Services.AddSingleton<ILicenceFeatureService>(new LicenceFeatureService(configuration));
        ctx.Services.AddSingleton(new PromotionClient(new HttpClient(new RecordingHandler(requests)), configuration));
    }

    private IRenderedComponent<T> Open<T>(string route = "/") where T : IComponent
    {
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(route);
        var cut = ctx.Render<T>();
        // Pages load their data asynchronously, so rendering returns before the content exists.
        // The wait allows up to 20 seconds for the loading panel to go.
        cut.WaitForState(() => !cut.Markup.Contains("loading-panel"), TimeSpan.FromSeconds(20));
        return cut;
    }

    /// <summary>
    /// scope is a CSS selector put in front of "button"; an empty scope searches the whole page.
    /// First throws when no button has exactly this text, which fails the test at that step.
    /// </summary>
    private static void Button<T>(IRenderedComponent<T> cut, string text, string scope = "") where T : IComponent
        => cut.FindAll(scope + " button").First(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Matches the label whose span caption equals the text, then takes the first input, select or
    /// textarea inside it, so it only works where the label wraps its control.
    /// </summary>
    private static AngleSharp.Dom.IElement Field<T>(IRenderedComponent<T> cut, string label) where T : IComponent
        => cut.FindAll("label").First(l => l.QuerySelector("span")?.TextContent.Trim() == label).QuerySelector("input, select, textarea")!;

    private static void Tab<T>(IRenderedComponent<T> cut, string text) where T : IComponent
        => cut.FindAll("[role=tab]").First(b => b.TextContent.Trim() == text).Click();

    [Fact]
    public async Task Dashboard_ShowsKpisChartAndMonths_BreaksDownVat_SwitchesAndClonesScenarios()
    {
        await store.InitialiseAsync();
        // Adds weekly income from the plan start, so the table, chart and VAT figures have
        // movements to show.
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.RevenueStream, "Consulting", 1200m, store.Plan.StartDate, null, Frequency.Weekly, "Sales", CashDirection.In, 0, "Main Current Account");
        // The dialog host is rendered separately, so dialogs the page opens appear in its markup
        // rather than the page's.
        var dialogs = ctx.Render<RadzenDialog>();
        var cut = Open<App.Pages.Index>();

        Assert.Contains("Closing balance", cut.Markup);
        // Twelve monthly rows are expected for the default plan.
        Assert.Equal(12, cut.FindAll(".forecast-table tbody tr").Count);
        Assert.Single(cut.FindComponents<RadzenChart>());
        // Sets the compact selector to 7. After Next, the first label under the chart must differ,
        // which shows the window moved.
        cut.Find(".compact-select").Change("7");
        var firstDay = cut.Find(".chart-extremes span").TextContent;
        Button(cut, "Next");
        Assert.NotEqual(firstDay, cut.Find(".chart-extremes span").TextContent);

        // Clicking the VAT pot card opens its breakdown dialog in the separate host.
        cut.FindAll(".kpi-card").First(c => c.TextContent.Contains("VAT pot balance at scenario end")).Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Opening balance", dialogs.Markup));

        var original = store.ActiveScenarioId;
        // Cloning must add a second scenario and make the clone active. Choosing the original Id
        // in the toolbar select then switches back.
        Button(cut, "Clone scenario");
        cut.WaitForAssertion(() => Assert.Equal(2, store.Scenarios.Count));
        Assert.NotEqual(original, store.ActiveScenarioId);
        cut.Find(".toolbar select").Change(original.ToString());
        cut.WaitForAssertion(() => Assert.Equal(original, store.ActiveScenarioId));
    }

    [Fact]
    public async Task Profiles_AddBusinessAndPersonal_Activate_SaveSettingsTabs_Delete()
    {
        // The store starts with one profile named "New Organisation", which is why three names are
        // expected after two creations.
        var cut = Open<Organisations>();
        Button(cut, "Add profile");
        Field(cut, "Name").Change("Acme Ltd");
        Button(cut, "Create profile");
        // The new=true query opens the create form directly, without the Add profile button.
        cut = Open<Organisations>("/organisations?new=true");
        Field(cut, "Name").Change("Me");
        Field(cut, "Profile type").Change("Personal");
        Button(cut, "Create profile");
        Assert.Equal(["Acme Ltd", "Me", "New Organisation"], store.Organisations.Select(o => o.Name).Order());
        // The profile created last becomes the active one.
        Assert.Equal("Me", store.Organisation.Name);

        cut = Open<Organisations>();
        // The first button in a row activates that profile; the page is reopened so it shows the
        // new active profile's settings.
        cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Acme Ltd")).QuerySelector("button")!.Click();
        cut = Open<Organisations>();
        Assert.Equal("Acme Ltd", store.Organisation.Name);
        Field(cut, "Profile name").Change("Acme Trading");
        // Each tab adds one default item ("New Pot" for accounts, "New Category" for categories),
        // and a single save on the settings form stores the changes from every tab.
        Tab(cut, "Accounts And Pots");
        Button(cut, "Add account");
        Tab(cut, "Profile Transfers");
        cut.FindAll(".form-check-label").First(l => l.TextContent.Contains("Me")).QuerySelector("input")!.Change(true);
        Tab(cut, "Payment Categories");
        Button(cut, "Add category");
        Button(cut, "Save profile settings");
        cut.WaitForAssertion(() => Assert.Contains("Profile settings saved", cut.Markup));
        Assert.Equal("Acme Trading", store.Organisation.Name);
        Assert.Contains(store.Organisation.Settings.CashAccounts, a => a.Name == "New Pot");
        Assert.Contains("New Category", store.Organisation.Settings.Categories);
        Assert.Equal([store.Organisations.Single(o => o.Name == "Me").Id], store.Organisation.Settings.AllowedTransferTargetProfileIds);

        // The last button in a row deletes the profile; removing "Me" leaves two of the three.
        cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Me")).QuerySelectorAll("button").Last().Click();
        cut.WaitForAssertion(() => Assert.Equal(2, store.Organisations.Count));
    }

    [Fact]
    public void Plans_Create_Edit_Clone_Activate_Delete()
    {
        var cut = Open<Plans>("/plans");
        var first = store.Plan.Id;
        // Two buttons share the text "Create plan", so the scope picks the header button that
        // opens the form, and the form-actions one below submits it.
        Button(cut, "Create plan", ".page-header");
        Field(cut, "Name").Change("Growth");
        Button(cut, "Create plan", ".form-actions");
        cut.WaitForAssertion(() => Assert.Equal("Growth", store.Plan.Name));

        cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Growth")).QuerySelector("button")!.Click();
        Field(cut, "Name").Change("Growth B");
        Button(cut, "Update plan");
        cut.WaitForAssertion(() => Assert.Equal("Growth B", store.Plan.Name));

        // Clones the active row, producing "Growth B copy" and making three plans.
        Button(cut, "Clone", "tbody tr.active-row");
        cut.WaitForAssertion(() => Assert.Equal(3, store.Plans.Count));
        // The first row's Activate returns to the original plan, whose Id was kept before creating
        // Growth.
        Button(cut, "Activate", $"tbody tr:first-child");
        cut.WaitForAssertion(() => Assert.Equal(first, store.Plan.Id));
        cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Growth B copy")).QuerySelectorAll("button").Last().Click();
        cut.WaitForAssertion(() => Assert.Equal(["Daily Cash Forecast", "Growth B"], store.Plans.Select(p => p.Name).Order()));
    }

    /// <summary>
    /// Eleven navigation links are expected in every case. A promotion is fetched and its image
    /// shown only when the model is FreeTrial and an API address is set, so the request count
    /// equals the banner count.
    /// </summary>
    [Theory]
    [InlineData(null, "http://licensing.test", false)]
    [InlineData("FreeTrial", null, false)]
    [InlineData("FreeTrial", "http://licensing.test", true)]
    [InlineData("Subscription", "http://licensing.test", false)]
    public async Task NavMenu_LinksEverySection_AndFetchesPromotionOnlyForTrialWithAnApiAddress(string? model, string? apiBaseUrl, bool banner)
    {
        Licence(model, apiBaseUrl);
        await store.InitialiseAsync();
        var cut = ctx.Render<NavMenu>();
        Assert.Equal(11, cut.FindAll("a.nav-link").Count);
        Assert.Equal(banner ? 1 : 0, cut.FindAll(".sidebar-promotion img[src='promo.png']").Count);
        Assert.Equal(banner ? 1 : 0, requests.Count);
    }

    [Fact]
    public async Task AccountMovementDialog_FiltersAndPages()
    {
        var start = new DateOnly(2027, 1, 4);
        // Forty-five weekly events of 100 each. At 20 per page that gives pages of 20, 20 and 5,
        // hence "Page 2 of 3" after one Next.
        var items = Enumerable.Range(0, 45).Select(i => new ForecastEvent { Date = start.AddDays(7 * i), Description = "Consulting", Amount = 100m, Type = ForecastEventType.Income, Category = "Sales" }).ToList();
        var cut = ctx.Render<AccountMovementDetailsDialog>(p => p.Add(d => d.AccountName, "Main").Add(d => d.ReportDate, start.AddYears(1)).Add(d => d.Items, items));
        cut.WaitForAssertion(() => Assert.Contains("Showing 1-20 of 45", cut.Markup));
        Button(cut, "Next");
        Assert.Contains("Page 2 of 3", cut.Markup);

        var month = cut.FindComponents<RadzenDropDown<IEnumerable<string>>>()[0];
        // Sets the bound value first and then raises Change, the order a user's pick produces, so
        // the handler filters on the new selection. Only the 4th, 11th, 18th and 25th of the start
        // month match: 4 events × 100 = 400 on a single page.
        await cut.InvokeAsync(() => month.Instance.ValueChanged.InvokeAsync(["Jan 2027"]));
        await cut.InvokeAsync(() => month.Instance.Change.InvokeAsync(null));
        Assert.Contains("£400.00 movement for Main from 4 of 45", cut.Markup);
        Assert.Contains("Page 1 of 1", cut.Markup);
        Button(cut, "Clear filters");
        Assert.Contains("from 45 of 45", cut.Markup);
    }

    [Fact]
    public void LastProfileCannotBeDeleted()
    {
        var cut = Open<Organisations>();
        // With only one profile the delete button is disabled.
        Assert.True(cut.FindAll("tbody tr button").Last().HasAttribute("disabled"));
    }

    [Fact]
    public void PlanValidation_NamesEmptyNameAndEndBeforeStart()
    {
        var cut = Open<Plans>("/plans");
        Button(cut, "Create plan", ".page-header");
        Field(cut, "Name").Change("");
        Field(cut, "End date").Change("2020-01-01");
        Button(cut, "Create plan", ".form-actions");
        // Both messages must appear in this order, and the unchanged plan count shows nothing was
        // saved.
        Assert.Equal(["Plan name is required.", "End date must be after start date."], cut.FindAll(".validation-box div").Select(d => d.TextContent));
        Assert.Single(store.Plans);
    }

    [Theory]
    [InlineData("forecast.plans.max", 1, "/plans", "Your current licence allows 1 forecast plan.")]
    [InlineData("forecast.companies.max", 1, "/organisations", "Your current licence does not allow another profile.")]
    [InlineData("forecast.multiCompany.enabled", false, "/organisations", "Your current licence does not allow another profile.")]
    public void ReachedLicenceLimit_OpensTheLicenceLimitDialog(string key, object value, string route, string message)
    {
        // A Subscription model with no API address, so no promotion request is made. The zero
        // personal-profile limit is added in every case.
        Licence("Subscription", null, (key, value), ("forecast.personalCompanies.max", 0));
        var dialogs = ctx.Render<RadzenDialog>();
        if (route == "/plans")
        {
            Button(Open<Plans>(route), "Create plan", ".page-header");
        }
        else
        {
            Button(Open<Organisations>(route), "Add profile");
        }
        dialogs.WaitForAssertion(() => Assert.Contains(message, dialogs.Markup));
    }

    /// <summary>
    /// Records each request and answers with a fixed promotion whose image is "promo.png", the
    /// image the navigation test looks for.
    /// </summary>
    private sealed class RecordingHandler(List<HttpRequestMessage> requests) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"id":"3f1c8a52-2f7a-4c8e-9d3c-1a2b3c4d5e6f","imageUrl":"promo.png","destinationUrl":"https://example.test","altText":"Offer"}""", System.Text.Encoding.UTF8, "application/json")
            });
        }
    }
}
