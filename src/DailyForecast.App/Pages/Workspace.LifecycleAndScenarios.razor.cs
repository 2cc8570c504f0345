/*
 * Drives the workspace page's lifecycle, date ranges, paging, audit rows and the scenario and
 * regular-payment dialogs. Initialisation subscribes to navigation, loads the store and
 * preferences, and seeds the report, cash-flow and audit date ranges. After the first render it
 * reads the saved display density and theme through JS interop and applies them. Each date range
 * is built by DateRangeForPreset, clamped by ClampDateRangeToScenario, and reset whenever a
 * scenario is activated. Page indices are zero-based fields shared by the computed paging
 * properties and the Previous/Next handlers, and navigation resets them to zero.
 */
using System.Data;
using System.Linq;
using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Keeps only the selected month's days (both ends inclusive) that IsLowBalancePosition flags,
    /// and is empty when no month is selected.
    /// </summary>
    private List<DailyCashPosition> LowBalanceRows => SelectedLowBalanceMonth is null
        ? []
        : ReportRangeDailyPositions
            .Where(p => p.Date >= SelectedLowBalanceMonth.StartDate && p.Date <= SelectedLowBalanceMonth.EndDate)
            .Where(IsLowBalancePosition)
            .ToList();
    /// <summary>
    /// Unlike LowBalanceRows, this keeps every day of the month, in date order. Each point repeats
    /// the active scenario's LowCashThreshold, so the threshold forms a constant series beside the
    /// closing balance.
    /// </summary>
    private List<LowBalanceChartPoint> LowBalanceChartRows => SelectedLowBalanceMonth is null
        ? []
        : ReportRangeDailyPositions
            .Where(p => p.Date >= SelectedLowBalanceMonth.StartDate && p.Date <= SelectedLowBalanceMonth.EndDate)
            .OrderBy(p => p.Date)
            .Select(p => new LowBalanceChartPoint(p.Date, p.ClosingBalance, SelectedScenario.Assumptions.LowCashThreshold))
            .ToList();
    /// <summary>
    /// Slices the current page from a zero-based index. For example, with a page size of 25, page
    /// index 2 skips 50 rows and takes the next 25.
    /// </summary>
    private IEnumerable<EventLedgerRow> PagedCashFlowRows => CashFlowRows.Skip(cashFlowPage * CashFlowPageSize).Take(CashFlowPageSize);
    /// <summary>
    /// The baseline scenario sorts first because true comes before false in a descending sort, and
    /// the remaining scenarios follow in name order.
    /// </summary>
    private List<ForecastScenario> ScenarioRows => Store.Scenarios
        .OrderByDescending(scenario => scenario.IsBaseline)
        .ThenBy(scenario => scenario.Name)
        .ToList();
    private IEnumerable<ForecastScenario> PagedScenarioRows => ScenarioRows.Skip(scenarioPage * ScenarioPageSize).Take(ScenarioPageSize);
    /// <summary>
    /// Returns at least 1, so an empty list still shows one page and the forward check becomes 0
    /// &lt; 0, which is false. With 51 rows and a page size of 25, Ceiling(2.04) gives 3 pages.
    /// </summary>
    private int ScenarioPageCount => Math.Max(1, (int)Math.Ceiling(ScenarioRows.Count / (double)ScenarioPageSize));
    private bool CanPageScenariosBack => scenarioPage > 0;
    private bool CanPageScenariosForward => scenarioPage < ScenarioPageCount - 1;
    /// <summary>
    /// Gives the 1-based first row shown, or 0 when there are no rows. With 51 rows and a page size
    /// of 25, page index 1 shows 26–50 and page index 2 shows 51–51, because the end is capped at
    /// the row count.
    /// </summary>
    private int ScenarioPageStart => ScenarioRows.Count == 0 ? 0 : scenarioPage * ScenarioPageSize + 1;
    private int ScenarioPageEnd => Math.Min(ScenarioRows.Count, (scenarioPage + 1) * ScenarioPageSize);
    private int CashFlowPageCount => Math.Max(1, (int)Math.Ceiling(CashFlowRows.Count / (double)CashFlowPageSize));
    private bool CanPageCashFlowBack => cashFlowPage > 0;
    private bool CanPageCashFlowForward => cashFlowPage < CashFlowPageCount - 1;
    private int CashFlowPageStart => CashFlowRows.Count == 0 ? 0 : cashFlowPage * CashFlowPageSize + 1;
    private int CashFlowPageEnd => Math.Min(CashFlowRows.Count, (cashFlowPage + 1) * CashFlowPageSize);
    /// <summary>
    /// Only spaces become hyphens, and every other character of the scenario name is kept as it is.
    /// </summary>
    private string CsvFileName => SelectedScenario.Name.Replace(' ', '-') + "-daily-cash-flow.csv";
    /// <summary>
    /// The whole CSV is rebuilt and percent-encoded into a data URI each time this property is
    /// read. Large forecasts therefore produce long href strings on every render.
    /// </summary>
    private string CsvHref => "data:text/csv;charset=utf-8," + Uri.EscapeDataString(BuildCsv());
    private string RegularPaymentsXlsFileName => SelectedScenario.Name.Replace(' ', '-') + "-regular-payments.xls";
    private string RegularPaymentsXlsHref => "data:application/vnd.ms-excel;charset=utf-8," + Uri.EscapeDataString(BuildRegularPaymentsXls());
    /// <summary>
    /// The settings, accounts and audit-log sections are not tied to one scenario, so they show the
    /// section title instead of the scenario name.
    /// </summary>
    private string HeaderTitle => Section is "settings" or "accounts" or "audit-log" ? Title : SelectedScenario.Name;

    /// <summary>
    /// The "components" and "regular-payments" routes share one title, and any other or missing
    /// section falls back to Scenarios.
    /// </summary>
    private string Title => Section switch
    {
        "components" => "Regular Payments",
        "regular-payments" => "Regular Payments",
        "timeline" => "Timeline",
        "cash-flow" => "Cash Flow",
        "reports" => "Reports",
        "audit-log" => "Audit Log",
        "actuals" => "Actuals",
        "accounts" => "Accounts And Pots",
        "settings" => "Settings",
        _ => "Scenarios"
    };

    private string Subtitle => Section switch
    {
        "components" => "Reusable payment rules that generate dated forecast events.",
        "regular-payments" => "Reusable payment rules that generate dated forecast events.",
        "timeline" => "Visual timing model over a daily-resolution engine.",
        "cash-flow" => "Transaction-level forecast events.",
        "reports" => "Daily, monthly, tax, and scenario summary reporting.",
        "audit-log" => "Profile-wide audit trail across all scenarios.",
        "actuals" => "CSV-first actuals import and variance workflow.",
        "accounts" => "Bank accounts, Starling-style pots, and opening balances.",
        "settings" => "Application-level preferences.",
        _ => "Clone, compare, lock, and review forecast scenarios."
    };

    /// <summary>
    /// Store initialisation must come first, because the transfer-target lookup reads
    /// Store.Organisation.Id and the Reset methods read the selected scenario's dates. While loaded
    /// is still false, the Reset methods run only if the store already holds scenarios.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Navigation.LocationChanged += OnLocationChanged;
        await Store.InitialiseAsync();
        await Preferences.InitialiseAsync();
        await RefreshCrossProfileTransferTargetsAsync();
        ResetSettingsDraft();
        ResetReportDateRange();
        ResetCashFlowDateRange();
        ResetAuditDateRange();
        loaded = true;
    }

    /// <summary>
    /// JS interop is called only once, after the first render. The returned strings are normalised
    /// before they are stored in the draft and applied, and the final re-render shows the draft
    /// with the restored values.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;
        var displayDensity = await JS.InvokeAsync<string>("dailyForecastPreferences.getDisplayDensity");
        var visualTheme = (await JS.InvokeAsync<string>("dailyForecastPreferences.getVisualTheme"));
        settingsDraft.DisplayDensity = NormaliseDisplayDensity(displayDensity);
        settingsDraft.VisualTheme = NormaliseVisualTheme(visualTheme);
        await ApplyVisualThemeAsync(settingsDraft.VisualTheme);
        await ApplyDisplayDensityAsync(settingsDraft.DisplayDensity);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The event may fire outside the renderer's context, so the re-render goes through InvokeAsync
    /// and its task is discarded. Every page index is reset, so a newly opened section starts on
    /// its first page, and old messages and errors are cleared.
    /// </summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        validationErrors.Clear();
        successMessage = null;
        cashFlowPage = 0;
        scenarioPage = 0;
        timelinePage = 0;
        auditPage = 0;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Replaces the cached transfer targets for the current organisation, and must run after the
    /// store has loaded its organisation.
    /// </summary>
    private async Task RefreshCrossProfileTransferTargetsAsync()
        => crossProfileTransferTargets = await Store.GetCrossProfileTransferTargetsAsync(Store.Organisation.Id);

    /// <summary>
    /// Pins a single date into the active scenario's inclusive start and end dates, so a date
    /// before the start returns the start and a date after the end returns the end.
    /// </summary>
    private DateOnly ClampDateToScenario(DateOnly value)
    {
        if (value < SelectedScenario.StartDate)
            return SelectedScenario.StartDate;
        if (value > SelectedScenario.EndDate)
            return SelectedScenario.EndDate;
        return value;
    }

    /// <summary>
    /// All ranges are whole calendar months counted from today. Last three months includes the
    /// current month, from two months back to this month's end. Next three months starts next month
    /// and ends on the last day of the third month after this one. Any unrecognised preset gives
    /// the current month.
    /// </summary>
    private (DateOnly Start, DateOnly End) DateRangeForPreset(string preset)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var thisMonthStart = new DateOnly(today.Year, today.Month, 1);
        var thisMonthEnd = thisMonthStart.AddMonths(1).AddDays(-1);

        return preset switch
        {
            DatePresetLastMonth => (thisMonthStart.AddMonths(-1), thisMonthStart.AddDays(-1)),
            DatePresetLastThreeMonths => (thisMonthStart.AddMonths(-2), thisMonthEnd),
            DatePresetNextMonth => (thisMonthStart.AddMonths(1), thisMonthStart.AddMonths(2).AddDays(-1)),
            DatePresetNextThreeMonths => (thisMonthStart.AddMonths(1), thisMonthStart.AddMonths(4).AddDays(-1)),
            DatePresetFullForecast => (SelectedScenario.StartDate, SelectedScenario.EndDate),
            _ => (thisMonthStart, thisMonthEnd)
        };
    }

    /// <summary>
    /// Each end is clamped separately. If the preset lies wholly outside the scenario, for example
    /// last month ending before the scenario starts, start moves to the scenario start and ends up
    /// after end, so the full scenario range is used.
    /// </summary>
    private (DateOnly Start, DateOnly End) ClampDateRangeToScenario(DateOnly startDate, DateOnly endDate)
    {
        var start = startDate < SelectedScenario.StartDate ? SelectedScenario.StartDate : startDate;
        var end = endDate > SelectedScenario.EndDate ? SelectedScenario.EndDate : endDate;
        if (start > end)
            return (SelectedScenario.StartDate, SelectedScenario.EndDate);
        return (start, end);
    }

    /// <summary>
    /// This method and the two that follow share one pattern: the preset range is clamped to the
    /// scenario, then written into that view's own start and end fields.
    /// </summary>
    private void ApplyReportDatePreset()
    {
        var presetRange = DateRangeForPreset(reportDatePreset);
        var range = ClampDateRangeToScenario(presetRange.Start, presetRange.End);
        reportStartDate = range.Start;
        reportEndDate = range.End;
    }

    private void ApplyCashFlowDatePreset()
    {
        var presetRange = DateRangeForPreset(cashFlowDatePreset);
        var range = ClampDateRangeToScenario(presetRange.Start, presetRange.End);
        cashFlowStartDate = range.Start;
        cashFlowEndDate = range.End;
    }

    private void ApplyAuditDatePreset()
    {
        var presetRange = DateRangeForPreset(auditDatePreset);
        var range = ClampDateRangeToScenario(presetRange.Start, presetRange.End);
        auditStartDate = range.Start;
        auditEndDate = range.End;
    }

    /// <summary>
    /// The guard avoids reading SelectedScenario before load when no scenarios exist. Clearing
    /// lowBalanceMonthKey drops a month choice that may fall outside the new range.
    /// </summary>
    private void ResetReportDateRange()
    {
        if (!loaded && Store.Scenarios.Count == 0)
            return;

        reportDatePreset = DatePresetThisMonth;
        ApplyReportDatePreset();
        lowBalanceMonthKey = null;
    }

    /// <summary>
    /// Cash flow defaults to the full forecast, while reports and audit default to the current
    /// month, clamped to the scenario.
    /// </summary>
    private void ResetCashFlowDateRange()
    {
        if (!loaded && Store.Scenarios.Count == 0)
            return;

        cashFlowDatePreset = DatePresetFullForecast;
        ApplyCashFlowDatePreset();
        cashFlowPage = 0;
    }

    private void ResetAuditDateRange()
    {
        if (!loaded && Store.Scenarios.Count == 0)
            return;

        auditDatePreset = DatePresetThisMonth;
        ApplyAuditDatePreset();
        auditPage = 0;
    }

    /// <summary>
    /// The store switches scenario before the ranges are reset, because every reset clamps to the
    /// newly selected scenario's dates.
    /// </summary>
    private async Task ActivateScenarioAsync(Guid scenarioId)
    {
        await Store.SetActiveScenarioAsync(scenarioId);
        ResetReportDateRange();
        ResetCashFlowDateRange();
        ResetAuditDateRange();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Each Previous/Next handler checks its matching Can… property, so the index never leaves the
    /// range from 0 to page count minus 1.
    /// </summary>
    private void PreviousScenarioPage()
    {
        if (CanPageScenariosBack)
            scenarioPage--;
    }

    private void NextScenarioPage()
    {
        if (CanPageScenariosForward)
            scenarioPage++;
    }

    private void PreviousTimelinePage()
    {
        if (CanPageTimelineBack)
            timelinePage--;
    }

    private void NextTimelinePage()
    {
        if (CanPageTimelineForward)
            timelinePage++;
    }

    private void PreviousAuditPage()
    {
        if (CanPageAuditBack)
            auditPage--;
    }

    private void NextAuditPage()
    {
        if (CanPageAuditForward)
            auditPage++;
    }

    private void PreviousCashFlowPage()
    {
        if (CanPageCashFlowBack)
            cashFlowPage--;
    }

    private void NextCashFlowPage()
    {
        if (CanPageCashFlowForward)
            cashFlowPage++;
    }

    /// <summary>
    /// Builds audit rows from the engine result instead of stored entries. A scenario without a
    /// computed result yields none, and each row gets DateTime.MinValue as its recorded time.
    /// ToDictionary throws if two components share an Id. Events whose ComponentId matches no
    /// component get a null component.
    /// </summary>
    private IEnumerable<AuditLogRow> AuditRowsForScenario(ForecastScenario scenario)
    {
        if (!Store.Results.TryGetValue(scenario.Id, out var result))
            return Array.Empty<AuditLogRow>();

        var componentsById = scenario.Components.ToDictionary(component => component.Id);
        return result.Events
            .OrderBy(forecastEvent => forecastEvent.Date)
            .ThenBy(forecastEvent => forecastEvent.Description)
            .Select(forecastEvent =>
            {
                // A failed lookup leaves component null, and AuditNote then labels the event as
                // engine-generated.
                componentsById.TryGetValue(forecastEvent.ComponentId, out var component);
                return new AuditLogRow(
                    scenario.Id,
                    scenario.Name,
                    scenario.Description,
                    forecastEvent.Date,
                    forecastEvent.Description,
                    forecastEvent.AccountName,
                    forecastEvent.Type,
                    forecastEvent.Category,
                    forecastEvent.Bucket,
                    forecastEvent.Amount,
                    AuditNote(component, forecastEvent),
                    IsCrossProfileComponent(component),
                    DateTime.MinValue);
            });
    }

    /// <summary>
    /// A missing scenario id becomes Guid.Empty, and a blank name becomes "Unknown scenario". The
    /// shown description is the action and description joined by ": ".
    /// </summary>
    private AuditLogRow AuditRowForEntry(AuditEntry entry)
        => new(
            entry.ScenarioId ?? Guid.Empty,
            string.IsNullOrWhiteSpace(entry.ScenarioName) ? "Unknown scenario" : entry.ScenarioName,
            entry.ScenarioDescription,
            entry.ActivityDate,
            entry.Action + ": " + entry.Description,
            entry.AccountName,
            entry.EventType,
            entry.Category,
            entry.Bucket,
            entry.Amount,
            entry.Note,
            entry.IsCrossProfile,
            entry.RecordedAt);

    /// <summary>
    /// Event-type notes come first, then component notes, all joined with "; ". For example, a
    /// transfer event from a component with two ordinary distributions gives "Account/pot transfer
    /// or split; Splits to 2 account/pot targets". "Forecast event" appears only when no note
    /// applies.
    /// </summary>
    private string AuditNote(ForecastComponent? component, ForecastEvent forecastEvent)
    {
        var notes = new List<string>();
        if (forecastEvent.IsTaxEvent)
            notes.Add("Tax movement");
        if (forecastEvent.Type == ForecastEventType.StartingBalance)
            notes.Add("Opening account/pot balance");
        if (forecastEvent.Type == ForecastEventType.Transfer)
            notes.Add("Account/pot transfer or split");
        // Without a component, only the event-type notes and the engine note can apply, so the
        // method returns early.
        if (component is null)
        {
            notes.Add("Generated by forecast engine");
            return string.Join("; ", notes);
        }

        if (IsCrossProfileComponent(component))
            notes.Add(component.Tags.Contains("director-loan-routing", StringComparer.OrdinalIgnoreCase)
                ? "Generated Director Loan Account routing from another profile"
                : "Generated cross-profile deposit from another profile");

        if (component.Tags.Contains("cross-profile-user-managed", StringComparer.OrdinalIgnoreCase))
            notes.Add("Cross-profile deposit edited independently");

        // Cross-profile target names are de-duplicated without regard to case. When any exist, the
        // cross-profile note replaces the plain split count.
        var crossProfileNames = component.Distributions
            .Where(d => d.TargetOrganisationId.HasValue)
            .Select(DistributionTargetText)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (crossProfileNames.Count > 0)
            notes.Add("Sends cross-profile transfer to " + string.Join(", ", crossProfileNames));
        else if (component.Distributions.Count > 0)
            notes.Add($"Splits to {component.Distributions.Count} account/pot target{(component.Distributions.Count == 1 ? string.Empty : "s")}");

        if (!string.IsNullOrWhiteSpace(component.RepaymentAccountName))
            notes.Add("Repays " + component.RepaymentAccountName);
        if (component.StopWhenRepaymentAccountCleared)
            notes.Add("Stops when repayment account is cleared");

        return notes.Count == 0 ? "Forecast event" : string.Join("; ", notes);
    }

    /// <summary>
    /// Every tag check in this file ignores case.
    /// </summary>
    private static bool IsCrossProfileComponent(ForecastComponent? component)
        => component is not null
            && component.Tags.Contains("cross-profile-transfer", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The licence check runs before any draft is built, so at the limit no dialog opens. The
    /// default name counts existing scenarios plus one, and the source is the baseline, or null if
    /// there is none.
    /// </summary>
    private async Task ShowCreateScenario()
    {
        if (!CanCreateScenario)
        {
            await ShowLicenceLimitAsync(ScenarioLimitMessage(), "Upgrade to create more what-if scenarios, then return to DailyForecast and refresh your licence.");
            return;
        }

        validationErrors.Clear();
        scenarioDraft = new ScenarioDraft
        {
            Name = $"What-if {Store.Scenarios.Count + 1}",
            Description = "Describe the business question this scenario tests.",
            SourceScenarioId = Store.Scenarios.FirstOrDefault(s => s.IsBaseline)?.Id,
            OpeningBankBalance = Store.Plan.OpeningBankBalance
        };
        showCreateScenario = true;
    }

    private void CancelCreateScenario()
    {
        validationErrors.Clear();
        showCreateScenario = false;
    }

    /// <summary>
    /// One dialog serves both create and edit, and a set ScenarioId means edit. The limit check
    /// applies only to creation. Both paths pass the plan's opening balance rather than the
    /// draft's. On errors the method returns early and the dialog stays open.
    /// </summary>
    private async Task CreateScenario()
    {
        validationErrors = ValidateScenario(scenarioDraft);
        if (scenarioDraft.ScenarioId is null && !CanCreateScenario)
            validationErrors.Add(ScenarioLimitMessage());
        if (validationErrors.Count > 0)
            return;

        if (scenarioDraft.ScenarioId is Guid id)
        {
            await Store.UpdateScenarioAsync(id, scenarioDraft.Name, scenarioDraft.Description, Store.Plan.OpeningBankBalance);
        }
        else
        {
            // Only a newly created scenario is activated, which also resets the date ranges to fit
            // it.
            var scenario = await Store.CreateScenarioAsync(scenarioDraft.Name, scenarioDraft.Description, scenarioDraft.SourceScenarioId, Store.Plan.OpeningBankBalance);
            await ActivateScenarioAsync(scenario.Id);
        }
        showCreateScenario = false;
    }

    /// <summary>
    /// SourceScenarioId is left null because an edit copies from nothing, and CreateScenario takes
    /// the update path when ScenarioId is set.
    /// </summary>
    private void EditScenario(ForecastScenario scenario)
    {
        validationErrors.Clear();
        scenarioDraft = new ScenarioDraft
        {
            ScenarioId = scenario.Id,
            Name = scenario.Name,
            Description = scenario.Description,
            SourceScenarioId = null,
            OpeningBankBalance = scenario.OpeningBankBalance
        };
        showCreateScenario = true;
    }

    /// <summary>
    /// Deletion is left to the store entirely. No date ranges or page index are reset here.
    /// </summary>
    private async Task DeleteScenario(Guid scenarioId)
    {
        await Store.DeleteScenarioAsync(scenarioId);
    }

    /// <summary>
    /// The clone is named after the active scenario with " copy" appended and becomes active. The
    /// scenario list then returns to its first page.
    /// </summary>
    private async Task CloneActiveScenario()
    {
        if (!CanCreateScenario)
        {
            await ShowLicenceLimitAsync(ScenarioLimitMessage(), "Upgrade to create more what-if scenarios, then return to DailyForecast and refresh your licence.");
            return;
        }

        var clone = await Store.CloneScenarioAsync(SelectedScenario, SelectedScenario.Name + " copy");
        await ActivateScenarioAsync(clone.Id);
        scenarioPage = 0;
        successMessage = "Scenario cloned.";
    }

    /// <summary>
    /// The licence check runs before any state is cleared. The category and account fall back to
    /// fixed names when none are configured. UpdateClonedScenarios starts ticked only when
    /// HasCloneDescendants reports that the active scenario has clones.
    /// </summary>
    private async Task ShowAddComponent()
    {
        if (!CanAddRegularPayment)
        {
            await ShowLicenceLimitAsync(RegularPaymentLimitMessage(), "Upgrade to increase your financial data allowance, then return to DailyForecast and refresh your licence.");
            return;
        }

        validationErrors.Clear();
        successMessage = null;
        var hasCloneDescendants = HasCloneDescendants(SelectedScenario);

        componentDraft = new ComponentDraft
        {
            Type = ForecastComponentType.RevenueStream,
            Name = string.Empty,
            Amount = 0m,
            StartingBalance = 0m,
            StartDate = DefaultComponentDate(),
            EndDate = Store.Plan.EndDate,
            Frequency = Frequency.Monthly,
            Category = Store.Organisation.Settings.Categories.FirstOrDefault() ?? "Sales",
            AccountName = ActiveAccounts.FirstOrDefault()?.Name ?? "Main Current Account",
            Bucket = PaymentBucket.Business,
            OneOffDirection = CashDirection.Out,
            UpdateClonedScenarios = hasCloneDescendants
        };
        showAddComponent = true;
    }

    /// <summary>
    /// Clamps today to the plan's inclusive start and end, so a plan that lies wholly in the past
    /// or future defaults to its nearest end.
    /// </summary>
    private DateOnly DefaultComponentDate()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        if (today < Store.Plan.StartDate)
            return Store.Plan.StartDate;
        if (today > Store.Plan.EndDate)
            return Store.Plan.EndDate;
        return today;
    }

    /// <summary>
    /// Closing the dialog clears its errors and message, but leaves the draft in place until the
    /// next ShowAddComponent replaces it.
    /// </summary>
    private void CancelAddComponent()
    {
        validationErrors.Clear();
        successMessage = null;
        showAddComponent = false;
    }
}
