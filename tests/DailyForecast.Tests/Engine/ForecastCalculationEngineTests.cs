/*
 * Checks the calculation engine end to end. The Forecast helpers build plans, scenarios and
 * one-off events, and each test runs a fresh engine and asserts on the events, daily positions,
 * summaries, KPIs and alerts it returns. The tests cover every component kind, the dates of each
 * frequency, quarterly VAT, yearly corporation tax, staff cost spreading, fallback to plan dates,
 * disabled components and cash alerts.
 */
using DailyForecast.Domain;
using DailyForecast.Engine;

namespace DailyForecast.Tests.Engine;

internal static class Forecast
{
    public static DateOnly D(string date) => DateOnly.Parse(date);

    /// <summary>
    /// The plan spans 2024 to 2036, so every scenario here fits inside it. VAT and corporation tax
    /// default to 0, which is why tests that compare every event see no tax events.
    /// </summary>
    public static ForecastPlan Plan(decimal vat = 0, decimal corporationTax = 0) => new()
    {
        OrganisationId = Guid.NewGuid(), Name = "Plan", StartDate = D("2024-01-01"), EndDate = D("2036-12-31"),
        ProfileType = ProfileType.Business, DefaultVatRate = vat, CorporationTaxRate = corporationTax
    };

    /// <summary>
    /// ForecastPlanId and OrganisationId stay at their default values.
    /// </summary>
    public static ForecastScenario Scenario(string start, string end, decimal opening, params ForecastComponent[] components) => new()
    {
        Name = "Base", StartDate = D(start), EndDate = D(end), OpeningBankBalance = opening, Components = components.ToList()
    };

    /// <summary>
    /// The name combines direction and date, so one-offs that differ in either get distinct names.
    /// </summary>
    public static OneOffEventComponent OneOff(string date, decimal amount, CashDirection direction = CashDirection.Out)
        => new() { Name = $"{direction} {date}", EventDate = D(date), Amount = amount, CashDirection = direction };

    public static Task<ForecastResult> Run(ForecastPlan plan, ForecastScenario scenario)
        => new ForecastCalculationEngine().CalculateAsync(plan, scenario);
}

public sealed class ForecastCalculationEngineTests
{
    private static DateOnly D(string date) => Forecast.D(date);

    [Fact]
    public async Task CalculateAsync_puts_every_component_on_its_dates_and_builds_balances_summaries_and_kpis()
    {
        // Traced dates: Sales invoiced on 1 Jan with 30-day terms is paid on 31 Jan. A 12000
        // yearly salary pays 1000 a month, on 28 Jan here. The van bought on 10 Apr with 5-day
        // terms is paid on 15 Apr.
        var scenario = Forecast.Scenario("2025-01-01", "2025-12-31", 10000,
            new RevenueStreamComponent { Name = "Sales", Amount = 1000, StartDate = D("2025-01-01"), PaymentDayOfMonth = 1, PaymentTermsDays = 30 },
            new ExpenseStreamComponent { Name = "Rent", Amount = 200, StartDate = D("2025-01-01"), PaymentDayOfMonth = 15 },
            new StaffCostComponent { Name = "Payroll", GrossSalary = 12000, StartDate = D("2025-01-01") },
            new LoanComponent { Name = "Loan", Principal = 6000, DrawdownDate = D("2025-02-01"), RepaymentStartDate = D("2025-03-01"), RepaymentAmount = 500, TermMonths = 12 },
            new AssetPurchaseComponent { Name = "Van", PurchaseAmount = 3000, PurchaseDate = D("2025-04-10"), PaymentTermsDays = 5 },
            new FundingComponent { Name = "Grant", Amount = 2000, ReceivedDate = D("2025-05-01") },
            new TaxLiabilityComponent { Name = "PAYE", Amount = 700, DueDate = D("2025-06-30") },
            Forecast.OneOff("2025-07-04", 500, CashDirection.In));

        var result = await Forecast.Run(Forecast.Plan(), scenario);

        (string Date, decimal Amount, ForecastEventType Type)[] expected =
        [
            ("2025-01-31", 1000, ForecastEventType.Income), ("2025-01-15", -200, ForecastEventType.Expense),
            ("2025-01-28", -1000, ForecastEventType.Expense), ("2025-02-01", 6000, ForecastEventType.LoanDrawdown),
            ("2025-03-01", -500, ForecastEventType.LoanRepayment), ("2025-04-15", -3000, ForecastEventType.AssetPurchase),
            ("2025-05-01", 2000, ForecastEventType.Funding), ("2025-06-30", -700, ForecastEventType.Tax),
            ("2025-07-04", 500, ForecastEventType.Income)
        ];
        foreach (var (date, amount, type) in expected)
            Assert.Contains(result.Events, e => e.Date == D(date) && e.Amount == amount && e.Type == type);
        Assert.Equal(12, result.Events.Count(e => e.Description == "Sales")); // invoiced 1 Jan..1 Dec, each paid 30 days on
        // Ten repayments, March to December, although the term is twelve months, because the
        // scenario ends on 31 Dec.
        Assert.Equal(10, result.Events.Count(e => e.Type == ForecastEventType.LoanRepayment));

        // 2025 has 365 days, with one position for each.
        Assert.Equal(365, result.DailyCashPositions.Count);
        var jan31 = result.DailyCashPositions.Single(d => d.Date == D("2025-01-31"));
        Assert.Equal(1000, jan31.CashIn);
        Assert.Equal(jan31.OpeningBalance + 1000, jan31.ClosingBalance);
        // The closing balance is the opening 10000 plus every cash event, whatever its type.
        var closing = 10000 + result.Events.Where(e => e.IsCashEvent).Sum(e => e.Amount);
        Assert.Equal(closing, result.DailyCashPositions[^1].ClosingBalance);
        Assert.Equal(closing, result.Kpis.ClosingBalance);
        Assert.Equal(12, result.MonthlySummaries.Count);
        // January expenses: rent of 200 plus the monthly payroll of 1000.
        Assert.Equal(1200, result.MonthlySummaries[0].Expenses);
        // Index 5 is June, when the 700 PAYE falls due.
        Assert.Equal(700, result.MonthlySummaries[5].TaxPayments);
        Assert.Equal(closing, Assert.Single(result.AnnualSummaries).ClosingBalance);
        // Twelve sales payments of 1000 plus the 500 incoming one-off. The loan drawdown and the
        // grant do not count as revenue.
        Assert.Equal(12000 + 500, result.Kpis.TotalRevenue);
        Assert.Contains(result.Alerts, a => a.AlertType == ForecastAlertType.TaxDue && a.Date == D("2025-06-30"));
    }

    /// <summary>
    /// The bill starts on 31 Jan with payment day 31. Monthly gives 31 Jan, 28 Feb, 31 Mar: a short
    /// month is clamped, and the next month returns to day 31. BiAnnually steps two years, and
    /// EveryTenYears fits only twice before the scenario ends on 31 Dec 2035.
    /// </summary>
    [Theory]
    [InlineData(Frequency.Daily, "2025-01-31,2025-02-01,2025-02-02")]
    [InlineData(Frequency.Weekly, "2025-01-31,2025-02-07,2025-02-14")]
    [InlineData(Frequency.Monthly, "2025-01-31,2025-02-28,2025-03-31")]
    [InlineData(Frequency.Quarterly, "2025-01-31,2025-04-30,2025-07-31")]
    [InlineData(Frequency.Annually, "2025-01-31,2026-01-31,2027-01-31")]
    [InlineData(Frequency.BiAnnually, "2025-01-31,2027-01-31,2029-01-31")]
    [InlineData(Frequency.EveryThreeYears, "2025-01-31,2028-01-31,2031-01-31")]
    [InlineData(Frequency.EveryFourYears, "2025-01-31,2029-01-31,2033-01-31")]
    [InlineData(Frequency.EveryFiveYears, "2025-01-31,2030-01-31,2035-01-31")]
    [InlineData(Frequency.EveryTenYears, "2025-01-31,2035-01-31")]
    [InlineData(Frequency.OneOff, "2025-01-31")]
    public async Task Each_frequency_falls_on_its_dates(Frequency frequency, string dates)
    {
        var expense = new ExpenseStreamComponent { Name = "Bill", Amount = 10, StartDate = D("2025-01-31"), Frequency = frequency, PaymentDayOfMonth = 31 };
        var result = await Forecast.Run(Forecast.Plan(), Forecast.Scenario("2025-01-01", "2035-12-31", 0, expense));

        var expected = dates.Split(',').Select(D).ToList();
        var actual = result.Events.Select(e => e.Date).ToList();
        // When three or more dates are expected, only the first three events are compared, because
        // the frequency keeps going past them. Shorter lists must match the events exactly.
        Assert.Equal(expected, expected.Count < 3 ? actual : actual.Take(3));
    }

    [Fact]
    public async Task Vat_is_paid_per_quarter_from_the_plan_quarter_start_and_payment_settings()
    {
        var plan = Forecast.Plan(vat: 20);
        plan.VatQuarterStartMonth = 2; // quarters Nov-Jan, Feb-Apr, May-Jul, Aug-Oct
        plan.VatPaymentMonthsAfterQuarterEnd = 1;
        plan.VatPaymentDayOfMonth = 31;
        // The scenario starts on 1 Dec 2024, so the 250 purchase on 20 Dec counts as input VAT in
        // the quarter ending 31 Jan.
        var scenario = Forecast.Scenario("2024-12-01", "2025-12-31", 50000,
            Forecast.OneOff("2024-12-20", 250), Forecast.OneOff("2025-01-15", 1000, CashDirection.In),
            Forecast.OneOff("2025-03-10", 500, CashDirection.In), Forecast.OneOff("2025-06-01", 1000),
            new StaffCostComponent { Name = "Payroll", GrossSalary = 12000, StartDate = D("2025-03-01") },
            new OneOffEventComponent { Name = "Drawings", Category = "Director Drawings", EventDate = D("2025-03-20"), Amount = 600 },
            new OneOffEventComponent { Name = "Home", Bucket = PaymentBucket.Personal, EventDate = D("2025-03-25"), Amount = 600 });

        var result = await Forecast.Run(plan, scenario);

        var vat = result.Events.Where(e => e.Description == "VAT quarterly payment").Select(e => (e.Date, e.Amount));
        // Amounts are gross, so VAT is a sixth of each. Quarter to 31 Jan: 166.67 - 41.67 due 28 Feb
        // (day clamped); to 30 Apr: 83.33 due 31 May, with no input VAT on payroll, drawings or
        // personal payments; May-Jul is a reclaim.
        Assert.Equal(new[] { (D("2025-02-28"), -125m), (D("2025-05-31"), -83.33m) }, vat);
    }

    [Fact]
    public async Task Corporation_tax_is_estimated_per_calendar_year_due_on_1_October_of_the_next_and_not_for_a_loss_year()
    {
        var plan = Forecast.Plan(corporationTax: 25);
        // Traced: the 2025 profit is 10000 - 2000 + 4000 = 12000, and at 25% that gives 3000, due
        // on 1 Oct 2026. 2026 makes a 500 loss, so nothing falls due in 2027. Tax for 2027 would
        // fall due after the scenario ends.
        var scenario = Forecast.Scenario("2025-01-01", "2027-12-31", 0,
            Forecast.OneOff("2025-03-15", 10000, CashDirection.In),
            Forecast.OneOff("2025-06-01", 2000), Forecast.OneOff("2025-12-31", 4000, CashDirection.In),
            Forecast.OneOff("2026-01-01", 500),
            new LoanComponent { Name = "Loan", Principal = 1000, DrawdownDate = D("2025-02-01"), RepaymentStartDate = D("2025-04-01"), RepaymentAmount = 1000, TermMonths = 1 });

        var result = await Forecast.Run(plan, scenario);

        // The loan's principal repayment does not reduce the profit.
        var tax = result.Events.Where(e => e.Description == "Corporation tax estimate").Select(e => (e.Date, e.Amount));
        Assert.Equal(new[] { (D("2026-10-01"), -3000m) }, tax);
    }

    [Fact]
    public async Task Staff_cost_spreads_the_annual_cost_over_the_payments_of_its_frequency()
    {
        // The yearly cost of 5000 + 200 = 5200 spread over 52 weekly payments gives 100 each.
        var staff = new StaffCostComponent { Name = "Weekly staff", GrossSalary = 5000, EmployerNi = 200, StartDate = D("2025-01-28"), PaymentFrequency = Frequency.Weekly };

        // 28 Jan plus 48 weeks is 30 Dec, so 49 payments fit within the year.
        var result = await Forecast.Run(Forecast.Plan(), Forecast.Scenario("2025-01-01", "2025-12-31", 0, staff));

        Assert.Equal(49, result.Events.Count); // weekly from 28 Jan
        Assert.All(result.Events, e => Assert.Equal(-100m, e.Amount));
    }

    [Fact]
    public async Task Unset_scenario_dates_fall_back_to_the_plan_dates()
    {
        var plan = Forecast.Plan();
        (plan.StartDate, plan.EndDate) = (D("2025-01-01"), D("2025-01-31"));
        // noEnd has only its end reset and noStart only its start, so each run tests one fallback.
        var noEnd = Forecast.Scenario("2025-01-10", "2025-01-31", 0);
        noEnd.EndDate = default;
        var noStart = Forecast.Scenario("2025-01-01", "2025-01-31", 3000, Forecast.OneOff("2025-01-10", 4000));
        noStart.StartDate = default;

        Assert.Equal(D("2025-01-31"), (await Forecast.Run(plan, noEnd)).DailyCashPositions[^1].Date);
        // With the start taken from the plan as 1 Jan, 3000 less 4000 on 10 Jan goes negative.
        // That leaves nine days of runway, 1 to 9 Jan.
        Assert.Equal(9, (await Forecast.Run(plan, noStart)).Kpis.CashRunwayDays);
    }

    [Fact]
    public async Task A_disabled_component_is_ignored()
    {
        // A 20000 outgoing that would overdraw the 10000 opening balance if it were counted.
        var disabled = Forecast.OneOff("2025-01-10", 20000);
        disabled.Enabled = false;

        var result = await Forecast.Run(Forecast.Plan(), Forecast.Scenario("2025-01-01", "2025-01-31", 10000, disabled));

        Assert.Empty(result.Events);
        Assert.Equal(10000, result.Kpis.ClosingBalance);
        Assert.Empty(result.Alerts);
    }

    [Fact]
    public async Task Low_cash_and_overdraft_alerts_mark_the_first_day_below_threshold_and_below_zero()
    {
        // Traced: 3000 less 1000 on 5 Jan leaves 2000, which triggers the low-cash alert. Less
        // 3000 on 10 Jan leaves -1000, the first negative day.
        var scenario = Forecast.Scenario("2025-01-01", "2025-01-31", 3000,
            Forecast.OneOff("2025-01-05", 1000), Forecast.OneOff("2025-01-10", 3000));

        var result = await Forecast.Run(Forecast.Plan(), scenario);

        // Each alert is raised once, on the first day its condition holds, not on every later day.
        var low = Assert.Single(result.Alerts, a => a.AlertType == ForecastAlertType.LowCashReserve);
        Assert.Equal((D("2025-01-05"), 2000m), (low.Date, low.Amount!.Value));
        var overdraft = Assert.Single(result.Alerts, a => a.AlertType == ForecastAlertType.OverdraftRisk);
        Assert.Equal((D("2025-01-10"), -1000m), (overdraft.Date, overdraft.Amount!.Value));
        Assert.Equal(D("2025-01-10"), result.Kpis.FirstOverdraftDate);
    }
}
