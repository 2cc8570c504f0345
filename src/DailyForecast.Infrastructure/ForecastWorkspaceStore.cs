/*
 * Keeps the working state for one organisation's forecast in memory and mirrors every change to
 * the repositories. That state is the current organisation, its plans, the scenarios of one plan
 * and each scenario's calculated result. InitialiseAsync must run first: it either loads the first
 * stored organisation and its earliest unarchived plan, or seeds a new organisation, plan and
 * baseline scenario. Scenario and ledger edits change the in-memory scenario, recalculate it
 * through the engine and upsert it. ActiveScenarioId is kept in step with
 * Organisation.Settings.LastActiveScenarioId, and ScenarioCounts is reset from Scenarios.Count
 * after each add or remove shown here.
 */
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Engine;
using System.Linq.Expressions;

namespace DailyForecast.Infrastructure;

public sealed partial class ForecastWorkspaceStore
{
    private readonly IForecastCalculationEngine _engine;
    private readonly IRepository<Organisation> _organisations;
    private readonly IRepository<ForecastPlan> _plans;
    private readonly IRepository<ForecastScenario> _scenarios;
    private readonly IRepository<ForecastResult> _results;
    /// <summary>
    /// Optional, so the store can be built without an audit repository; the constructor simply
    /// stores whatever is passed, including null.
    /// </summary>
    private readonly IRepository<AuditEntry>? _auditEntries;

    public ForecastWorkspaceStore(
        IForecastCalculationEngine engine,
        IRepository<Organisation> organisations,
        IRepository<ForecastPlan> plans,
        IRepository<ForecastScenario> scenarios,
        IRepository<ForecastResult> results,
        IRepository<AuditEntry>? auditEntries = null)
    {
        _engine = engine;
        _organisations = organisations;
        _plans = plans;
        _scenarios = scenarios;
        _results = results;
        _auditEntries = auditEntries;
        // A default UK business organisation used only on a first run; InitialiseAsync replaces it
        // with the first stored organisation when one exists.
        Organisation = new Organisation
        {
            Name = "New Organisation",
            CurrencyCode = "GBP",
            CountryCode = "GB",
            ProfileType = ProfileType.Business,
            Settings = new OrganisationSettings { VatRegistered = true, DefaultVatRate = 20m, CorporationTaxRate = 25m }
        };
        Organisations = new();
        Plans = new();
        Scenarios = new();
        AuditEntries = new();
        ScenarioCounts = new();
        Results = new();
    }

    public Organisation Organisation { get; private set; }
    /// <summary>
    /// Not assigned by the constructor, so it stays null until InitialiseAsync sets it;
    /// InitialiseAsync uses that null to tell a first call from a repeat call.
    /// </summary>
    public ForecastPlan Plan { get; private set; }
    public List<Organisation> Organisations { get; }
    public List<ForecastPlan> Plans { get; }
    public List<ForecastScenario> Scenarios { get; }
    public List<AuditEntry> AuditEntries { get; }
    public Dictionary<Guid, int> ScenarioCounts { get; }
    public Dictionary<Guid, ForecastResult> Results { get; }
    public Guid ActiveScenarioId { get; private set; }
    /// <summary>
    /// Falls back in order: the stored active id, then the baseline, then any scenario, then a
    /// newly created baseline. For example, with ActiveScenarioId still Guid.Empty and a baseline
    /// present, the baseline is returned.
    /// </summary>
    public ForecastScenario ActiveScenario => Scenarios.FirstOrDefault(s => s.Id == ActiveScenarioId) ?? Scenarios.FirstOrDefault(s => s.IsBaseline) ?? Scenarios.FirstOrDefault() ?? CreateBaselineScenario("Base Forecast", "Recovered baseline scenario.");

    /// <summary>
    /// The current plan's count comes live from Scenarios; other plans use the cached value, or 0
    /// for a plan never counted.
    /// </summary>
    public int ScenarioCountForPlan(Guid planId) => Plan?.Id == planId ? Scenarios.Count : ScenarioCounts.GetValueOrDefault(planId);

    /// <summary>
    /// An id not in Scenarios is ignored, so the active scenario and the saved setting are left
    /// unchanged.
    /// </summary>
    public void SetActiveScenario(Guid scenarioId)
    {
        if (Scenarios.Any(scenario => scenario.Id == scenarioId))
        {
            ActiveScenarioId = scenarioId;
            Organisation.Settings.LastActiveScenarioId = scenarioId;
        }
    }

    /// <summary>
    /// The organisation is upserted because the last active id lives in its settings; this happens
    /// even when the id was ignored.
    /// </summary>
    public async Task SetActiveScenarioAsync(Guid scenarioId)
    {
        SetActiveScenario(scenarioId);
        await _organisations.UpsertAsync(Organisation);
    }

    public async Task InitialiseAsync()
    {
        // Repeat calls do not reload anything; they only tidy duplicate plans and scenarios and
        // repair the active scenario.
        if (Plan is not null)
        {
            DeduplicatePlans();
            DeduplicateScenarios();
            EnsureActiveScenario();
            return;
        }

        var organisations = await _organisations.GetAsync(_ => true);
        Organisations.Clear();
        Organisations.AddRange(DistinctById(organisations));
        if (organisations.Count > 0)
        {
            // Only the first stored organisation becomes current; the others are kept in
            // Organisations for listing.
            Organisation = Organisations[0];
            EnsureOrganisationDefaults();
            await _organisations.UpsertAsync(Organisation);
            await RefreshAuditEntriesAsync();
            Plans.Clear();
            Plans.AddRange(DistinctById(await _plans.GetAsync(plan => plan.OrganisationId == Organisation.Id && !plan.IsArchived)));
            // Guarantees at least one stored plan, so that First() below cannot throw.
            if (Plans.Count == 0)
            {
                Plans.Add(CreateDefaultPlan());
                await _plans.UpsertAsync(Plans[0]);
            }
            await RefreshScenarioCountsAsync();
            // The earliest-created plan is chosen. Its cash accounts are shared by reference with
            // the organisation settings, and the opening balance is derived from them.
            Plan = Plans.OrderBy(plan => plan.CreatedAt).First();
            Plan.CashAccounts = Organisation.Settings.CashAccounts;
            Plan.OpeningBankBalance = MainBankOpeningBalance();
            Scenarios.Clear();
            Scenarios.AddRange(DistinctById(await _scenarios.GetAsync(scenario => scenario.ForecastPlanId == Plan.Id && scenario.ArchivedAt == null)));
            SyncScenarioOpeningBalances();
            Results.Clear();
            // Results are keyed by scenario id. If the repository returns two results for one
            // scenario, the later one in return order wins.
            foreach (var result in await _results.GetAsync(result => result.ForecastPlanId == Plan.Id))
                Results[result.ScenarioId] = result;
            // Scenario-set repair runs before the missing-result calculation, so any scenario it
            // adds also gets a result.
            await EnsureScenarioSetAsync();
            await RecalculateMissingResultsAsync();
            EnsureActiveScenario();
            return;
        }

        // First-run path: nothing is stored yet, so a plan and one baseline scenario are created,
        // saved and fully calculated.
        EnsureOrganisationDefaults();
        Plan = CreateDefaultPlan();
        Plans.Add(Plan);
        Organisations.Add(Organisation);
        Scenarios.Add(CreateBaselineScenario("Base Forecast", "Empty baseline scenario."));
        ScenarioCounts[Plan.Id] = Scenarios.Count;
        await _organisations.UpsertAsync(Organisation);
        await RefreshAuditEntriesAsync();
        await _plans.UpsertAsync(Plan);
        foreach (var scenario in Scenarios)
            await _scenarios.UpsertAsync(scenario);
        await RecalculateAllAsync();
        EnsureActiveScenario();
    }

    public async Task RecalculateAllAsync()
    {
        // Scenarios are processed one at a time. For each one, its fresh result is saved before
        // cross-profile transfers are synchronised from it.
        foreach (var scenario in Scenarios)
        {
            Results[scenario.Id] = await CalculateAsync(Plan, scenario);
            await _results.UpsertAsync(Results[scenario.Id]);
            await _scenarios.UpsertAsync(scenario);
            await SynchroniseCrossProfileTransfersAsync(scenario, Results[scenario.Id]);
        }
    }

    public async Task<ForecastScenario> CloneScenarioAsync(ForecastScenario source, string name)
    {
        // The service is given a throwaway in-memory repository, so it writes nothing to the real
        // store; the clone is persisted below by this class.
        var clone = await new ForecastScenarioService(new InMemoryRepository<ForecastScenario>()).CloneAsync(source, name);
        // The clone takes the plan's opening balance rather than whatever balance the source
        // scenario carried.
        clone.OpeningBankBalance = Plan.OpeningBankBalance;
        Scenarios.Add(clone);
        ScenarioCounts[Plan.Id] = Scenarios.Count;
        // The clone is calculated and saved at once, so it never sits in Scenarios without a
        // result.
        Results[clone.Id] = await CalculateAsync(Plan, clone);
        clone.RecalculationStatus = RecalculationStatus.Clean;
        clone.LastCalculatedAt = Results[clone.Id].CalculatedAt;
        await _scenarios.UpsertAsync(clone);
        await _results.UpsertAsync(Results[clone.Id]);
        SetActiveScenario(clone.Id);
        return clone;
    }

    public async Task<ForecastScenario> CreateScenarioAsync(string name, string description, Guid? cloneFromScenarioId, decimal? openingBankBalance = null)
    {
        ForecastScenario scenario;
        // On the clone path, CloneScenarioAsync has already calculated and saved the clone. The
        // description and balance are then overwritten, and the code below calculates and saves it
        // again, so the second result replaces the first.
        if (cloneFromScenarioId is { } sourceId)
        {
            // First throws InvalidOperationException when the source id is not among the current
            // plan's scenarios.
            var source = Scenarios.First(s => s.Id == sourceId);
            scenario = await CloneScenarioAsync(source, name);
            scenario.Description = description.Trim();
            scenario.OpeningBankBalance = openingBankBalance ?? scenario.OpeningBankBalance;
        }
        else
        {
            scenario = new ForecastScenario
            {
                OrganisationId = Organisation.Id,
                ForecastPlanId = Plan.Id,
                Name = name.Trim(),
                Description = description.Trim(),
                StartDate = Plan.StartDate,
                EndDate = Plan.EndDate,
                OpeningBankBalance = openingBankBalance ?? Plan.OpeningBankBalance,
                RecalculationStatus = RecalculationStatus.Dirty
            };
            Scenarios.Add(scenario);
            ScenarioCounts[Plan.Id] = Scenarios.Count;
        }
        // Marked Clean before the calculation runs; the result's CalculatedAt then becomes
        // LastCalculatedAt.
        scenario.RecalculationStatus = RecalculationStatus.Clean;
        Results[scenario.Id] = await CalculateAsync(Plan, scenario);
        scenario.LastCalculatedAt = Results[scenario.Id].CalculatedAt;
        await _scenarios.UpsertAsync(scenario);
        await _results.UpsertAsync(Results[scenario.Id]);
        SetActiveScenario(scenario.Id);
        return scenario;
    }

    public async Task UpdateScenarioAsync(Guid scenarioId, string name, string description, decimal openingBankBalance)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        // The active scenario is switched before the edit, so the scenario being edited becomes
        // the one shown.
        SetActiveScenario(scenario.Id);
        scenario.Name = name.Trim();
        scenario.Description = description.Trim();
        scenario.OpeningBankBalance = openingBankBalance;
        await RecalculateScenarioAsync(scenario);
    }

    public async Task DeleteScenarioAsync(Guid scenarioId)
    {
        DeduplicateScenarios();
        // The last remaining scenario is never deleted; the call just repairs the active scenario
        // and returns.
        if (Scenarios.Count <= 1)
        {
            EnsureActiveScenario();
            return;
        }

        var scenario = Scenarios.FirstOrDefault(s => s.Id == scenarioId);
        if (scenario is null)
        {
            EnsureActiveScenario();
            return;
        }

        Scenarios.Remove(scenario);
        ScenarioCounts[Plan.Id] = Scenarios.Count;
        // The in-memory result is dropped first, then the scenario and every stored result for it
        // are deleted from the repositories.
        Results.Remove(scenarioId);
        await _scenarios.DeleteAsync(scenarioId);
        var resultsToDelete = await _results.GetAsync(result => result.ScenarioId == scenarioId);
        foreach (var result in resultsToDelete)
            await _results.DeleteAsync(result.Id);

        await EnsureScenarioSetAsync();

        // If the deleted scenario was the baseline, the first remaining scenario is promoted and
        // saved so that one baseline still exists.
        if (!Scenarios.Any(s => s.IsBaseline))
        {
            Scenarios[0].IsBaseline = true;
            await _scenarios.UpsertAsync(Scenarios[0]);
        }
        EnsureActiveScenario();
    }

    public async Task AddLedgerEntryAsync(Guid scenarioId, string description, DateOnly date, decimal amount, CashDirection direction, string accountName, string category, string notes, bool vatApplies = false, bool vatInclusive = true, decimal vatRate = 0m)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        // A ledger entry is stored as a one-off event tagged "ledger". Amount is made positive and
        // the direction carries the sign, so -250 with direction Out is stored as 250 Out. A blank
        // category defaults to "Sales" for In and "Expenses" otherwise, and a blank account
        // defaults to "Main Current Account".
        scenario.Components.Add(new OneOffEventComponent
        {
            Name = description.Trim(),
            Description = description.Trim(),
            Category = string.IsNullOrWhiteSpace(category) ? direction == CashDirection.In ? "Sales" : "Expenses" : category.Trim(),
            StartDate = date,
            EventDate = date,
            Amount = Math.Abs(amount),
            CashDirection = direction,
            AccountName = string.IsNullOrWhiteSpace(accountName) ? "Main Current Account" : accountName.Trim(),
            VatApplies = vatApplies,
            VatInclusive = vatInclusive,
            VatRate = vatApplies ? vatRate : 0,
            Notes = notes.Trim(),
            Tags = new() { "ledger" }
        });
        // The scenario is marked Dirty before the recalculation that follows.
        scenario.RecalculationStatus = RecalculationStatus.Dirty;
        await RecalculateScenarioAsync(scenario);
    }

    public async Task UpdateLedgerEntryAsync(Guid scenarioId, Guid entryId, string description, DateOnly date, decimal amount, CashDirection direction, string accountName, string category, string notes, bool vatApplies = false, bool vatInclusive = true, decimal vatRate = 0m)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        // Only one-off components can be found here; an unknown id or a component of another type
        // makes First throw. The entry's tags are left as they were.
        var entry = scenario.Components.OfType<OneOffEventComponent>().First(c => c.Id == entryId);
        entry.Name = description.Trim();
        entry.Description = description.Trim();
        entry.Category = string.IsNullOrWhiteSpace(category) ? direction == CashDirection.In ? "Sales" : "Expenses" : category.Trim();
        entry.StartDate = date;
        entry.EventDate = date;
        entry.Amount = Math.Abs(amount);
        entry.CashDirection = direction;
        entry.AccountName = string.IsNullOrWhiteSpace(accountName) ? "Main Current Account" : accountName.Trim();
        entry.VatApplies = vatApplies;
        entry.VatInclusive = vatInclusive;
        // With VAT off, the rate is forced to 0 whatever rate was passed in.
        entry.VatRate = vatApplies ? vatRate : 0;
        entry.Notes = notes.Trim();
        await RecalculateScenarioAsync(scenario);
    }

    /// <summary>
    /// Ledger deletions are never pushed to cloned scenarios.
    /// </summary>
    public async Task DeleteLedgerEntryAsync(Guid scenarioId, Guid entryId) => await DeleteComponentAsync(scenarioId, entryId, updateClonedScenarios: false);

    public async Task AddComponentAsync(Guid scenarioId, ForecastComponentType type, string name, decimal amount, DateOnly startDate, DateOnly? endDate, Frequency frequency, string category, CashDirection oneOffDirection, int paymentTermsDays, string accountName = "", decimal startingBalance = 0, PaymentBucket bucket = PaymentBucket.Business, bool reserveVatToPot = false, bool reserveTaxToPot = false, string repaymentAccountName = "", bool stopWhenRepaymentAccountCleared = false, List<PaymentDistribution>? distributions = null, bool updateClonedScenarios = false)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        var component = CreateComponent(type, null, name, amount, startDate, endDate, frequency, category, oneOffDirection, paymentTermsDays, accountName, startingBalance, bucket, reserveVatToPot, reserveTaxToPot, repaymentAccountName, stopWhenRepaymentAccountCleared, distributions);
        // A one-off matching an existing component is not added again and gets no audit entry, but
        // the scenario is still recalculated.
        if (scenario.Components.Any(existing => IsDuplicateOneOffComponent(existing, component)))
        {
            await RecalculateScenarioAsync(scenario);
            return;
        }
        scenario.Components.Add(component);
        // The audit entry is written after the component is attached and before recalculation.
        await AppendAuditEntryAsync(scenario, component, "Created", "Created regular payment");
        await RecalculateScenarioAsync(scenario);
        // Clones are updated only on request, and only after the source scenario has been
        // recalculated.
        if (updateClonedScenarios)
            await PropagateComponentAddToClonesAsync(scenario, component);
    }
}
