/*
 * Derives the Workspace view state from the store's active scenario and its forecast result, so
 * every read recomputes from current data. It covers licence-gated limits and flags, date ranges
 * for the report, cash-flow and audit views, and the filtered, sorted and paged lists for regular
 * payments, the timeline and the audit log. Filter and date setters reset the matching page index
 * to zero, or clear the chosen low-balance month, so a shorter list is shown from its start. A
 * date left at its default means the scenario's own start or end, and setting one bound moves the
 * other when needed so start stays on or before end.
 */
using DailyForecast.App.Licensing;
using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Radzen;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    private string CurrencySymbol => Preferences.CurrencySymbol;
    private string TaxName => Preferences.IndirectTaxName;
    private string TaxPotLabel => TaxName + " pot";
    /// <summary>
    /// Each licence read passes a second argument: the limits pass their type's maximum and
    /// scenario planning passes true, while the two database providers and Entra sign-in pass
    /// false.
    /// </summary>
    private int ScenarioLimit => Licence.GetInt("forecast.scenarios.max", int.MaxValue);
    private decimal FinancialDataLimit => Licence.GetDecimal("forecast.financialLicencedDataLimit", decimal.MaxValue);
    private bool ScenarioPlanningEnabled => Licence.GetBool("forecast.scenarioPlanning.enabled", true);
    private bool SqlServerProviderEnabled => Licence.GetBool("forecast.database.sqlServer.enabled", false);
    private bool MongoDbProviderEnabled => Licence.GetBool("forecast.database.mongoDb.enabled", false);
    private bool EntraAuthenticationEnabled => Licence.GetBool("forecast.authentication.entra.enabled", false);
    /// <summary>
    /// Usage is the plain sum of the two KPI totals and is compared strictly, so revenue of 60,000
    /// and expenses of 45,000 give 105,000, which is over a 100,000 limit and turns off
    /// CanAddRegularPayment.
    /// </summary>
    private decimal FinancialDataUsage => Result.Kpis.TotalRevenue + Result.Kpis.TotalExpenses;
    private bool IsOverFinancialDataLimit => FinancialDataUsage > FinancialDataLimit;
    /// <summary>
    /// The count must be strictly below the limit, so with a limit of 3 and three scenarios already
    /// stored no new one can be created.
    /// </summary>
    private bool CanCreateScenario => !Licence.IsRestricted && ScenarioPlanningEnabled && Store.Scenarios.Count < ScenarioLimit;
    private bool CanAddRegularPayment => !Licence.IsRestricted && !IsOverFinancialDataLimit;
    /// <summary>
    /// The query string is cut off, so a relative path of "regular-payments?tab=1" yields
    /// "regular-payments".
    /// </summary>
    private string Section => Navigation.ToBaseRelativePath(Navigation.Uri).Split('?')[0];
    private bool IsRegularPayments => Section is "components" or "regular-payments";

    private Guid SelectedScenarioId
    {
        get => Store.ActiveScenarioId;
        // The setter starts activation and discards the task so a binding can assign it
        // synchronously; the getter always reads the store, so it shows the store's active id
        // rather than the last assigned value.
        set => _ = ActivateScenarioAsync(value);
    }

    private ForecastScenario SelectedScenario => Store.ActiveScenario;
    private ForecastResult Result => Store.Results[SelectedScenario.Id];

    private IReadOnlyList<DatePresetOption> DatePresetOptions => [new(DatePresetThisMonth, "This month"), new(DatePresetLastMonth, "Last month"), new(DatePresetLastThreeMonths, "Last three months"), new(DatePresetNextMonth, "Next month"), new(DatePresetNextThreeMonths, "Next three months"), new(DatePresetFullForecast, "Full forecast"), new(DatePresetCustom, "Custom")];

    /// <summary>
    /// A non-custom preset rewrites the report dates, while choosing Custom keeps the current ones
    /// for manual editing; clearing the month key makes SelectedLowBalanceMonthKey fall back to the
    /// first available option.
    /// </summary>
    private string ReportDatePreset
    {
        get => reportDatePreset;
        set
        {
            reportDatePreset = value;
            if (!IsReportCustomDateRange)
            {
                ApplyReportDatePreset();
            }

            lowBalanceMonthKey = null;
        }
    }

    private bool IsReportCustomDateRange => reportDatePreset == DatePresetCustom;

    private DateOnly ReportStartDate
    {
        // The default DateOnly marks an unset bound, which reads as the scenario's start date.
        get => reportStartDate == default ? SelectedScenario.StartDate : reportStartDate;
        set
        {
            reportStartDate = ClampDateToScenario(value);
            // This compares against the ReportEndDate property, so an unset end counts as the
            // scenario end: with a Jan–Dec scenario and no end set, a start of 1 March leaves the
            // end alone, but an end of 1 February is pushed to 1 March.
            if (ReportEndDate < reportStartDate)
            {
                reportEndDate = reportStartDate;
            }

            lowBalanceMonthKey = null;
        }
    }

    private string CashFlowDatePreset
    {
        get => cashFlowDatePreset;
        set
        {
            // Any preset change sends the cash-flow view back to its first page, including a
            // switch to Custom.
            cashFlowDatePreset = value;
            if (!IsCashFlowCustomDateRange)
            {
                ApplyCashFlowDatePreset();
            }

            cashFlowPage = 0;
        }
    }

    private bool IsCashFlowCustomDateRange => cashFlowDatePreset == DatePresetCustom;

    private DateOnly CashFlowStartDate
    {
        get => cashFlowStartDate == default ? SelectedScenario.StartDate : cashFlowStartDate;
        set
        {
            cashFlowStartDate = ClampDateToScenario(value);
            if (CashFlowEndDate < cashFlowStartDate)
            {
                cashFlowEndDate = cashFlowStartDate;
            }

            cashFlowPage = 0;
        }
    }

    private DateOnly CashFlowEndDate
    {
        get => cashFlowEndDate == default ? SelectedScenario.EndDate : cashFlowEndDate;
        set
        {
            cashFlowEndDate = ClampDateToScenario(value);
            // The start property is used here so an unset start counts as the scenario start; a
            // new end earlier than that start drags the start down to it.
            if (cashFlowEndDate < CashFlowStartDate)
            {
                cashFlowStartDate = cashFlowEndDate;
            }

            cashFlowPage = 0;
        }
    }

    private DateOnly ReportEndDate
    {
        get => reportEndDate == default ? SelectedScenario.EndDate : reportEndDate;
        set
        {
            reportEndDate = ClampDateToScenario(value);
            if (reportEndDate < ReportStartDate)
            {
                reportStartDate = reportEndDate;
            }

            lowBalanceMonthKey = null;
        }
    }

    private string AuditDatePreset
    {
        get => auditDatePreset;
        set
        {
            // Mirrors the report and cash-flow presets but resets the audit page, since the
            // filtered audit list changes with the date range.
            auditDatePreset = value;
            if (!IsAuditCustomDateRange)
            {
                ApplyAuditDatePreset();
            }

            auditPage = 0;
        }
    }

    private bool IsAuditCustomDateRange => auditDatePreset == DatePresetCustom;

    private DateOnly AuditStartDate
    {
        get => auditStartDate == default ? SelectedScenario.StartDate : auditStartDate;
        set
        {
            auditStartDate = ClampDateToScenario(value);
            if (AuditEndDate < auditStartDate)
            {
                auditEndDate = auditStartDate;
            }

            auditPage = 0;
        }
    }

    private DateOnly AuditEndDate
    {
        get => auditEndDate == default ? SelectedScenario.EndDate : auditEndDate;
        set
        {
            auditEndDate = ClampDateToScenario(value);
            if (auditEndDate < AuditStartDate)
            {
                auditStartDate = auditEndDate;
            }

            auditPage = 0;
        }
    }

    /// <summary>
    /// Month numbers run 1 to 12 with their names; a new list is built on every read.
    /// </summary>
    private IReadOnlyList<MonthOption> QuarterStartMonths =>
    [
        new(1, "January"),
        new(2, "February"),
        new(3, "March"),
        new(4, "April"),
        new(5, "May"),
        new(6, "June"),
        new(7, "July"),
        new(8, "August"),
        new(9, "September"),
        new(10, "October"),
        new(11, "November"),
        new(12, "December")
    ];

    private IEnumerable<CashAccount> ActiveAccounts =>
        Store.Organisation.Settings.CashAccounts.Where(account => account.IsActive);

    /// <summary>
    /// Sorted by organisation, then baseline scenarios before others, then scenario name, then
    /// accounts whose name contains "Current" (any case) before the rest, then account name.
    /// </summary>
    private IEnumerable<CrossProfileTransferTarget> CrossProfileTransferTargets =>
        crossProfileTransferTargets
            .OrderBy(target => target.OrganisationName)
            .ThenByDescending(target => target.IsBaselineScenario)
            .ThenBy(target => target.ScenarioName)
            .ThenByDescending(target => target.AccountName.Contains("Current", StringComparison.OrdinalIgnoreCase))
            .ThenBy(target => target.AccountName);

    private bool IsBusinessProfile => Store.Organisation.ProfileType == ProfileType.Business;

    /// <summary>
    /// The stored key is returned only while it still matches an option; otherwise the first
    /// option's key is used, or an empty string when there are no options, so a stale month never
    /// stays selected.
    /// </summary>
    private string SelectedLowBalanceMonthKey
    {
        get
        {
            var options = LowBalanceMonthOptions;
            if (options.Any(option => option.Key == lowBalanceMonthKey))
            {
                return lowBalanceMonthKey!;
            }

            return options.FirstOrDefault()?.Key ?? string.Empty;
        }
        set => lowBalanceMonthKey = value;
    }

    private string RegularPaymentFilter
    {
        get => regularPaymentFilter;
        set
        {
            regularPaymentFilter = value;
            regularPaymentPage = 0;
        }
    }

    private string RegularPaymentSearch
    {
        get => regularPaymentSearch;
        set
        {
            regularPaymentSearch = value;
            regularPaymentPage = 0;
        }
    }

    private bool CanUpdateClonedScenarios => HasCloneDescendants(SelectedScenario);

    /// <summary>
    /// Any filter value other than the three type names, including empty, keeps every component; a
    /// blank or whitespace search is ignored, otherwise the trimmed text is matched
    /// case-insensitively within the name. The list is rebuilt on every read, so each paging member
    /// below reruns the query.
    /// </summary>
    private List<ForecastComponent> FilteredRegularPayments =>
        SelectedScenario.Components.Where(component => regularPaymentFilter switch
        {
            "RevenueStream" => component.ComponentType == ForecastComponentType.RevenueStream,
            "ExpenseStream" => component.ComponentType == ForecastComponentType.ExpenseStream,
            "OneOffEvent" => component.ComponentType == ForecastComponentType.OneOffEvent,
            _ => true
        })
        .Where(component =>
            string.IsNullOrWhiteSpace(regularPaymentSearch) ||
            component.Name.Contains(regularPaymentSearch.Trim(), StringComparison.OrdinalIgnoreCase))
        .OrderBy(ComponentDirectionOrder)
        .ThenBy(component => component.CreatedAt)
        .ThenBy(component => component.StartDate)
        .ThenBy(component => component.Name)
        .ToList();

    private IEnumerable<ForecastComponent> PagedRegularPayments =>
        FilteredRegularPayments
            .Skip(regularPaymentPage * RegularPaymentPageSize)
            .Take(RegularPaymentPageSize);

    /// <summary>
    /// There is always at least one page: 23 rows at a page size of 10 give ceil(2.3) = 3 pages,
    /// and 0 rows give 1.
    /// </summary>
    private int RegularPaymentPageCount => Math.Max(1, (int)Math.Ceiling(FilteredRegularPayments.Count / (double)RegularPaymentPageSize));
    private bool CanPageRegularPaymentsBack => regularPaymentPage > 0;
    private bool CanPageRegularPaymentsForward => regularPaymentPage < RegularPaymentPageCount - 1;
    /// <summary>
    /// Start and end are 1-based for display: on page index 2 with 23 rows and size 10 they show 21
    /// to 23, and an empty list shows 0 to 0.
    /// </summary>
    private int RegularPaymentPageStart => FilteredRegularPayments.Count == 0 ? 0 : regularPaymentPage * RegularPaymentPageSize + 1;
    private int RegularPaymentPageEnd => Math.Min(FilteredRegularPayments.Count, (regularPaymentPage + 1) * RegularPaymentPageSize);

    /// <summary>
    /// Unlike the other filters, this setter resets no page index.
    /// </summary>
    private string DebtRepaymentPaymentTypeFilter
    {
        get => debtRepaymentPaymentTypeFilter;
        set
        {
            debtRepaymentPaymentTypeFilter = value;
        }
    }

    /// <summary>
    /// Every component of the scenario is listed with no filter, ordered by start date first; no
    /// setter here resets timelinePage.
    /// </summary>
    private List<ForecastComponent> TimelineRows =>
        SelectedScenario.Components
            .OrderBy(component => component.StartDate)
            .ThenBy(ComponentDirectionOrder)
            .ThenBy(component => component.CreatedAt)
            .ThenBy(component => component.Name)
            .ToList();

    private IEnumerable<ForecastComponent> PagedTimelineRows =>
        TimelineRows
            .Skip(timelinePage * TimelinePageSize)
            .Take(TimelinePageSize);

    private int TimelinePageCount => Math.Max(1, (int)Math.Ceiling(TimelineRows.Count / (double)TimelinePageSize));
    private bool CanPageTimelineBack => timelinePage > 0;
    private bool CanPageTimelineForward => timelinePage < TimelinePageCount - 1;
    private int TimelinePageStart => TimelineRows.Count == 0 ? 0 : timelinePage * TimelinePageSize + 1;
    private int TimelinePageEnd => Math.Min(TimelineRows.Count, (timelinePage + 1) * TimelinePageSize);

    private string AuditScenarioFilter
    {
        get => auditScenarioFilter;
        set
        {
            auditScenarioFilter = value;
            auditPage = 0;
        }
    }

    private string AuditSearch
    {
        get => auditSearch;
        set
        {
            auditSearch = value;
            auditPage = 0;
        }
    }

    private bool AuditCrossProfileOnly
    {
        get => auditCrossProfileOnly;
        set
        {
            auditCrossProfileOnly = value;
            auditPage = 0;
        }
    }

    private bool AuditNewestFirst
    {
        get => auditNewestFirst;
        set
        {
            auditNewestFirst = value;
            auditPage = 0;
        }
    }

    /// <summary>
    /// Stored audit entries are joined with rows derived from each scenario, baseline first and
    /// then by name. LINQ ordering is stable, so rows that tie on every sort key keep this joined
    /// order.
    /// </summary>
    private List<AuditLogRow> AuditRows =>
        OrderByAuditDate(Store.AuditEntries.Select(AuditRowForEntry)
            .Concat(Store.Scenarios.OrderByDescending(scenario => scenario.IsBaseline).ThenBy(scenario => scenario.Name).SelectMany(AuditRowsForScenario)), AuditNewestFirst).ToList();

    /// <summary>
    /// The date range is inclusive at both ends. The scenario filter is compared with the id in "N"
    /// format, 32 hex digits without hyphens, ignoring case, and a blank filter keeps all
    /// scenarios. The search matches the trimmed text in any of six fields, including the event
    /// type's name.
    /// </summary>
    private List<AuditLogRow> FilteredAuditRows =>
        AuditRows
            .Where(row => row.Date >= AuditStartDate && row.Date <= AuditEndDate)
            .Where(row => string.IsNullOrWhiteSpace(AuditScenarioFilter) || row.ScenarioId.ToString("N").Equals(AuditScenarioFilter, StringComparison.OrdinalIgnoreCase))
            .Where(row => !AuditCrossProfileOnly || row.IsCrossProfile)
            .Where(row =>
                string.IsNullOrWhiteSpace(AuditSearch) ||
                row.Description.Contains(AuditSearch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.AccountName.Contains(AuditSearch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.Category.Contains(AuditSearch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.EventType.ToString().Contains(AuditSearch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.Note.Contains(AuditSearch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.ScenarioName.Contains(AuditSearch.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();

    private IEnumerable<AuditLogRow> PagedAuditRows =>
        FilteredAuditRows
            .Skip(auditPage * AuditPageSize)
            .Take(AuditPageSize);

    private int AuditPageCount => Math.Max(1, (int)Math.Ceiling(FilteredAuditRows.Count / (double)AuditPageSize));
    private bool CanPageAuditBack => auditPage > 0;
    private bool CanPageAuditForward => auditPage < AuditPageCount - 1;
    private int AuditPageStart => FilteredAuditRows.Count == 0 ? 0 : auditPage * AuditPageSize + 1;
    private int AuditPageEnd => Math.Min(FilteredAuditRows.Count, (auditPage + 1) * AuditPageSize);

    /// <summary>
    /// Newest-first reverses only the date and recorded time; scenario name and description stay
    /// ascending in both directions as tie-breakers.
    /// </summary>
    private static IOrderedEnumerable<AuditLogRow> OrderByAuditDate(IEnumerable<AuditLogRow> rows, bool newestFirst) =>
        newestFirst
            ? rows.OrderByDescending(row => row.Date).ThenByDescending(row => row.RecordedAt).ThenBy(row => row.ScenarioName).ThenBy(row => row.Description)
            : rows.OrderBy(row => row.Date).ThenBy(row => row.RecordedAt).ThenBy(row => row.ScenarioName).ThenBy(row => row.Description);

    private bool IsDebtRepayment => IsDebtRepaymentCategory(componentDraft.Category);
    /// <summary>
    /// Recurring types always show the editor; a one-off event shows it only for a director or
    /// dividend category or a debt repayment.
    /// </summary>
    private bool ShowDistributionEditor => componentDraft.Type != ForecastComponentType.OneOffEvent || IsDirectorOrDividendCategory(componentDraft.Category) || IsDebtRepayment;

    private bool CanRepayAccount =>
        IsDebtRepayment &&
        !string.IsNullOrWhiteSpace(componentDraft.AccountName) &&
        componentDraft.Type is ForecastComponentType.ExpenseStream or ForecastComponentType.OneOffEvent;

    /// <summary>
    /// A distribution counts only when it has a non-blank target key and a value above zero.
    /// </summary>
    private bool HasDistributionTargets =>
        componentDraft.Distributions.Any(distribution => !string.IsNullOrWhiteSpace(distribution.TargetKey) && distribution.Value > 0);

    /// <summary>
    /// The debt label appears only for a debt repayment that has no distribution target; adding one
    /// switches it back to the source label.
    /// </summary>
    private string AccountFieldLabel => IsDebtRepayment && !HasDistributionTargets ? "Debt account / pot" : "Source account / pot";

    /// <summary>
    /// The first choice is an active bank account whose name differs, ignoring case, from the
    /// draft's account, then any other active account, and finally the draft's own account name
    /// when no other exists.
    /// </summary>
    private string DefaultPaymentAccountName =>
        ActiveAccounts.FirstOrDefault(account => account.AccountType == CashAccountType.BankAccount && !account.Name.Equals(componentDraft.AccountName, StringComparison.OrdinalIgnoreCase))?.Name ??
        ActiveAccounts.FirstOrDefault(account => !account.Name.Equals(componentDraft.AccountName, StringComparison.OrdinalIgnoreCase))?.Name ??
        componentDraft.AccountName;

    /// <summary>
    /// Only cash events inside the inclusive cash-flow range are kept, ordered by date and then
    /// description before being mapped to ledger rows.
    /// </summary>
    private List<EventLedgerRow> CashFlowRows =>
        Result.Events
            .Where(e => e.IsCashEvent)
            .Where(e => e.Date >= CashFlowStartDate && e.Date <= CashFlowEndDate)
            .OrderBy(e => e.Date).ThenBy(e => e.Description)
            .Select(EventToLedgerRow)
            .ToList();
}
