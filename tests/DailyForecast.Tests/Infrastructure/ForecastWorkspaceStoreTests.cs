/*
 * Runs each store operation, then reads the data back through repositories or a fresh store to
 * prove the change was saved. The store keeps the active organisation, plan and scenario in
 * memory. Every change it makes persists the documents and recalculates and stores the affected
 * results. Helpers set up a business profile allowed to transfer to a personal one and gather the
 * deposits generated there.
 */
using DailyForecast.Domain;
using DailyForecast.Infrastructure;

namespace DailyForecast.Tests.Infrastructure;

/// <summary>Jobs of ForecastWorkspaceStore through the real engine and RelationalDocumentRepository on SQLite.</summary>
public sealed class ForecastWorkspaceStoreTests
{
    /// <summary>
    /// First day of the month after the plan starts, for example a plan start of 15 Mar 2026 gives
    /// 1 Apr 2026, so dated entries fall inside the plan.
    /// </summary>
    private static DateOnly FirstOfNextMonth(ForecastWorkspaceStore store) => new DateOnly(store.Plan.StartDate.Year, store.Plan.StartDate.Month, 1).AddMonths(1);

    [Fact]
    public async Task InitialiseAsync_OnEmptyDatabase_CreatesDefaultsThatASecondStartLoadsBack()
    {
        using var db = new TempSqliteWorkspace();
        // On an empty database the first start creates one organisation, one plan and a baseline
        // scenario, and makes the baseline active.
        var first = await db.StartStoreAsync();
        var baseline = Assert.Single(first.Scenarios);
        Assert.True(baseline.IsBaseline);
        Assert.Equal(baseline.Id, first.ActiveScenarioId);

        // A second start on the same database must load those records back rather than create a
        // second set, and it already holds the baseline's result.
        var second = await db.StartStoreAsync();
        Assert.Equal(first.Organisation.Id, Assert.Single(second.Organisations).Id);
        Assert.Equal(first.Plan.Id, Assert.Single(second.Plans).Id);
        Assert.Equal(baseline.Id, Assert.Single(second.Scenarios).Id);
        Assert.Equal(baseline.Id, second.ActiveScenarioId);
        Assert.Equal(baseline.Id, second.Results[baseline.Id].ScenarioId);
        Assert.Equal(1, await db.Repository<Organisation>().CountAsync(_ => true));
    }

    [Fact]
    public async Task Profiles_CreateUpdateSettingsSwitchAndDelete()
    {
        using var db = new TempSqliteWorkspace();
        var store = await db.StartStoreAsync();
        var business = store.Organisation;
        // The name is trimmed and the codes are upper-cased. The new profile becomes active with a
        // scenario of its own.
        await store.CreateOrganisationAsync(" Home ", "gbp", "gb", ProfileType.Personal);
        var personal = store.Organisation;
        Assert.Equal(("Home", "GBP"), (personal.Name, personal.CurrencyCode));
        Assert.Equal(personal.Id, Assert.Single(store.Scenarios).OrganisationId);

        await store.SetActiveOrganisationAsync(business.Id);
        Assert.Equal(business.Id, store.Plan.OrganisationId);
        var start = new DateOnly(2026, 1, 1);
        // Arguments follow the order named in SetAllowedTargetsAsync: VAT registered, VAT rate 23,
        // corporation tax 12.5, VAT quarter start month 2, automatic VAT deduction, payment 1
        // month after quarter end on day 19, and a financial year starting on 6 January. Then come
        // the plan dates, cash accounts, categories and allowed target profiles.
        await store.UpdateSettingsAsync("Acme Ltd", "eur", "ie", ProfileType.Business, true, 23m, 12.5m, 2, true, 1, 19, 1, 6, start, start.AddMonths(6),
            [new CashAccount { Name = "Main Current Account", AccountType = CashAccountType.BankAccount, OpeningBalance = 1000m }], ["Consulting"], [personal.Id]);

        // A fresh store proves the settings were saved, not just held in memory.
        var reloaded = await db.StartStoreAsync();
        var settings = reloaded.Organisation.Settings;
        Assert.Equal(("Acme Ltd", "EUR"), (reloaded.Organisation.Name, reloaded.Organisation.CurrencyCode));
        Assert.Equal((23m, 12.5m, 2, 1, 6), (settings.DefaultVatRate, settings.CorporationTaxRate, settings.VatQuarterStartMonth, settings.FinancialYearStartMonth, settings.FinancialYearStartDay));
        Assert.Equal([personal.Id], settings.AllowedTransferTargetProfileIds);
        Assert.Contains("Consulting", settings.Categories);
        // A VAT pot account is present although only a bank account was passed in.
        Assert.Contains(settings.CashAccounts, account => account.AccountType == CashAccountType.VatPot);
        // The plan's opening balance comes from the bank account's 1000, and the scenario's end
        // moves with the new plan end date.
        Assert.Equal((1000m, start.AddMonths(6)), (reloaded.Plan.OpeningBankBalance, reloaded.Scenarios[0].EndDate));

        // Deleting the personal profile also removes its plans and scenarios from storage.
        await store.DeleteOrganisationAsync(personal.Id);
        Assert.Equal(business.Id, Assert.Single(store.Organisations).Id);
        Assert.Empty(await db.Repository<ForecastPlan>().GetAsync(plan => plan.OrganisationId == personal.Id));
        Assert.Empty(await db.Repository<ForecastScenario>().GetAsync(scenario => scenario.OrganisationId == personal.Id));
    }

    [Fact]
    public async Task Plans_CreateCloneUpdateSwitchAndDelete()
    {
        using var db = new TempSqliteWorkspace();
        var store = await db.StartStoreAsync();
        var start = new DateOnly(2026, 4, 1);
        // The name is trimmed, and the new plan becomes active with one scenario opening at 5000.
        var plan = await store.CreatePlanAsync(" Expansion ", "", start, start.AddYears(1), 5000m, 20m, 25m);
        Assert.Equal(plan.Id, store.Plan.Id);
        Assert.Equal(5000m, Assert.Single(store.Scenarios).OpeningBankBalance);

        // These components are added only to the in-memory scenario, yet the clone below carries
        // them, so cloning reads the in-memory state.
        store.ActiveScenario.Components.AddRange([
            new StaffCostComponent { Name = "Staff", GrossSalary = 5200m, StartDate = start, PaymentFrequency = Frequency.Weekly },
            new FundingComponent { Name = "Grant", Amount = 900m, ReceivedDate = start.AddDays(10) }]);
        // The copy is named after the source with " copy" added, and its scenario's result is
        // calculated and stored straight away.
        var clone = await store.ClonePlanAsync(plan.Id);
        Assert.Equal("Expansion copy", clone.Name);
        var clonedScenario = Assert.Single(await db.Repository<ForecastScenario>().GetAsync(scenario => scenario.ForecastPlanId == clone.Id));
        Assert.Equal([ForecastComponentType.StaffCost, ForecastComponentType.Funding], clonedScenario.Components.Select(c => c.ComponentType));
        Assert.Contains((await db.StoredResultAsync(clonedScenario.Id)).Events, e => e.Type == ForecastEventType.Funding && e.Amount == 900m);
        // Clearing the source afterwards leaves the clone's stored result untouched.
        store.ActiveScenario.Components.Clear();
        Assert.Single(await db.Repository<ForecastResult>().GetAsync(result => result.ForecastPlanId == clone.Id));

        // The stored result must reflect the new opening balance of 7000 and the end date three
        // months after the start.
        await store.UpdatePlanAsync(plan.Id, "Expansion 2", "", start, start.AddMonths(3), 7000m, 20m, 25m);
        Assert.Equal("Expansion 2", (await db.Repository<ForecastPlan>().GetByIdAsync(plan.Id))!.Name);
        var result = await db.StoredResultAsync(store.Scenarios[0].Id);
        Assert.Equal((7000m, start.AddMonths(3)), (result.DailyCashPositions[0].OpeningBalance, result.DailyCashPositions[^1].Date));

        // Switching plans loads only that plan's scenarios.
        await store.SetActivePlanAsync(clone.Id);
        Assert.Equal(clone.Id, Assert.Single(store.Scenarios).ForecastPlanId);

        // Deleting the plan removes it from the store's list and from storage, together with its
        // scenarios.
        await store.DeletePlanAsync(plan.Id);
        Assert.DoesNotContain(store.Plans, item => item.Id == plan.Id);
        Assert.Null(await db.Repository<ForecastPlan>().GetByIdAsync(plan.Id));
        Assert.Empty(await db.Repository<ForecastScenario>().GetAsync(scenario => scenario.ForecastPlanId == plan.Id));
    }

    [Fact]
    public async Task Scenarios_CreateCloneUpdateSwitchAndDelete()
    {
        using var db = new TempSqliteWorkspace();
        var store = await db.StartStoreAsync();
        var baseline = store.ActiveScenario;
        // Adds a monthly incoming component of 100 to the baseline so that a clone has something
        // to copy.
        await store.AddComponentAsync(baseline.Id, ForecastComponentType.RevenueStream, "Sales", 100m, FirstOfNextMonth(store), null, Frequency.Monthly, "Sales", CashDirection.In, 0);
        // With no source id, a new empty scenario is created with trimmed text and made active.
        var created = await store.CreateScenarioAsync(" Downturn ", " Lower sales ", null, 900m);
        Assert.Equal((created.Id, "Downturn"), (store.ActiveScenarioId, created.Name));
        Assert.Equal(900m, (await db.StoredScenarioAsync(created.Id)).OpeningBankBalance);
        // Passing the baseline's id copies its components.
        var cloned = await store.CreateScenarioAsync("Copy", "Copied", baseline.Id);
        Assert.Equal("Sales", Assert.Single((await db.StoredScenarioAsync(cloned.Id)).Components).Name);
        // The baseline, the new scenario and the copy.
        Assert.Equal(3, store.ScenarioCountForPlan(store.Plan.Id));

        // Updating saves and recalculates, leaving the scenario Clean and putting the new opening
        // balance of 250 into the result.
        await store.UpdateScenarioAsync(created.Id, "Recession", "Deeper", 250m);
        var stored = await db.StoredScenarioAsync(created.Id);
        Assert.Equal(("Recession", 250m, RecalculationStatus.Clean), (stored.Name, stored.OpeningBankBalance, stored.RecalculationStatus));
        Assert.Equal(250m, (await db.StoredResultAsync(created.Id)).DailyCashPositions[0].OpeningBalance);

        await store.SetActiveScenarioAsync(baseline.Id);
        // The choice of active scenario survives a restart.
        Assert.Equal(baseline.Id, (await db.StartStoreAsync()).ActiveScenarioId);

        // Deleting a scenario also deletes its stored results.
        await store.DeleteScenarioAsync(created.Id);
        Assert.Equal(2, store.Scenarios.Count);
        Assert.Null(await db.Repository<ForecastScenario>().GetByIdAsync(created.Id));
        Assert.Empty(await db.Repository<ForecastResult>().GetAsync(result => result.ScenarioId == created.Id));
    }

    [Fact]
    public async Task ComponentsLedgerEntriesTransfersAndOverrides_EachChangeRecalculatesAndSavesTheResult()
    {
        using var db = new TempSqliteWorkspace();
        var store = await db.StartStoreAsync();
        var id = store.ActiveScenarioId;
        var day = FirstOfNextMonth(store);
        // Reads the stored result afresh on each call, so it sees what the last store call saved.
        async Task<List<ForecastEvent>> StoredEvents(Func<ForecastEvent, bool> match) => (await db.StoredResultAsync(id)).Events.Where(match).ToList();

        await store.AddComponentAsync(id, ForecastComponentType.ExpenseStream, "Rent", 1000m, day, null, Frequency.Monthly, "Rent", CashDirection.Out, 0);
        var rent = Assert.IsType<ExpenseStreamComponent>(Assert.Single((await db.StoredScenarioAsync(id)).Components));
        await store.UpdateComponentAsync(id, rent.Id, ForecastComponentType.ExpenseStream, "Rent", 1200m, day, null, Frequency.Monthly, "Rent", CashDirection.Out, 0);
        Assert.Equal(-1200m, (await StoredEvents(e => e.ComponentId == rent.Id && e.Date == day)).Single().Amount);

        // Moves only the second rent payment three days later and sets it to 50, stored as one
        // override.
        await store.UpdateOccurrenceAsync(id, rent.Id, day.AddMonths(1), day.AddMonths(1).AddDays(3), 50m, applyToFuture: false, updateClonedScenarios: false);
        Assert.Equal(-50m, (await StoredEvents(e => e.ComponentId == rent.Id && e.Date == day.AddMonths(1).AddDays(3))).Single().Amount);
        Assert.Single(Assert.Single((await db.StoredScenarioAsync(id)).Components).OccurrenceOverrides);
        // Overriding the first payment for future payments as well still leaves a single override
        // on the component.
        await store.UpdateOccurrenceAsync(id, rent.Id, day, day.AddDays(2), 1300m, applyToFuture: true, updateClonedScenarios: false);
        Assert.Equal(-1300m, (await StoredEvents(e => e.ComponentId == rent.Id && e.Date == day.AddDays(2))).Single().Amount);
        Assert.Single(Assert.Single((await db.StoredScenarioAsync(id)).Components).OccurrenceOverrides);

        // A transfer from the main account into the VAT pot shows as two Transfer events on the
        // same day, one out and one in.
        await store.AddTransferAsync(id, "Top up", day, 300m, "Main Current Account", "VAT Pot", "");
        var transfer = await StoredEvents(e => e.Category == "Transfer" && e.Date == day && e.Type == ForecastEventType.Transfer);
        Assert.Equal([-300m, 300m], transfer.OrderBy(e => e.Amount).Select(e => e.Amount));
        // The generated component carries "transfer" and a "transfer:"-prefixed tag, and that tag
        // is what DeleteTransferAsync takes.
        var tag = store.ActiveScenario.Components.First(c => c.Tags.Contains("transfer")).Tags.First(t => t.StartsWith("transfer:"));
        await store.DeleteTransferAsync(id, tag);
        Assert.Empty(await StoredEvents(e => e.Category == "Transfer"));

        // A ledger entry is stored as a one-off component tagged "ledger".
        await store.AddLedgerEntryAsync(id, "Invoice 7", day, 600m, CashDirection.In, "", "", "");
        var entry = (await db.StoredScenarioAsync(id)).Components.OfType<OneOffEventComponent>().Single(c => c.Tags.Contains("ledger"));
        await store.UpdateLedgerEntryAsync(id, entry.Id, "Invoice 7", day, 700m, CashDirection.In, "", "Sales", "");
        Assert.Equal(700m, (await StoredEvents(e => e.ComponentId == entry.Id)).Single().Amount);
        // After both deletions the scenario has no components, and neither id appears in the
        // stored events.
        await store.DeleteLedgerEntryAsync(id, entry.Id);
        await store.DeleteComponentAsync(id, rent.Id);
        Assert.Empty((await db.StoredScenarioAsync(id)).Components);
        Assert.Empty(await StoredEvents(e => e.ComponentId == entry.Id || e.ComponentId == rent.Id));
    }

    /// <summary>A business profile allowed to transfer to a personal profile, with the business active.</summary>
    private static async Task<(ForecastWorkspaceStore Store, Organisation Personal)> BusinessWithAllowedPersonalAsync(TempSqliteWorkspace db)
    {
        var store = await db.StartStoreAsync();
        var business = store.Organisation;
        await store.CreateOrganisationAsync("Home", "GBP", "GB", ProfileType.Personal);
        var personal = store.Organisation;
        await store.SetActiveOrganisationAsync(business.Id);
        // Runs after switching back, because SetAllowedTargetsAsync updates whichever profile is
        // active.
        await SetAllowedTargetsAsync(store, [personal.Id]);
        return (store, personal);
    }

    /// <summary>
    /// Rewrites the active profile's settings from their current values, with GBP, GB and Business,
    /// and sets only the allowed transfer targets anew.
    /// </summary>
    internal static Task SetAllowedTargetsAsync(ForecastWorkspaceStore store, List<Guid> targets)
    {
        var s = store.Organisation.Settings;
        return store.UpdateSettingsAsync(store.Organisation.Name, "GBP", "GB", ProfileType.Business, s.VatRegistered, s.DefaultVatRate, s.CorporationTaxRate, s.VatQuarterStartMonth, s.AutomaticallyDeductVatPayments,
            s.VatPaymentMonthsAfterQuarterEnd, s.VatPaymentDayOfMonth, s.FinancialYearStartMonth, s.FinancialYearStartDay, store.Plan.StartDate, store.Plan.EndDate, allowedTransferTargetProfileIds: targets);
    }

    /// <summary>
    /// Gathers generated deposits across every scenario of the given profile.
    /// </summary>
    private static async Task<List<OneOffEventComponent>> GeneratedTransfersAsync(TempSqliteWorkspace db, Guid organisationId)
        => (await db.Repository<ForecastScenario>().GetAsync(scenario => scenario.OrganisationId == organisationId))
            .SelectMany(scenario => scenario.Components).OfType<OneOffEventComponent>().Where(c => c.Tags.Contains("cross-profile-transfer")).ToList();

    /// <summary>
    /// The distribution sends the whole 800 to the personal profile's first bank account.
    /// </summary>
    private static Task AddDrawingsToPersonalAsync(ForecastWorkspaceStore store, Organisation personal, DateOnly day)
    {
        var account = personal.Settings.CashAccounts.First(a => a.AccountType == CashAccountType.BankAccount);
        var distribution = new PaymentDistribution { Name = "Personal transfer", AccountName = "Home / Main Current Account", TargetOrganisationId = personal.Id, TargetAccountId = account.Id, DistributionType = DistributionType.FixedAmount, Value = 800m };
        return store.AddComponentAsync(store.ActiveScenarioId, ForecastComponentType.OneOffEvent, "Drawings", 800m, day, null, Frequency.OneOff, "Director Drawings", CashDirection.Out, 0, distributions: [distribution]);
    }

    [Fact]
    public async Task CrossProfileDistribution_AppearsAsGeneratedDepositInTheAllowedProfile()
    {
        using var db = new TempSqliteWorkspace();
        var (store, personal) = await BusinessWithAllowedPersonalAsync(db);
        var day = FirstOfNextMonth(store);
        await AddDrawingsToPersonalAsync(store, personal, day);

        // The deposit mirrors the drawings: 800 incoming on the same day, naming the account
        // without the "Home / " part.
        var generated = Assert.Single(await GeneratedTransfersAsync(db, personal.Id));
        Assert.Equal((800m, CashDirection.In, day, "Main Current Account"), (generated.Amount, generated.CashDirection, generated.EventDate, generated.AccountName));
        var personalScenario = (await db.Repository<ForecastScenario>().GetAsync(scenario => scenario.OrganisationId == personal.Id)).Single();
        // The personal scenario's stored result already includes the deposit, so the target
        // profile was recalculated as well.
        Assert.Contains((await db.StoredResultAsync(personalScenario.Id)).Events, e => e.ComponentId == generated.Id && e.Amount == 800m);

        // A second business scenario with its own drawings adds a second deposit rather than
        // replacing the first.
        await store.CreateScenarioAsync("Second", "", null);
        await AddDrawingsToPersonalAsync(store, personal, day.AddDays(1));
        Assert.Equal(2, (await GeneratedTransfersAsync(db, personal.Id)).Count);
    }

    [Fact]
    public async Task CrossProfileTransfer_IsNotGeneratedForAProfileNoLongerInTheAllowedList()
    {
        using var db = new TempSqliteWorkspace();
        var (store, personal) = await BusinessWithAllowedPersonalAsync(db);
        await AddDrawingsToPersonalAsync(store, personal, FirstOfNextMonth(store));
        Assert.Single(await GeneratedTransfersAsync(db, personal.Id));

        // Removing the personal profile from the allowed list drops its generated deposit, while
        // the component keeps its distribution.
        await SetAllowedTargetsAsync(store, []);
        Assert.Single(store.ActiveScenario.Components.Single().Distributions);
        Assert.Empty(await GeneratedTransfersAsync(db, personal.Id));
    }

    [Fact]
    public async Task LastProfileAndLastScenario_AreNeverDeleted()
    {
        using var db = new TempSqliteWorkspace();
        var store = await db.StartStoreAsync();
        // Deleting the only profile and the only scenario changes nothing, either in memory or in
        // storage.
        await store.DeleteOrganisationAsync(store.Organisation.Id);
        await store.DeleteScenarioAsync(store.ActiveScenarioId);
        Assert.Single(store.Organisations);
        Assert.Single(store.Scenarios);
        Assert.Equal((1, 1), (await db.Repository<Organisation>().CountAsync(_ => true), await db.Repository<ForecastScenario>().CountAsync(_ => true)));
    }

    [Fact]
    public async Task ComponentUpdate_ReachesAClonedScenarioOnlyWhenAsked()
    {
        using var db = new TempSqliteWorkspace();
        var store = await db.StartStoreAsync();
        var source = store.ActiveScenario;
        var day = FirstOfNextMonth(store);
        await store.AddComponentAsync(source.Id, ForecastComponentType.RevenueStream, "Sales", 100m, day, null, Frequency.Monthly, "Sales", CashDirection.In, 0);
        // clone is a direct clone of source, while otherClone is a clone of a separately created
        // scenario, so only clone follows source below.
        var clone = await store.CloneScenarioAsync(source, "Copy");
        var other = await store.CreateScenarioAsync(source.Name + " 2", "Separate", source.Id);
        var otherClone = await store.CloneScenarioAsync(other, "Other copy");
        var sales = source.Components.Single().Id;
        async Task<decimal> CloneAmount() => Assert.IsType<RevenueStreamComponent>(Assert.Single((await db.StoredScenarioAsync(clone.Id)).Components)).Amount;

        // With updateClonedScenarios set, 150 reaches the direct clone and its result is
        // recalculated, while otherClone stays at 100.
        await store.UpdateComponentAsync(source.Id, sales, ForecastComponentType.RevenueStream, "Sales", 150m, day, null, Frequency.Monthly, "Sales", CashDirection.In, 0, updateClonedScenarios: true);
        Assert.Equal(150m, await CloneAmount());
        Assert.Equal(100m, Assert.IsType<RevenueStreamComponent>(Assert.Single((await db.StoredScenarioAsync(otherClone.Id)).Components)).Amount);
        Assert.Contains((await db.StoredResultAsync(clone.Id)).Events, e => e.Date == day && e.Amount == 150m);

        // Without the flag, the clone keeps 150.
        await store.UpdateComponentAsync(source.Id, sales, ForecastComponentType.RevenueStream, "Sales", 200m, day, null, Frequency.Monthly, "Sales", CashDirection.In, 0);
        Assert.Equal(150m, await CloneAmount());
    }
}
