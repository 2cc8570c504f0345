/*
 * Builds the dashboard page from the workspace store's active scenario and its forecast result:
 * KPI values, per-account balances, a windowed balance chart and tax breakdown dialogs. Nearly
 * every value is a computed property that re-reads Store.Organisation settings and Result.Events
 * on each access, so nothing is cached between renders. Chart data flows from DashboardChartRows
 * (one row per daily cash position) through VisibleDashboardChartRows, which slices it by the
 * window start and range, into AccountChartSeries and the symmetric axis bounds.
 * OnInitializedAsync initialises the workspace store and then preferences, and sets loaded only
 * after both finish.
 */
using DailyForecast.App.Shared;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Radzen;
using Radzen.Blazor;
using System.Globalization;

namespace DailyForecast.App.Pages;

public partial class Index
{
    /// <summary>
    /// Number of daily rows shown in the chart; zero or less means the whole forecast is shown and
    /// panning is disabled.
    /// </summary>
    private int chartRangeDays = 60;
    private bool loaded;
    private bool ShowChartMarkers;
    /// <summary>
    /// Raw window start, which can exceed the current maximum when the row count shrinks, so reads
    /// go through ChartWindowStartIndex.
    /// </summary>
    private int chartWindowStartIndex;
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Inject] private ApplicationPreferencesStore Preferences { get; set; } = default!;
    [Inject] private ForecastWorkspaceStore Store { get; set; } = default!;

    private int ChartRangeDays
    {
        get => chartRangeDays;
        set
        {
            chartRangeDays = value;
            // Re-caps the start when the range changes: with 100 rows and a start of 70, switching
            // to a 60-day range gives a maximum of 40, so the start becomes 40.
            chartWindowStartIndex = Math.Min(chartWindowStartIndex, ChartMaxStartIndex);
        }
    }

    private int ChartWindowStartIndex
    {
        // Capped on read as well, because the row count can change with the scenario without
        // either setter running.
        get => Math.Min(chartWindowStartIndex, ChartMaxStartIndex);
        set => chartWindowStartIndex = Math.Clamp(value, 0, ChartMaxStartIndex);
    }

    private Guid SelectedScenarioId
    {
        get => Store.ActiveScenarioId;
        // The returned task is discarded, so a bound setter does not wait for the scenario switch
        // to complete.
        set => _ = Store.SetActiveScenarioAsync(value);
    }

    private ForecastScenario SelectedScenario => Store.ActiveScenario;
    private ForecastResult Result => Store.Results[SelectedScenario.Id];
    private bool IsBusinessProfile => Store.Organisation.ProfileType == ProfileType.Business;
    private string CurrencySymbol => Preferences.CurrencySymbol;
    private string TaxName => Preferences.IndirectTaxName;
    private string TaxPotLabel => $"{TaxName} pot";
    private string DangerDate => Result.Kpis.FirstOverdraftDate?.ToString("dd MMM yyyy") ?? "None";
    private string LowestBalanceDetail => Result.Kpis.LowestBalance < 0 ? "Overdraft risk detected" : "Minimum cash cushion";
    private decimal OpeningAccountBalance => Store.Organisation.Settings.CashAccounts
        .Where(account => account.IsActive)
        .Sum(account => account.OpeningBalance);

    /// <summary>
    /// Counts outflows strictly larger than 5,000 in size, excluding transfers; an amount of
    /// exactly -5,000 is not counted.
    /// </summary>
    private int MajorPaymentCount => Result.Events.Count(e =>
        e.Amount < -5000m &&
        e.Type is not ForecastEventType.Transfer);

    /// <summary>
    /// The four most negative events, largest outflow first; fewer are returned when there are
    /// fewer outflows.
    /// </summary>
    private IEnumerable<ForecastEvent> MainCauses => Result.Events
        .Where(e => e.Amount < 0)
        .OrderBy(e => e.Amount)
        .Take(4);

    private decimal VatPotBalance => AccountBalance(CashAccountType.VatPot, "VAT Pot");
    private decimal CorporationTaxPotBalance => AccountBalance(CashAccountType.CorporationTaxPot, "Corporation Tax Pot");
    /// <summary>
    /// End-of-forecast balance per shown account is its opening balance plus every event whose
    /// AccountName matches case-insensitively: opening 1,000 with events -300 and +50 gives 750.
    /// </summary>
    private List<AccountDashboardRow> DashboardAccounts => Store.Organisation.Settings.CashAccounts
        .Where(account => account.IsActive && account.ShowOnDashboard)
        .Select(account => new AccountDashboardRow(
            account.Name,
            account.AccountType,
            account.OpeningBalance + Result.Events
                .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
                .Sum(e => e.Amount)))
        .ToList();

    /// <summary>
    /// For each day, every active account's running balance is rebuilt by summing all events dated
    /// on or before that day, so the work grows with days times accounts times events; the row's
    /// Balance is the total across active accounts.
    /// </summary>
    private List<DashboardChartRow> DashboardChartRows => Result.DailyCashPositions
        .Select(position =>
        {
            var accountBalances = Store.Organisation.Settings.CashAccounts
                .Where(account => account.IsActive)
                .Select(account => new AccountChartBalance(
                    account.Name,
                    account.OpeningBalance + Result.Events
                        .Where(e => e.Date <= position.Date)
                        .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
                        .Sum(e => e.Amount)))
                .ToList();

            return new DashboardChartRow(position.Date.ToDateTime(TimeOnly.MinValue), accountBalances.Sum(account => account.Balance), accountBalances);
        })
        .ToList();

    private List<DashboardChartRow> VisibleDashboardChartRows
    {
        get
        {
            var rows = DashboardChartRows;
            // A non-positive range returns every row unsliced.
            return chartRangeDays <= 0
                ? rows
                : rows.Skip(ChartWindowStartIndex).Take(chartRangeDays).ToList();
        }
    }

    /// <summary>
    /// With 90 rows and a 60-day range the last valid start is 30; when there are fewer rows than
    /// the range it is 0.
    /// </summary>
    private int ChartMaxStartIndex => chartRangeDays > 0
        ? Math.Max(0, DashboardChartRows.Count - chartRangeDays)
        : 0;

    private bool CanPanChartBack => ChartWindowStartIndex > 0;
    private bool CanPanChartForward => ChartWindowStartIndex < ChartMaxStartIndex;

    /// <summary>
    /// One line per active account over the visible rows; a point whose account has no matching
    /// balance gets 0, and each point also carries the day's total and all account balances.
    /// </summary>
    private List<AccountChartLine> AccountChartSeries
    {
        get
        {
            var rows = VisibleDashboardChartRows;

            return Store.Organisation.Settings.CashAccounts
                .Where(account => account.IsActive)
                .Select(account => new AccountChartLine(
                    account.Name,
                    AccountChartColor(account),
                    rows.Select(row => new AccountChartPoint(
                        row.Date,
                        account.Name,
                        row.AccountBalances.FirstOrDefault(balance => balance.Name.Equals(account.Name, StringComparison.OrdinalIgnoreCase))?.Balance ?? 0m,
                        row.Balance,
                        row.AccountBalances)).ToList()))
                .ToList();
        }
    }

    /// <summary>
    /// Appending 0 keeps Min and Max from failing on an empty series and keeps zero inside the
    /// axis. Balances of -2,000 and 4,500 give 4,500 × 1.1 = 4,950, so the axis runs from -4,950 to
    /// 4,950; all zeros give 1.
    /// </summary>
    private decimal ChartAxisMagnitude
    {
        get
        {
            var values = AccountChartSeries
                .SelectMany(series => series.Rows.Select(row => row.Balance))
                .Append(0m)
                .ToList();

            var maxAbs = Math.Max(Math.Abs(values.Min()), Math.Abs(values.Max()));
            return maxAbs == 0 ? 1 : Math.Ceiling(maxAbs * 1.1m);
        }
    }

    private decimal ChartAxisMin => -ChartAxisMagnitude;
    private decimal ChartAxisMax => ChartAxisMagnitude;

    protected override async Task OnInitializedAsync()
    {
        await Store.InitialiseAsync();
        await Preferences.InitialiseAsync();
        loaded = true;
    }

    private async Task CloneScenario()
    {
        var clone = await Store.CloneScenarioAsync(SelectedScenario, SelectedScenario.Name + " copy");
        await Store.SetActiveScenarioAsync(clone.Id);
    }

    private async Task ShowVatPotBreakdown()
    {
        await ShowKpiBreakdown(TaxPotLabel,
            $"This is the {TaxPotLabel} balance at the end of the selected scenario: opening {TaxPotLabel} balance plus {TaxName} reserve transfers in, minus any automatic {TaxName} payments routed out of the {TaxPotLabel}.",
            AccountBreakdownRows(CashAccountType.VatPot, "VAT Pot"));
    }

    private async Task ShowVatCollectedBreakdown()
    {
        // Uses an income event's recorded VatAmount when positive, otherwise extracts tax from the
        // gross amount at the default rate: 1,200 at 20 gives 1,200 × 20 / 120 = 200. Rows that
        // come out zero or negative are dropped.
        await ShowKpiBreakdown($"{TaxName} collected",
            $"This is the {TaxName} portion of forecast income in the selected scenario. It is useful when automatic {TaxName} payments are enabled because the {TaxPotLabel} may be paid down during the forecast.",
            [
                .. Result.Events
                    .Where(e => e.Type == ForecastEventType.Income)
                    .Select(e => new KpiBreakdownRow(
                        $"{e.Date:dd MMM yyyy} - {e.Description}",
                        e.VatAmount > 0 ? e.VatAmount : Math.Round(e.Amount * Store.Organisation.Settings.DefaultVatRate / (100m + Store.Organisation.Settings.DefaultVatRate), 2)))
                    .Where(row => row.Amount > 0),
            ]);
    }

    private async Task ShowCorporationTaxPotBreakdown()
    {
        await ShowKpiBreakdown("Corporation tax pot",
            "This is the corporation tax pot balance at the end of the selected scenario: opening pot balance plus tax reserve transfers in.",
            AccountBreakdownRows(CashAccountType.CorporationTaxPot, "Corporation Tax Pot"));
    }

    private async Task ShowKpiBreakdown(string title, string description, IReadOnlyList<KpiBreakdownRow> rows)
    {
        await DialogService.OpenAsync<KpiBreakdownDialog>(title, new Dictionary<string, object?>
        {
            ["Description"] = description,
            ["Rows"] = rows,
        }, new DialogOptions
        {
            Width = "760px",
            Resizable = true,
            Draggable = true,
        });
    }

    private void PanChartBack() => ChartWindowStartIndex -= ChartPanStep;
    private void PanChartForward() => ChartWindowStartIndex += ChartPanStep;

    /// <summary>
    /// Ranges of 7 or fewer, including the show-all value, move one row per click; larger ranges
    /// move half the range, so 60 moves 30. The setter clamps, so panning stops at either end.
    /// </summary>
    private int ChartPanStep => ChartRangeDays <= 7 ? 1 : Math.Max(1, ChartRangeDays / 2);

    /// <summary>
    /// The chart passes axis values as objects; they are converted with invariant culture and shown
    /// in the same money format as the rest of the page.
    /// </summary>
    private string FormatChartAxis(object? value) => value is null
        ? string.Empty
        : Money(Convert.ToDecimal(value, CultureInfo.InvariantCulture));

    /// <summary>
    /// Finds the account by type first and falls back to a case-insensitive name match; with
    /// neither, the balance is 0.
    /// </summary>
    private decimal AccountBalance(CashAccountType accountType, string fallbackName)
    {
        var account = Store.Organisation.Settings.CashAccounts.FirstOrDefault(c => c.AccountType == accountType)
            ?? Store.Organisation.Settings.CashAccounts.FirstOrDefault(c => c.Name.Equals(fallbackName, StringComparison.OrdinalIgnoreCase));

        return account is null
            ? 0m
            : account.OpeningBalance + Result.Events
                .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
                .Sum(e => e.Amount);
    }

    /// <summary>
    /// Opening balance followed by one row per distinct event description in name order, each
    /// summing that description's amounts, so the rows add up to AccountBalance for the same
    /// arguments.
    /// </summary>
    private List<KpiBreakdownRow> AccountBreakdownRows(CashAccountType accountType, string fallbackName)
    {
        var account = Store.Organisation.Settings.CashAccounts.FirstOrDefault(c => c.AccountType == accountType)
            ?? Store.Organisation.Settings.CashAccounts.FirstOrDefault(c => c.Name.Equals(fallbackName, StringComparison.OrdinalIgnoreCase));

        if (account is null)
        {
            return [];
        }

        List<KpiBreakdownRow> rows = [new KpiBreakdownRow("Opening balance", account.OpeningBalance)];
        rows.AddRange(Result.Events
            .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => e.Description)
            .OrderBy(group => group.Key)
            .Select(group => new KpiBreakdownRow(group.Key, group.Sum(e => e.Amount))));

        return rows;
    }

    private static string AccountChartColor(CashAccount account)
    {
        // Blank or whitespace colours fall back to a fixed default so every series has a colour.
        return string.IsNullOrWhiteSpace(account.ChartColor)
            ? "#696cff"
            : account.ChartColor;
    }

    /// <summary>
    /// The VAT pot label follows the configured tax name; enum values not listed fall back to their
    /// own name.
    /// </summary>
    private string AccountTypeLabel(CashAccountType accountType) => accountType switch
    {
        CashAccountType.BankAccount => "Bank account",
        CashAccountType.VatPot => TaxPotLabel,
        CashAccountType.CorporationTaxPot => "Corporation tax pot",
        CashAccountType.SavingsPot => "Savings pot",
        CashAccountType.DirectorLoanAccount => "Director loan account",
        CashAccountType.CreditCard => "Credit card",
        CashAccountType.Pension => "Pension",
        CashAccountType.Investment => "Investment",
        CashAccountType.OtherPot => "Other Account/Pot",
        _ => accountType.ToString(),
    };

    /// <summary>
    /// The sign goes before the currency symbol and digits are rounded with en-GB grouping:
    /// -1,234.6 with "£" becomes "-£1,235".
    /// </summary>
    private string Money(decimal amount) => (amount < 0 ? "-" : "") + CurrencySymbol + Math.Abs(amount).ToString("N0", CultureInfo.GetCultureInfo("en-GB"));

    /// <summary>
    /// Every case-insensitive "VAT" is replaced with the configured tax name, and text is returned
    /// unchanged when that name is VAT.
    /// </summary>
    private string TaxDisplay(string value) => TaxName.Equals("VAT", StringComparison.OrdinalIgnoreCase)
        ? value
        : value.Replace("VAT", TaxName, StringComparison.OrdinalIgnoreCase);

    private static string MonthName(MonthlyForecastSummary month) => new DateOnly(month.Year, month.Month, 1).ToString("MMM yyyy");

    private sealed record AccountDashboardRow(string Name, CashAccountType AccountType, decimal Balance);
    private sealed record AccountChartBalance(string Name, decimal Balance);
    /// <summary>
    /// Date is a midnight DateTime for the chart, and Balance is the total of AccountBalances.
    /// </summary>
    private sealed record DashboardChartRow(DateTime Date, decimal Balance, List<AccountChartBalance> AccountBalances);
    private sealed record AccountChartLine(string Name, string Color, List<AccountChartPoint> Rows);
    private sealed record AccountChartPoint(DateTime Date, string AccountName, decimal Balance, decimal TotalBalance, List<AccountChartBalance> AccountBalances);
}
