/*
 * Drives the Workspace page end to end: each test points the shared NavigationManager at a route,
 * renders the page with bUnit and acts through its markup, then checks both the markup and the
 * store supplied by the base context. Data is seeded either through the page's own forms or
 * directly through store methods, so both paths are covered. Helpers find controls by visible
 * label text, buttons by text and tabs by role, so changes to page wording break them. Tests that
 * need licensed features register a second licence service, and the container resolves the later
 * registration.
 */
using Bunit;
using DailyForecast.App.Licensing;
using DailyForecast.App.Pages;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using DailyForecast.Tests.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;

namespace DailyForecast.Tests.Workspace;

/// <summary>Jobs of the Workspace page: the real page rendered by bUnit over the real store on a temp SQLite file.</summary>
[Collection(nameof(LocalApplicationDataCollection))]
public sealed class WorkspaceTests : BunitStoreContext
{
    /// <summary>
    /// Registers the settings stores and a licence with no entitlement, which every test gets
    /// unless it registers its own licence before rendering.
    /// </summary>
    public WorkspaceTests()
    {
        // The connection string uses the base context's temp file, so the settings the page reads
        // describe the same database the store writes to.
        ctx.Services.AddSingleton(new DatabaseSettingsStore(new DatabaseProviderOptions { ConnectionString = $"Data Source={db.FilePath}" }));
        // Default authentication options; with no entitlement the Authentication tab stays hidden,
        // as the route test asserts.
        ctx.Services.AddSingleton(new AuthenticationSettingsStore(new AuthenticationSettingsOptions()));
        // With no features, LicenceConfiguration gets null in place of "Subscription", so no
        // entitlement exists.
        Licence();
    }

    /// <summary>The real licence service, given an entitlement with these features (none: no entitlement).</summary>
    private void Licence(params (string Key, object Value)[] features)
        => ctx.Services.AddSingleton<ILicenceFeatureService>(new LicenceFeatureService(LicenceConfiguration(features.Length == 0 ? null : "Subscription", null, features)));

    /// <summary>
    /// Navigates before rendering so the page reads the route when it initialises, then waits up to
    /// 20 seconds for the header because loading is asynchronous. Each call renders a fresh page,
    /// so a test must use the returned instance afterwards.
    /// </summary>
    private IRenderedComponent<App.Pages.Workspace> Open(string route)
    {
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(route);
        var cut = ctx.Render<App.Pages.Workspace>();
        cut.WaitForState(() => cut.FindAll("section.page-header").Count > 0, TimeSpan.FromSeconds(20));
        return cut;
    }

    /// <summary>
    /// Matches the first label in a form panel or settings section whose trimmed span text equals
    /// the label, then returns the first input, select or textarea inside it. First throws if no
    /// label matches; a label without a control yields null despite the null-forgiving operator.
    /// </summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<App.Pages.Workspace> cut, string label)
        => cut.FindAll(".form-panel label, .settings-section label").First(l => l.QuerySelector("span")?.TextContent.Trim() == label)
            .QuerySelector("input, select, textarea")!;

    /// <summary>
    /// The scope is a CSS prefix; the default empty scope becomes " button", which matches every
    /// button in the page. With duplicate texts the earliest button in document order wins, which
    /// is why callers scope "Add regular payment" to the toolbar.
    /// </summary>
    private static void Button(IRenderedComponent<App.Pages.Workspace> cut, string text, string scope = "")
        => cut.FindAll(scope + " button").First(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Tabs are found by role and trimmed text, so a renamed tab label throws from First.
    /// </summary>
    private static void Tab(IRenderedComponent<App.Pages.Workspace> cut, string text)
        => cut.FindAll("button[role=tab]").First(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Fills the regular payment form through its labelled fields and submits it. The helper
    /// returns whether the save succeeded or was rejected, so callers must check the store for the
    /// outcome.
    /// </summary>
    private void AddPayment(IRenderedComponent<App.Pages.Workspace> cut, string name, decimal amount, string type = "RevenueStream")
    {
        Button(cut, "Add regular payment", ".toolbar");
        Field(cut, "Type").Change(type);
        Field(cut, "Name").Change(name);
        // decimal.ToString follows the current culture, e.g. 500m becomes "500", and the form
        // parses that text.
        Field(cut, "Amount").Change(amount.ToString());
        cut.Find("form").Submit();
        // Waits until the form closes (saved) or a validation box appears (rejected), whichever
        // happens first.
        cut.WaitForState(() => cut.FindAll(".form-panel").Count == 0 || cut.FindAll(".validation-box").Count > 0);
    }

    [Fact]
    public void EveryRouteRendersItsSectionWithTheScenarioSelectorOutsideSettingsAndAuditLog()
    {
        // "components" and "regular-payments" both expect the Regular Payments title, so both
        // routes must reach that section.
        foreach (var (route, title) in new[] { ("scenario", "Scenarios"), ("components", "Regular Payments"), ("regular-payments", "Regular Payments"),
            ("timeline", "Timeline"), ("cash-flow", "Cash Flow"), ("reports", "Reports"), ("audit-log", "Audit Log"), ("actuals", "Actuals"),
            ("settings", "Settings"), ("accounts", "Accounts And Pots") })
        {
            var cut = Open(route);
            Assert.Equal(title, cut.Find(".eyebrow").TextContent);
            // Exactly one header select (the scenario selector) must exist on every route except
            // settings and audit-log, where none may exist; e.g. "timeline" expects true, so one
            // select is required.
            Assert.Equal(route is not ("settings" or "audit-log"), cut.FindAll("section.page-header select").Count == 1);
        }
        Assert.Contains("Actuals Import", Open("actuals").Markup);
        var settings = Open("settings");
        Tab(settings, "Database Connection");
        // Without the database feature only SQLite is offered; WaitForAssertion is needed because
        // tab content loads asynchronously.
        settings.WaitForAssertion(() => Assert.Equal(["SQLite"], Field(settings, "Database provider").QuerySelectorAll("option").Select(o => o.TextContent)));
        Assert.DoesNotContain(settings.FindAll("button[role=tab]"), b => b.TextContent.Trim() == "Authentication");
    }

    [Fact]
    public void Scenarios_CreateEditCloneActivateAndDelete()
    {
        var cut = Open("scenario");
        Button(cut, "Create what-if");
        Field(cut, "Name").Change("Hire two");
        cut.Find("form").Submit();
        // Creating a what-if makes it the active scenario, which is how the saved name is read
        // back.
        cut.WaitForAssertion(() => Assert.Equal("Hire two", store.ActiveScenario.Name));

        // Holds the scenario object so the rename is checked on it even after later steps change
        // the active scenario.
        var hire = store.ActiveScenario;
        cut.FindAll("tr").First(r => r.TextContent.Contains("Hire two")).QuerySelectorAll("button").First(b => b.TextContent == "Edit").Click();
        Field(cut, "Name").Change("Hire three");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Equal("Hire three", hire.Name));

        // Cloning appends " copy" to the name and makes the clone active.
        Button(cut, "Clone scenario", ".toolbar");
        cut.WaitForAssertion(() => Assert.Equal("Hire three copy", store.ActiveScenario.Name));
        cut.FindAll("tr").First(r => r.TextContent.Contains("Base Forecast")).QuerySelectorAll("button").First(b => b.TextContent == "Activate").Click();
        cut.WaitForAssertion(() => Assert.True(store.ActiveScenario.IsBaseline));
        cut.FindAll("tr").First(r => r.TextContent.Contains("Hire three copy")).QuerySelectorAll("button").First(b => b.TextContent == "Delete").Click();
        // Deleting the clone leaves the baseline and the renamed what-if; names are sorted so the
        // store's list order does not matter.
        cut.WaitForAssertion(() => Assert.Equal(["Base Forecast", "Hire three"], store.Scenarios.Select(s => s.Name).Order()));
    }

    [Fact]
    public void RegularPayments_ValidateAddEditFilterAndDeleteThroughTheDialogAlsoFromClones()
    {
        // Confirmation dialogs render in this separate RadzenDialog host rather than in the page
        // markup, so the host must exist before a dialog opens.
        var dialogs = ctx.Render<RadzenDialog>();
        var cut = Open("regular-payments");
        Button(cut, "Add regular payment", ".toolbar");
        // An end date before the start date, together with a blank name and amount, must produce
        // exactly these three messages in this order.
        Field(cut, "Start date").Change("2027-06-01");
        Field(cut, "End date").Change("2027-01-01");
        cut.Find("form").Submit();
        Assert.Equal(["Regular payment name is required.", "Amount must be greater than zero.", "End date must be on or after start date."],
            cut.FindAll(".form-panel .validation-box li").Select(li => li.TextContent));
        // Unscoped, so the first "Cancel" button anywhere in the page is clicked.
        Button(cut, "Cancel");

        AddPayment(cut, "Retainer", 500m);
        AddPayment(cut, "Laptop", 1200m, "OneOffEvent");
        var laptop = Assert.IsType<OneOffEventComponent>(store.ActiveScenario.Components.Single(c => c.Name == "Laptop"));
        // The form never set a direction, so the one-off event must default to money out.
        Assert.Equal((1200m, CashDirection.Out), (laptop.Amount, laptop.CashDirection));

        cut.FindAll(".component-card").First(c => c.TextContent.Contains("Retainer")).QuerySelectorAll("button").First(b => b.TextContent == "Edit").Click();
        Field(cut, "Amount").Change("650");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Equal(650m, ((RevenueStreamComponent)store.ActiveScenario.Components.Single(c => c.Name == "Retainer")).Amount));

        // "lap" matches "Laptop" despite the different case, so the search ignores case, and
        // "Retainer" is filtered out.
        cut.Find("input.compact-search").Input("lap");
        Assert.Equal(["Laptop"], cut.FindAll(".component-card strong").Select(e => e.TextContent));
        cut.Find("input.compact-search").Input("");
        // The search is cleared first so only the type filter applies, leaving the single revenue
        // stream.
        cut.Find("select.compact-select").Change("RevenueStream");
        Assert.Equal(["Retainer"], cut.FindAll(".component-card strong").Select(e => e.TextContent));
        cut.Find("select.compact-select").Change("All");

        var source = store.ActiveScenario;
        // Cloning through the store leaves the clone active, so the next line reactivates the
        // source before deleting from it.
        var clone = store.CloneScenarioAsync(source, "Clone").GetAwaiter().GetResult();
        store.SetActiveScenarioAsync(source.Id).GetAwaiter().GetResult();
        cut.FindAll(".component-card").First(c => c.TextContent.Contains("Laptop")).QuerySelectorAll("button").First(b => b.TextContent == "Delete").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Delete the regular payment", dialogs.Markup));
        dialogs.FindAll("button").First(b => b.TextContent == "Delete").Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain(source.Components, c => c.Name == "Laptop"));
        // Deleting from the source must leave the clone's own components untouched.
        Assert.DoesNotContain(store.Scenarios.Single(s => s.Id == clone.Id).Components, c => c.Name == "Laptop");
    }

    [Fact]
    public async Task RegularPayments_EditKeepsALocalPotSplitLocalBesideAProfileWithAnAccountOfThatName()
    {
        await store.InitialiseAsync();
        var business = store.Organisation;
        // Creating an organisation makes it the active one, which is how the personal profile is
        // captured here.
        await store.CreateOrganisationAsync("Home", "GBP", "GB", ProfileType.Personal);
        var personal = store.Organisation;
        await store.SetActiveOrganisationAsync(business.Id);
        // The pot is added straight to the business organisation's account list before any
        // component refers to it.
        store.Organisation.Settings.CashAccounts.Add(new CashAccount { Name = "Savings Pot", AccountType = CashAccountType.SavingsPot, IsActive = true });
        await ForecastWorkspaceStoreTests.SetAllowedTargetsAsync(store, [personal.Id]);
        var pot = store.Organisation.Settings.CashAccounts.Single(a => a.Name == "Savings Pot");
        // The split targets the local pot by Id and sets no target organisation.
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.RevenueStream, "Sales", 1000m, store.Plan.StartDate, null, Frequency.Monthly, "Sales", CashDirection.In, 0,
            distributions: [new PaymentDistribution { Name = "Pot split", AccountName = pot.Name, TargetAccountId = pot.Id, DistributionType = DistributionType.Percentage, Value = 10m }]);

        var cut = Open("regular-payments");
        cut.FindAll(".component-card").First(c => c.TextContent.Contains("Sales")).QuerySelectorAll("button").First(b => b.TextContent == "Edit").Click();
        // Submits the edit form without changing anything, so any change to the split comes from
        // the save itself.
        cut.Find("form").Submit();
        cut.WaitForState(() => cut.FindAll(".form-panel").Count == 0);
        var split = Assert.Single(store.ActiveScenario.Components.Single().Distributions);
        // The saved split must keep a null organisation and the pot's Id exactly as it was seeded.
        Assert.Equal((null, pot.Id), (split.TargetOrganisationId, split.TargetAccountId));
    }

    [Fact]
    public async Task Timeline_ListsTheActiveScenariosPaymentsTenAPage()
    {
        await store.InitialiseAsync();
        var day = store.Plan.StartDate;
        // Eleven bills on consecutive days with zero-padded names "Bill 00" to "Bill 10"; at ten
        // per page, the second page holds only "Bill 10".
        for (var i = 0; i < 11; i++)
            await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.ExpenseStream, $"Bill {i:00}", 10m, day.AddDays(i), null, Frequency.Monthly, "Rent", CashDirection.Out, 0);
        var cut = Open("timeline");
        Assert.Contains("Showing 1-10 of 11 regular payments.", cut.Markup);
        Button(cut, "Next");
        Assert.Equal(["Bill 10"], cut.FindAll(".timeline-card strong").Select(e => e.TextContent));
        Assert.Contains("Monthly", cut.Find(".timeline-meta").TextContent);
    }

    [Fact]
    public async Task CashFlow_AdjustsOneOccurrencesAmountAndDate()
    {
        await store.InitialiseAsync();
        var start = store.ActiveScenario.StartDate;
        // A monthly rent of 800 out starting on the scenario's first day gives the occurrence that
        // is adjusted below.
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.ExpenseStream, "Rent", 800m, start, null, Frequency.Monthly, "Rent", CashDirection.Out, 0);
        var cut = Open("cash-flow");
        Assert.Single(cut.FindAll(".rz-scheduler"));
        Tab(cut, "Daily cash flow");
        // The first button in the Rent row opens that occurrence's adjust form.
        cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Rent")).QuerySelector("button")!.Click();
        Field(cut, "Amount").Change("650");
        Field(cut, "Payment date").Change(start.AddDays(3).ToString("yyyy-MM-dd"));
        cut.Find("form").Submit();
        // Money out is stored as a negative amount, so an adjusted 650 out appears as -650 three
        // days after the start.
        cut.WaitForAssertion(() => Assert.Contains(store.Results[store.ActiveScenarioId].Events,
            e => e.Description == "Rent" && e.Date == start.AddDays(3) && e.Amount == -650m));
        // The occurrence moves rather than being copied: no Rent event may remain on the original
        // date.
        Assert.DoesNotContain(store.Results[store.ActiveScenarioId].Events, e => e.Description == "Rent" && e.Date == start);
    }

    [Fact]
    public async Task Reports_ShowBalancesLowDaysCategoriesDebtAndDirectorLoanWithTheirDialogsAndCsv()
    {
        await store.InitialiseAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.OneOffEvent, "Deposit", 300m, today, null, Frequency.OneOff, "Rent", CashDirection.Out, 0);
        // Start and end dates are the same day, so this monthly stream yields one occurrence
        // tomorrow.
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.ExpenseStream, "Card paydown", 200m, today.AddDays(1), today.AddDays(1), Frequency.Monthly, "Debt Repayment", CashDirection.Out, 0);
        var dialogs = ctx.Render<RadzenDialog>();
        var cut = Open("reports");
        var main = cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Main Current Account"));
        // The 300 deposit paid today must show as -£300 in the main account's row.
        Assert.Contains("-£300", main.TextContent);
        main.QuerySelector("a.table-link")!.Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Deposit", dialogs.Find(".rz-dialog").TextContent));
        dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Close").Click();

        Tab(cut, "Overdraft & low balance days");
        // Today's row must be flagged Overdrawn, following the deposit.
        Assert.Contains(cut.FindAll("tbody tr"), r => r.TextContent.Contains(today.ToString("dd MMM yyyy")) && r.TextContent.Contains("Overdrawn"));
        Tab(cut, "Regular payments by category");
        var rent = cut.FindAll("tbody tr").Single(r => r.TextContent.Contains("Rent"));
        // Only the deposit uses the Rent category, so its total is £300.00.
        Assert.Contains("£300.00", rent.TextContent);
        rent.QuerySelector("a")!.Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Rent - " + today.ToString("MMM yyyy"), dialogs.Markup));
        Tab(cut, "Debt Repayment Report");
        Assert.Contains("Card paydown", Assert.Single(cut.FindAll("tbody tr")).TextContent);
        // Card paydown is an expense stream, so filtering to one-off events empties the debt
        // table.
        cut.Find("select.compact-select").Change("OneOffEvent");
        Assert.Empty(cut.FindAll("tbody tr"));
        Tab(cut, "Directors loan account");
        // Newlines are stripped so the label and value cells read as one string.
        Assert.Contains("Director Loan Account£0", cut.Find("table tbody").TextContent.Replace("\n", ""));

        // The CSV is embedded in the link's href, so it is unescaped before matching.
        var csv = Uri.UnescapeDataString(cut.FindAll("a").Single(a => a.TextContent == "Export CSV").GetAttribute("href")!);
        // Expected export row for the deposit, with the account name in the description and the
        // out amount 300 giving -300.
        Assert.Contains($"{today:yyyy-MM-dd},\"Deposit (Main Current Account)\",\"Main Current Account\",\"Rent\",Business,0,300,-300", csv);
    }

    [Fact]
    public void AuditLog_ListsTheChangesWithSearchScenarioAndOrderFilters()
    {
        var cut = Open("regular-payments");
        AddPayment(cut, "Retainer", 500m);
        AddPayment(cut, "Phone", 40m, "ExpenseStream");
        cut = Open("audit-log");
        // Reads the third cell of each row, which holds the change description.
        var rows = () => cut.FindAll("tbody tr").Select(r => r.Children[2].TextContent).ToList();
        Assert.Contains("Created: Retainer", rows());
        Assert.Contains("Created: Phone", rows());
        // Searching "phone" must match "Phone", so the filter ignores case.
        cut.FindAll(".audit-search-filter input").Single().Change("phone");
        Assert.All(rows(), r => Assert.Contains("Phone", r));
        // The second select filters by scenario; a new random id in "N" format matches nothing, so
        // no rows remain.
        cut.FindAll(".audit-filter-controls select")[1].Change(Guid.NewGuid().ToString("N"));
        Assert.Empty(rows());
        cut.FindAll(".audit-filter-controls select")[1].Change(store.ActiveScenarioId.ToString("N"));
        // Captured with the default order so the unchecked order can be compared against it.
        var newestFirst = rows();
        cut.FindAll(".audit-filter-controls input[type=checkbox]").Last().Change(false);
        // Unchecking the last checkbox must list exactly the same rows in reverse.
        Assert.Equal(newestFirst.AsEnumerable().Reverse(), rows());
    }

    [Fact]
    public void Accounts_AddEditAndRemoveAccountsAndPots()
    {
        var cut = Open("accounts");
        Button(cut, "Add account");
        // Indexes the controls of the last row, which is the row just added.
        AngleSharp.Dom.IElement Added(int i) => cut.FindAll("tbody tr").Last().QuerySelectorAll("input, select")[i];
        Added(0).Change("Holiday Pot");
        Added(1).Change("SavingsPot");
        Added(2).Change("500");
        // The first row's second input is the opening balance of Main Current Account, as asserted
        // after the save.
        cut.FindAll("tbody tr").First().QuerySelectorAll("input")[1].Change("2500");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Contains(store.Organisation.Settings.CashAccounts, a => a is { Name: "Holiday Pot", AccountType: CashAccountType.SavingsPot, OpeningBalance: 500m }));
        Assert.Equal(2500m, store.Organisation.Settings.CashAccounts.Single(a => a.Name == "Main Current Account").OpeningBalance);
        Assert.Contains("Accounts saved", cut.Find(".success-box").TextContent);

        // The first button in the last row removes the added pot; only the submit persists the
        // removal.
        cut.FindAll("tbody tr").Last().QuerySelector("button")!.Click();
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.DoesNotContain(store.Organisation.Settings.CashAccounts, a => a.Name == "Holiday Pot"));
    }

    [Fact]
    public void Settings_SavePreferencesThemeAndDensityAndOfferLicensedProvidersSignInAndPlan()
    {
        // The class's xUnit collection runs these tests one at a time, so redirecting
        // XDG_DATA_HOME here does not race another test in it.
        var folder = Directory.CreateTempSubdirectory("dailyforecast-ws-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            // Registered after the constructor's licence, so this entitled service is the one the
            // page resolves.
            Licence(("forecast.database.sqlServer.enabled", true), ("forecast.authentication.entra.enabled", true));
            var cut = Open("settings");
            Field(cut, "Display density").Change("comfortable");
            Field(cut, "Theme").Change("dark");
            Field(cut, "Currency symbol").Change("€");
            Field(cut, "Tax name").Change("GST");
            cut.Find("form").Submit();
            cut.WaitForAssertion(() => Assert.Contains("Preferences saved", cut.Find(".success-box").TextContent));
            var preferences = ctx.Services.GetRequiredService<ApplicationPreferencesStore>();
            Assert.Equal(("€", "GST"), (preferences.CurrencySymbol, preferences.IndirectTaxName));
            // bUnit records JS interop calls, so the theme and density changes are checked by
            // identifier and first argument.
            Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "dailyForecastPreferences.setDisplayDensity" && (string)i.Arguments[0]! == "comfortable");
            Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "dailyForecastPreferences.setVisualTheme" && (string)i.Arguments[0]! == "dark");

            Tab(cut, "Database Connection");
            // With the database feature a second provider option appears beside SQLite.
            cut.WaitForAssertion(() => Assert.Equal(["SQLite", "SQL Server 2019+"], Field(cut, "Database provider").QuerySelectorAll("option").Select(o => o.TextContent)));
            Tab(cut, "Authentication");
            // The authentication feature makes the Authentication tab available, and its Tenant ID
            // field must render.
            cut.WaitForAssertion(() => Assert.NotNull(Field(cut, "Tenant ID")));
            Tab(cut, "Licensing");
            cut.WaitForAssertion(() => Assert.Contains("Your current plan is Starter.", cut.Find(".licence-details").ParentElement!.TextContent));
            Assert.EndsWith("p=Starter", cut.FindAll("a").Single(a => a.TextContent == "Upgrade").GetAttribute("href"));
        }
        finally
        {
            // A null previous value removes the variable, restoring the prior environment either
            // way.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task LicenceLimits_RefuseANewScenarioAndANewPaymentWithTheUpgradeDialog()
    {
        // Allows one scenario and a data limit of 100, below the 500 sales seeded next.
        Licence(("forecast.scenarios.max", 1), ("forecast.financialLicencedDataLimit", 100));
        await store.InitialiseAsync();
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.RevenueStream, "Sales", 500m, store.Plan.StartDate, null, Frequency.Monthly, "Sales", CashDirection.In, 0);
        var dialogs = ctx.Render<RadzenDialog>();
        var cut = Open("scenario");
        Button(cut, "Create what-if");
        // Creating a second scenario opens the upgrade dialog instead of the form.
        dialogs.WaitForAssertion(() => Assert.Contains("Your current licence allows 1 scenario for this plan.", dialogs.Markup));
        Assert.Empty(cut.FindAll("form"));
        // Cloning is refused as well, so the store still holds one scenario.
        Button(cut, "Clone scenario");
        Assert.Single(store.Scenarios);

        cut = Open("regular-payments");
        Button(cut, "Add regular payment", ".toolbar");
        // The existing 500 already exceeds the limit of 100, so adding a payment is refused with
        // no form and no new component.
        dialogs.WaitForAssertion(() => Assert.Contains("above the current licence limit of £100", dialogs.Markup));
        Assert.Empty(cut.FindAll("form"));
        Assert.Single(store.ActiveScenario.Components);
    }

    [Fact]
    public async Task RegularPaymentXls_ExportImportsBackAndAMalformedRowIsRejected()
    {
        await store.InitialiseAsync();
        var start = store.Plan.StartDate;
        // A quarterly stream with an end date six months on, so the export carries both dates and
        // the frequency.
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.ExpenseStream, "Rent", 800m, start, start.AddMonths(6), Frequency.Quarterly, "Rent", CashDirection.Out, 7);
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.OneOffEvent, "Grant", 2000m, start.AddDays(5), null, Frequency.OneOff, "Other Income", CashDirection.In, 0);
        await store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.ExpenseStream, "Card", 150m, start, null, Frequency.Monthly, "Debt Repayment", CashDirection.Out, 0, "Main Current Account",
            repaymentAccountName: "Credit Card", distributions: [new PaymentDistribution { Name = "Card", AccountName = "Credit Card", DistributionType = DistributionType.Percentage, Value = 100m }]);
        var cut = Open("regular-payments");
        // The href is a data URI; splitting on the first comma drops the header, and the remaining
        // payload is unescaped into the XLS text.
        string Export() => Uri.UnescapeDataString(cut.FindAll("a").Single(a => a.TextContent == "Export XLS").GetAttribute("href")!.Split(',', 2)[1]);
        var exported = Export();
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", exported);

        var blank = await store.CreateScenarioAsync("Imported", "", null, 0m);
        // Switching scenario through InvokeAsync runs it on the renderer's dispatcher, where the
        // page reacts to the store change.
        await cut.InvokeAsync(() => store.SetActiveScenarioAsync(blank.Id));
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText(exported, "payments.xls"));
        cut.WaitForAssertion(() => Assert.Equal(3, store.ActiveScenario.Components.Count));
        Assert.Contains("Imported 3 regular payments", cut.Find(".success-box").TextContent);
        // Re-exporting the imported scenario must reproduce the original text exactly, proving the
        // round trip loses nothing.
        Assert.Equal(exported, Export());

        // Blanks the Grant's name and makes the Rent amount non-numeric, leaving the Card row
        // valid.
        var malformed = exported.Replace(">Grant<", "><").Replace(">800<", ">eight hundred<");
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText(malformed, "payments.xls"));
        // Row numbers start at 2 for the first data row: Rent is row 2 and Grant is row 3. Invalid
        // rows are reported and skipped while the other rows still import.
        cut.WaitForAssertion(() => Assert.Equal(["Row 2: Amount must be greater than zero.", "Row 3: Name is required."],
            cut.FindAll(".panel:not(.form-panel) .validation-box li").Select(li => li.TextContent)));
        Assert.Equal(4, store.ActiveScenario.Components.Count); // the valid Card row imports again
    }
}
