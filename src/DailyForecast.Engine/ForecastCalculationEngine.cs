/*
 * Turns a forecast plan and one of its scenarios into a dated, sorted list of cash and bookkeeping
 * events, then folds that list into daily balances, monthly and annual summaries, KPIs and alerts.
 * CalculateAsync fixes the date range, expands each enabled component into its own events, and
 * passes each component's list through director-loan handling, a repayment stop, reserve and
 * distribution transfers, repayment-account transfers and an optional starting balance. VAT and
 * corporation tax estimates are then derived from the combined component events and merged back in
 * before the list is re-sorted. Every later stage reads the output of the stage before it, and no
 * state lives outside the arguments.
 */
using DailyForecast.Domain;

namespace DailyForecast.Engine;

/// <summary>
/// Holds no fields; every helper is static and works only on the values passed to it.
/// </summary>
public sealed class ForecastCalculationEngine : IForecastCalculationEngine
{
    /// <summary>
    /// The whole calculation runs synchronously, and the result is returned as an already completed
    /// task.
    /// </summary>
    public Task<ForecastResult> CalculateAsync(
        ForecastPlan plan,
        ForecastScenario scenario,
        CancellationToken cancellationToken = default)
    {
        // Equal start and end dates pass this check, so a one-day plan is accepted.
        if (plan.EndDate < plan.StartDate)
        {
            throw new ArgumentException("Plan end date must be after start date.", nameof(plan));
        }

        // A default scenario end date means "use the plan's end date", so the order check only
        // applies when the scenario sets its own end.
        if (scenario.EndDate != default && scenario.EndDate < scenario.StartDate)
        {
            throw new ArgumentException("Scenario end date must be after start date.", nameof(scenario));
        }

        // Each bound falls back to the plan on its own. For example, a scenario with no start date
        // and an end of 30 Jun runs from the plan start to 30 Jun.
        var rangeStart = scenario.StartDate == default ? plan.StartDate : scenario.StartDate;
        var rangeEnd = scenario.EndDate == default ? plan.EndDate : scenario.EndDate;

        // Some generators (starting balance, funding, tax, one-off, asset, arrangement fee) emit
        // dates without checking the range, so this second range filter is what drops them.
        // Sorting by date, then by the numeric value of the type, then by description gives a
        // repeatable order.
        var events = scenario.Components
            .Where(component => component.Enabled)
            .SelectMany(component => GenerateEvents(plan, scenario, component, rangeStart, rangeEnd))
            .Where(e => e.Date >= rangeStart && e.Date <= rangeEnd)
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Type)
            .ThenBy(e => e.Description)
            .ToList();

        // VAT and corporation tax are computed from the already-filtered component events, so they
        // must come after that list is built. Corporation tax also receives the VAT events, but it
        // counts no Tax events.
        events.AddRange(GenerateVatEvents(plan, scenario, events, rangeStart, rangeEnd));
        events.AddRange(GenerateCorporationTaxEvents(plan, scenario, events, rangeStart, rangeEnd));
        // Re-sorting places the appended tax events in date order. The alerts take the first tax
        // and large-payment events from this order.
        events = events
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Type)
            .ThenBy(e => e.Description)
            .ToList();

        // Only the scenario's opening bank balance seeds the running balance. Component starting
        // balances arrive as StartingBalance events on their own dates.
        var daily = BuildDailyPositions(events, rangeStart, rangeEnd, scenario.OpeningBankBalance);
        // Monthly summaries take their opening and closing figures from the daily positions,
        // annual summaries are built from the monthly ones, and alerts read the overdraft date and
        // lowest balance from the KPIs. These four calls must keep this order.
        var monthly = BuildMonthlySummaries(daily, events);
        var annual = BuildAnnualSummaries(monthly);
        var kpis = BuildKpis(plan, scenario, daily, events);
        var alerts = BuildAlerts(scenario, daily, events, kpis);

        return Task.FromResult(new ForecastResult
        {
            OrganisationId = plan.OrganisationId,
            ForecastPlanId = plan.Id,
            ScenarioId = scenario.Id,
            CalculatedAt = DateTime.UtcNow,
            Events = events,
            DailyCashPositions = daily,
            MonthlySummaries = monthly,
            AnnualSummaries = annual,
            Alerts = alerts,
            Kpis = kpis
        });
    }

    /// <summary>
    /// Expands one component and post-processes its events in a fixed order. Director-loan handling
    /// can replace or extend the raw events. The repayment stop then trims outflows, and
    /// distributions and repayment transfers are worked out from that trimmed list. The starting
    /// balance is prepended last, so it is never distributed or repaid.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateEvents(
        ForecastPlan plan,
        ForecastScenario scenario,
        ForecastComponent component,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        // Component types not listed here produce no events of their own, though a non-zero
        // starting balance still adds one. Funding keeps the sign it was given, while tax
        // liabilities are forced negative.
        IEnumerable<ForecastEvent> componentEvents = component switch
        {
            RevenueStreamComponent revenue => GenerateRevenueEvents(scenario, revenue, rangeStart, rangeEnd),
            ExpenseStreamComponent expense => GenerateExpenseEvents(scenario, expense, rangeStart, rangeEnd),
            StaffCostComponent staff => GenerateStaffEvents(scenario, staff, rangeStart, rangeEnd),
            LoanComponent loan => GenerateLoanEvents(scenario, loan, rangeStart, rangeEnd),
            AssetPurchaseComponent asset => GenerateAssetEvents(scenario, asset, rangeStart, rangeEnd),
            FundingComponent funding => SingleEvent(scenario, funding, funding.ReceivedDate, funding.Amount, ForecastEventType.Funding, "Funding", funding.Name, accountName: funding.AccountName),
            TaxLiabilityComponent tax => SingleEvent(scenario, tax, tax.DueDate, -Math.Abs(tax.Amount), ForecastEventType.Tax, "Tax", tax.Name, isTax: true, accountName: tax.AccountName),
            OneOffEventComponent oneOff => OneOffEvent(scenario, oneOff),
            _ => []
        };

        // The generators are lazy iterators. Materialising them here stops them from re-running
        // each time a later step enumerates the list, and several steps enumerate it more than
        // once.
        var eventsList = componentEvents.ToList();
        eventsList = ApplyDirectorLoanTreatment(plan, component, eventsList).ToList();
        eventsList = ApplyRepaymentStop(plan, component, eventsList).ToList();
        // The ToList is needed because the distribution iterator reads eventsList lazily. Adding
        // to eventsList while that iterator is still enumerating it would throw.
        eventsList.AddRange(GenerateDistributionEvents(plan, component, eventsList).ToList());
        // This step sees the distribution transfers just added, but it only picks Expense and
        // LoanRepayment outflows, so those transfers are ignored. It is materialised before
        // AddRange for the same reason as the line above.
        eventsList.AddRange(GenerateRepaymentEvents(component, eventsList).ToList());
        return component.StartingBalance == 0
            ? eventsList
            : StartingBalanceEvent(scenario, component).Concat(eventsList);
    }

    /// <summary>
    /// The event is dated at the component's start date with the stored balance and sign. If that
    /// date lies outside the range, CalculateAsync drops it.
    /// </summary>
    private static IEnumerable<ForecastEvent> StartingBalanceEvent(
        ForecastScenario scenario,
        ForecastComponent component)
    {
        yield return Event(
            scenario.Id,
            component.Id,
            component.StartDate,
            component.StartingBalance,
            ForecastEventType.StartingBalance,
            "Starting balance",
            $"{component.Name} starting balance",
            "Starting balance",
            accountName: ComponentAccountName(component),
            bucket: component.Bucket);
    }

    /// <summary>
    /// For each invoice date, cash arrives after the payment terms plus the debtor delay, moved if
    /// an override exists. The amount is the base amount times growth times probability. For
    /// example, 1000 with 2% monthly growth three months in and 50% probability gives 1000 ×
    /// 1.061208 × 0.5 = 530.604, rounded to 530.60.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateRevenueEvents(
        ForecastScenario scenario,
        RevenueStreamComponent component,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        // Invoices are generated from the component start, not from the range start, so an invoice
        // before the range can still pay inside it. The loop stops at the range end by invoice
        // date, and later cash dates are dropped by the check below.
        foreach (var invoiceDate in Occurrences(component.StartDate, component.EndDate ?? rangeEnd, component.Frequency, component.PaymentDayOfMonth))
        {
            var cashDate = invoiceDate.AddDays(component.PaymentTermsDays + component.DebtorDelayDays);
            // Overrides are matched on the computed cash date, not the invoice date, and the same
            // key is used for the amount override further down.
            var paymentDate = OccurrenceDate(component, cashDate);
            // Counts calendar-month boundaries, not days, so an invoice on 1 Feb for a stream
            // starting 31 Jan counts as one month elapsed.
            var monthsElapsed = (invoiceDate.Year - component.StartDate.Year) * 12 + invoiceDate.Month - component.StartDate.Month;
            var growth = GrowthFactor(component.GrowthType, component.GrowthPercentage, monthsElapsed);
            // Probability is clamped to 0–100. At 0 the occurrence still yields an event, but with
            // a zero amount.
            var probability = Math.Clamp(component.ProbabilityPercentage, 0, 100) / 100m;
            var amount = Math.Round(component.Amount * growth * probability, 2);

            if (paymentDate >= rangeStart && paymentDate <= rangeEnd)
            {
                // An override amount replaces the grown, probability-weighted figure entirely and
                // is taken as an absolute value, so growth and probability do not apply to it.
                amount = OccurrenceAmount(component, cashDate, amount);
                yield return Event(
                    scenario.Id,
                    component.Id,
                    paymentDate,
                    amount,
                    ForecastEventType.Income,
                    component.Category,
                    component.Name,
                    "Revenue stream",
                    accountName: component.AccountName,
                    bucket: component.Bucket);
            }
        }
    }

    /// <summary>
    /// Works like the revenue generator, but with supplier payment terms, yearly inflation in place
    /// of growth and probability, and a forced negative sign.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateExpenseEvents(
        ForecastScenario scenario,
        ExpenseStreamComponent component,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        foreach (var expenseDate in Occurrences(component.StartDate, component.EndDate ?? rangeEnd, component.Frequency, component.PaymentDayOfMonth))
        {
            // The override lookup key is this undelayed payment date, both for the moved date and
            // for the replacement amount.
            var paymentDate = expenseDate.AddDays(component.SupplierPaymentTermsDays);
            var effectivePaymentDate = OccurrenceDate(component, paymentDate);
            var monthsElapsed = (expenseDate.Year - component.StartDate.Year) * 12 + expenseDate.Month - component.StartDate.Month;
            // Inflation compounds yearly with a fractional exponent. At 6% after six months the
            // factor is 1.06^0.5 ≈ 1.02956, so 500 becomes 514.78.
            var inflation = component.InflationPercentage == 0
                ? 1m
                : (decimal)Math.Pow((double)(1 + component.InflationPercentage / 100m), monthsElapsed / 12d);
            var amount = Math.Round(component.Amount * inflation, 2);

            if (effectivePaymentDate >= rangeStart && effectivePaymentDate <= rangeEnd)
            {
                amount = OccurrenceAmount(component, paymentDate, amount);
                // The amount is made negative whatever sign the base amount or override had.
                yield return Event(
                    scenario.Id,
                    component.Id,
                    effectivePaymentDate,
                    -Math.Abs(amount),
                    ForecastEventType.Expense,
                    component.Category,
                    component.Name,
                    "Expense stream",
                    accountName: component.AccountName,
                    bucket: component.Bucket);
            }
        }
    }

    private static IEnumerable<ForecastEvent> GenerateStaffEvents(
        ForecastScenario scenario,
        StaffCostComponent component,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        // Annual cost spread evenly over the payments a year of the payment frequency holds.
        var costPerPayment = (component.GrossSalary + component.EmployerNi + component.PensionContribution) / component.PaymentFrequency switch
        {
            Frequency.Daily => 365m,
            Frequency.Weekly => 52m,
            Frequency.Quarterly => 4m,
            Frequency.Annually => 1m,
            Frequency.BiAnnually => 0.5m,
            Frequency.EveryThreeYears => 1m / 3m,
            Frequency.EveryFourYears => 0.25m,
            Frequency.EveryFiveYears => 0.2m,
            Frequency.EveryTenYears => 0.1m,
            _ => 12m
        };

        // Staff payments do not consult occurrence overrides. Each payment date from the aligned
        // start to the end date is priced and range-checked below.
        foreach (var paymentDate in Occurrences(
                     component.StartDate,
                     component.EndDate ?? rangeEnd,
                     component.PaymentFrequency,
                     component.PaymentDayOfMonth))
        {
            // Increases step by calendar year, not by anniversary. A contract starting in November
            // 2024 gets one year's increase on its January 2025 payment. For example, a 34,500
            // annual cost paid monthly is 2,875 per payment, and at 3% it becomes 2,961.25 from
            // the next January.
            var annualIncreaseYears = Math.Max(0, paymentDate.Year - component.StartDate.Year);
            var amount = Math.Round(
                costPerPayment * (decimal)Math.Pow((double)(1 + component.AnnualIncreasePercentage / 100m), annualIncreaseYears),
                2);

            // Payments before the range start are still generated by the loop but produce no
            // event.
            if (paymentDate >= rangeStart && paymentDate <= rangeEnd)
            {
                yield return Event(
                    scenario.Id,
                    component.Id,
                    paymentDate,
                    -Math.Abs(amount),
                    ForecastEventType.Expense,
                    "Payroll",
                    component.Name,
                    "Staff cost",
                    accountName: component.AccountName,
                    bucket: component.Bucket);
            }
        }
    }

    /// <summary>
    /// Emits the drawdown, an optional arrangement fee and a series of repayments. No interest is
    /// modelled; repayments only spread the principal or use the fixed amount.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateLoanEvents(
        ForecastScenario scenario,
        LoanComponent component,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        // The drawdown is emitted only when its date lies inside the range.
        if (component.DrawdownDate >= rangeStart && component.DrawdownDate <= rangeEnd)
        {
            yield return Event(
                scenario.Id,
                component.Id,
                component.DrawdownDate,
                component.Principal,
                ForecastEventType.LoanDrawdown,
                "Funding",
                $"{component.Name} drawdown",
                "Loan",
                accountName: component.AccountName,
                bucket: component.Bucket);
        }

        // The arrangement fee is dated on the drawdown date without its own range check, so it
        // relies on the later filter in CalculateAsync.
        if (component.ArrangementFee > 0)
        {
            yield return Event(
                scenario.Id,
                component.Id,
                component.DrawdownDate,
                -component.ArrangementFee,
                ForecastEventType.Expense,
                "Loans",
                $"{component.Name} arrangement fee",
                "Loan",
                accountName: component.AccountName,
                bucket: component.Bucket);
        }

        // An explicit repayment amount wins. Otherwise the principal is split evenly over the
        // term, so 12,000 over 24 months gives 500. With neither set, the amount is zero and no
        // repayment events appear.
        var repaymentAmount = component.RepaymentAmount > 0
            ? component.RepaymentAmount
            : component.TermMonths > 0
                ? component.Principal / component.TermMonths
                : 0m;

        // Every occurrence counts towards the term, including those before the range start. The
        // cap therefore runs from the repayment start date, not from the range start.
        var count = 0;
        // Passing the start day as the preferred day keeps later repayments on that day where the
        // month allows it. A 31 Jan start gives 28 or 29 Feb, then 31 Mar.
        foreach (var repaymentDate in Occurrences(
                     component.RepaymentStartDate,
                     rangeEnd,
                     component.RepaymentFrequency,
                     component.RepaymentStartDate.Day))
        {
            // With no term set, repayments continue until the range end.
            if (component.TermMonths > 0 && count >= component.TermMonths)
            {
                break;
            }

            count++;
            // An occurrence is counted even when it lies outside the range or the amount is zero,
            // so term months still run out.
            if (repaymentDate >= rangeStart && repaymentDate <= rangeEnd && repaymentAmount > 0)
            {
                yield return Event(
                    scenario.Id,
                    component.Id,
                    repaymentDate,
                    -Math.Round(repaymentAmount, 2),
                    ForecastEventType.LoanRepayment,
                    "Loans",
                    $"{component.Name} repayment",
                    "Loan",
                    accountName: component.AccountName,
                    bucket: component.Bucket);
            }
        }
    }

    private static IEnumerable<ForecastEvent> GenerateAssetEvents(
        ForecastScenario scenario,
        AssetPurchaseComponent component,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        // Payment falls the stated number of days after the purchase date. The range filter in
        // CalculateAsync decides whether it is kept.
        var paymentDate = component.PurchaseDate.AddDays(component.PaymentTermsDays);
        return SingleEvent(
            scenario,
            component,
            paymentDate,
            -Math.Abs(component.PurchaseAmount),
            ForecastEventType.AssetPurchase,
            "Assets",
            component.Name,
            accountName: component.AccountName);
    }

    /// <summary>
    /// Builds one VAT payment per quarter in which output VAT exceeds input VAT. Personal profiles, and
    /// plans with no VAT rate, produce none.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateVatEvents(
        ForecastPlan plan,
        ForecastScenario scenario,
        List<ForecastEvent> events,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        // Business plans (any profile that is not Personal) with a positive default rate are the
        // only ones that get VAT events.
        if (plan.ProfileType == ProfileType.Personal || plan.DefaultVatRate <= 0)
        {
            return [];
        }

        var generated = new List<ForecastEvent>();
        // Only events that survived the range filter are grouped. A quarter that starts before the
        // range is therefore estimated from its in-range part alone.
        foreach (var quarter in events
                     .Where(e => e.Type is ForecastEventType.Income or ForecastEventType.Expense or ForecastEventType.AssetPurchase)
                     .ToList()
                     .GroupBy(e => VatQuarterKey(e.Date, plan.VatQuarterStartMonth)))
        {
            // An explicit VAT amount on an event is used when present. Otherwise VAT is estimated
            // as the rate's share of the event amount, treating the cash amount as gross. Payroll,
            // director drawings and personal-bucket payments carry no reclaimable input VAT.
            var vatCollected = quarter
                .Where(e => e.Amount > 0)
                .Sum(e => e.VatAmount != 0 ? e.VatAmount : e.Amount * plan.DefaultVatRate / (100m + plan.DefaultVatRate));
            // For example, at 20% a quarter with 1,200 of income and a 600 business expense gives
            // 1,200 × 20/120 = 200 output VAT and 600 × 20/120 = 100 input VAT, so 100 is due.
            var inputTax = quarter
                .Where(e => e.Amount < 0)
                .Where(e => e.Bucket == PaymentBucket.Business
                            && !e.Category.Equals("Payroll", StringComparison.OrdinalIgnoreCase)
                            && !IsDirectorDrawingsCategory(e.Category))
                .Sum(e => e.VatAmount != 0 ? e.VatAmount : Math.Abs(e.Amount) * plan.DefaultVatRate / (100m + plan.DefaultVatRate));

            var vatDue = Math.Round(vatCollected - inputTax, 2);
            // A quarter where input VAT exceeds output VAT creates no refund event; it is simply
            // skipped.
            if (vatDue <= 0)
            {
                continue;
            }

            var dueDate = VatPaymentDueDate(quarter.Key.EndDate, plan);

            // VAT due after the range end is dropped, so a final quarter whose payment month lies
            // beyond the range adds nothing.
            if (dueDate >= rangeStart && dueDate <= rangeEnd)
            {
                // An empty component id marks the event as plan-level rather than tied to a
                // component. The account name stays blank unless the plan deducts VAT payments
                // automatically.
                generated.Add(Event(
                    scenario.Id,
                    Guid.Empty,
                    dueDate,
                    -vatDue,
                    ForecastEventType.Tax,
                    "Tax",
                    "VAT quarterly payment",
                    "VAT estimate",
                    isTax: true,
                    accountName: plan.AutomaticallyDeductVatPayments ? VatAccountName(plan) : string.Empty));
            }
        }

        return generated;
    }

    /// <summary>
    /// Estimates corporation tax per calendar year of the event dates rather than per accounting
    /// period. For example, 100,000 of business income less 60,000 of deductible spending at 25%
    /// gives 10,000, due 1 Oct of the following year. VAT events are Tax-type and so are never
    /// counted.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateCorporationTaxEvents(
        ForecastPlan plan,
        ForecastScenario scenario,
        List<ForecastEvent> events,
        DateOnly rangeStart,
        DateOnly rangeEnd)
    {
        if (plan.ProfileType == ProfileType.Personal || plan.CorporationTaxRate <= 0)
        {
            return [];
        }

        var generated = new List<ForecastEvent>();
        foreach (var group in events.GroupBy(e => e.Date.Year))
        {
            // Income amounts are summed as they stand, with no VAT deduction.
            var revenue = group
                .Where(e => e.Bucket == PaymentBucket.Business && e.Type == ForecastEventType.Income)
                .Sum(e => e.Amount);
            // Loan principal repayments are not deductible, and drawings and dividends are excluded.
            var deductible = group
                .Where(e => e.Bucket == PaymentBucket.Business)
                .Where(e => e.Type is ForecastEventType.Expense or ForecastEventType.AssetPurchase)
                .Where(e => !IsNonCorporationTaxDeductibleCategory(e.Category))
                .Sum(e => Math.Abs(e.Amount));
            var profit = revenue - deductible;
            // A loss year yields no event and is not carried into the next year.
            if (profit <= 0)
            {
                continue;
            }

            var tax = Math.Round(profit * plan.CorporationTaxRate / 100m, 2);
            // The due date is fixed at 1 October of the year after. Years whose due date falls
            // after the range end produce nothing.
            var dueDate = new DateOnly(group.Key + 1, 10, 1);
            if (dueDate >= rangeStart && dueDate <= rangeEnd)
            {
                generated.Add(Event(
                    scenario.Id,
                    Guid.Empty,
                    dueDate,
                    -tax,
                    ForecastEventType.Tax,
                    "Tax",
                    "Corporation tax estimate",
                    "Corporation tax estimate",
                    isTax: true,
                    bucket: PaymentBucket.Business));
            }
        }

        return generated;
    }

    /// <summary>
    /// A negative month offset counts as zero, and the day is clamped into the due month. A 30 Jun
    /// quarter end with one month and day 7 gives 7 Jul. A day of 31 in a 30-day month gives the
    /// 30th.
    /// </summary>
    private static DateOnly VatPaymentDueDate(DateOnly quarterEnd, ForecastPlan plan)
    {
        var dueMonth = quarterEnd.AddMonths(Math.Max(0, plan.VatPaymentMonthsAfterQuarterEnd));
        var day = Math.Clamp(plan.VatPaymentDayOfMonth, 1, DateTime.DaysInMonth(dueMonth.Year, dueMonth.Month));
        return new DateOnly(dueMonth.Year, dueMonth.Month, day);
    }

    /// <summary>
    /// Prefers an account typed as a VAT pot, then one named "VAT Pot" in any case, and finally the
    /// literal name itself even when no such account exists.
    /// </summary>
    private static string VatAccountName(ForecastPlan plan)
    {
        return plan.CashAccounts.FirstOrDefault(account => account.AccountType == CashAccountType.VatPot)?.Name
               ?? plan.CashAccounts.FirstOrDefault(account => account.Name.Equals("VAT Pot", StringComparison.OrdinalIgnoreCase))?.Name
               ?? "VAT Pot";
    }

    /// <summary>
    /// Only cash events move the balance, so non-cash director-loan postings and repayment credits
    /// are left out. Both halves of a cash transfer pair land on the same day, so they cancel in
    /// the balance but still add to CashIn and CashOut.
    /// </summary>
    private static List<DailyCashPosition> BuildDailyPositions(
        List<ForecastEvent> events,
        DateOnly start,
        DateOnly end,
        decimal openingBalance)
    {
        var byDate = events
            .Where(e => e.IsCashEvent)
            .GroupBy(e => e.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<DailyCashPosition>();
        var balance = openingBalance;

        // One position is produced for every day from start to end inclusive, including days with
        // no events.
        for (var day = start; day <= end; day = day.AddDays(1))
        {
            var dayEvents = byDate.GetValueOrDefault(day) ?? [];
            var cashIn = dayEvents.Where(e => e.Amount > 0).Sum(e => e.Amount);
            var cashOut = Math.Abs(dayEvents.Where(e => e.Amount < 0).Sum(e => e.Amount));
            // The opening balance is recovered from the new closing one. For example, 1,000
            // opening, 500 in and 200 out gives a closing 1,300 and an opening 1,000.
            balance += cashIn - cashOut;

            result.Add(new DailyCashPosition
            {
                Date = day,
                OpeningBalance = balance - cashIn + cashOut,
                CashIn = cashIn,
                CashOut = cashOut,
                ClosingBalance = balance
            });
        }

        return result;
    }

    /// <summary>
    /// Months are grouped from the daily list, so a partly covered first or last month still gets a
    /// row. Its opening and closing figures come from its first and last day in the range.
    /// </summary>
    private static List<MonthlyForecastSummary> BuildMonthlySummaries(
        List<DailyCashPosition> daily,
        List<ForecastEvent> events)
    {
        return daily
            .GroupBy(d => new { d.Date.Year, d.Date.Month })
            .Select(group =>
            {
                // Month events include non-cash events, so the type filters below keep transfers
                // and starting balances out of income and expenses. Tax events are kept separate
                // from expenses.
                var monthEvents = events.Where(e => e.Date.Year == group.Key.Year && e.Date.Month == group.Key.Month).ToList();
                return new MonthlyForecastSummary
                {
                    Year = group.Key.Year,
                    Month = group.Key.Month,
                    OpeningBalance = group.First().OpeningBalance,
                    Income = monthEvents.Where(e => e.Amount > 0 && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance).Sum(e => e.Amount),
                    Expenses = Math.Abs(monthEvents.Where(e => e.Amount < 0 && !e.IsTaxEvent && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance).Sum(e => e.Amount)),
                    TaxPayments = Math.Abs(monthEvents.Where(e => e.IsTaxEvent).Sum(e => e.Amount)),
                    ClosingBalance = group.Last().ClosingBalance
                };
            })
            .ToList();
    }

    /// <summary>
    /// Relies on the monthly list being in date order, so the last month of each year supplies that
    /// year's closing balance.
    /// </summary>
    private static List<AnnualForecastSummary> BuildAnnualSummaries(List<MonthlyForecastSummary> monthly)
    {
        return monthly
            .GroupBy(m => m.Year)
            .Select(group => new AnnualForecastSummary
            {
                Year = group.Key,
                Income = group.Sum(m => m.Income),
                Expenses = group.Sum(m => m.Expenses),
                TaxPayments = group.Sum(m => m.TaxPayments),
                ClosingBalance = group.Last().ClosingBalance
            })
            .ToList();
    }

    /// <summary>
    /// Derives the headline figures from the daily positions and the full event list. For example,
    /// with a range starting 1 Jan and the first overdrawn day on 15 Jan, CashRunwayDays is 14. An
    /// overdraft on the first day gives 0, and none gives null.
    /// </summary>
    private static ForecastKpis BuildKpis(
        ForecastPlan plan,
        ForecastScenario scenario,
        List<DailyCashPosition> daily,
        List<ForecastEvent> events)
    {
        var firstOverdraft = daily.FirstOrDefault(d => d.IsOverdrawn);
        var lowest = daily.MinBy(d => d.ClosingBalance);

        // TotalVatCollected uses a positive explicit VAT amount where present and otherwise a
        // rate-based estimate, which is zero when the default rate is zero. The reserve totals
        // match on the literal pot names also used by the reserve transfers.
        return new ForecastKpis
        {
            OpeningBalance = scenario.OpeningBankBalance,
            ClosingBalance = daily.Last().ClosingBalance,
            LowestBalance = lowest?.ClosingBalance ?? scenario.OpeningBankBalance,
            FirstOverdraftDate = firstOverdraft?.Date,
            CashRunwayDays = firstOverdraft is null ? null : firstOverdraft.Date.DayNumber - daily[0].Date.DayNumber,
            TotalRevenue = events.Where(e => e.Amount > 0 && e.Type == ForecastEventType.Income).Sum(e => e.Amount),
            TotalExpenses = Math.Abs(events.Where(e => e.Amount < 0 && !e.IsTaxEvent && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance).Sum(e => e.Amount)),
            TotalTaxPayments = Math.Abs(events.Where(e => e.IsTaxEvent).Sum(e => e.Amount)),
            TotalVatCollected = events.Where(e => e.Type == ForecastEventType.Income).Sum(e => e.VatAmount > 0 ? e.VatAmount : Math.Round(e.Amount * plan.DefaultVatRate / (100 + plan.DefaultVatRate), 2)),
            VatReserve = events.Where(e => e.Type == ForecastEventType.Transfer && e.Amount > 0 && e.AccountName.Equals("VAT Pot", StringComparison.OrdinalIgnoreCase)).Sum(e => e.Amount),
            CorporationTaxReserve = events.Where(e => e.Type == ForecastEventType.Transfer && e.Amount > 0 && e.AccountName.Equals("Corporation Tax Pot", StringComparison.OrdinalIgnoreCase)).Sum(e => e.Amount),
            BusinessMovement = events.Where(e => e.Bucket == PaymentBucket.Business && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance).Sum(e => e.Amount),
            PersonalMovement = events.Where(e => e.Bucket == PaymentBucket.Personal && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance).Sum(e => e.Amount),
            Confidence = "Medium"
        };
    }

    /// <summary>
    /// Each check adds its own alert kinds, and the results are sorted by date. Within a date,
    /// alerts are sorted by the numeric value of AlertSeverity, highest first, and ties keep the
    /// order in which they were added.
    /// </summary>
    private static List<ForecastAlert> BuildAlerts(
        ForecastScenario scenario,
        List<DailyCashPosition> daily,
        List<ForecastEvent> events,
        ForecastKpis kpis)
    {
        var alerts = new List<ForecastAlert>();

        if (kpis.FirstOverdraftDate is { } overdraftDate)
        {
            // Related events are up to four of the largest outflows dated on or before the first
            // overdrawn day.
            alerts.Add(new ForecastAlert
            {
                AlertType = ForecastAlertType.OverdraftRisk,
                Severity = AlertSeverity.Critical,
                Date = overdraftDate,
                Title = "Balance goes below zero",
                Message = $"This scenario first becomes overdrawn on {overdraftDate:dd MMM yyyy}.",
                Amount = kpis.LowestBalance,
                RelatedEventIds = events
                    .Where(e => e.Date <= overdraftDate)
                    .OrderBy(e => e.Amount)
                    .Take(4)
                    .Select(e => e.Id)
                    .ToList()
            });
        }

        // Only days with a closing balance strictly between zero and the threshold count.
        // Overdrawn or exactly-zero days do not trigger this alert, and a threshold of zero or
        // below never matches.
        if (daily.FirstOrDefault(d => d.ClosingBalance > 0 && d.ClosingBalance < scenario.Assumptions.LowCashThreshold) is { } lowDay)
        {
            alerts.Add(new ForecastAlert
            {
                AlertType = ForecastAlertType.LowCashReserve,
                Severity = AlertSeverity.Warning,
                Date = lowDay.Date,
                Title = "Low cash reserve",
                Message = $"Cash falls below {scenario.Assumptions.LowCashThreshold:C0}.",
                Amount = lowDay.ClosingBalance
            });
        }

        // Because the event list is date-sorted, these are the first eight tax payments in the
        // range. C0 formats the amount as currency in the current culture with no decimals.
        alerts.AddRange(events.Where(e => e.IsTaxEvent).Take(8).Select(e => new ForecastAlert
        {
            AlertType = ForecastAlertType.TaxDue,
            Severity = AlertSeverity.Warning,
            Date = e.Date,
            Title = e.Description,
            Message = $"Estimated tax payment of {Math.Abs(e.Amount):C0} due.",
            Amount = Math.Abs(e.Amount),
            RelatedEventIds = [e.Id]
        }));

        // An outflow must be larger than 5,000 to qualify; exactly 5,000 does not. Transfers and
        // starting balances are ignored, and only the first eight by date are kept.
        alerts.AddRange(events
            .Where(e => e.Amount < -5000 && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance)
            .Take(8)
            .Select(e => new ForecastAlert
            {
                AlertType = ForecastAlertType.LargePaymentDue,
                Severity = AlertSeverity.Warning,
                Date = e.Date,
                Title = "Large payment due",
                Message = $"{e.Description} creates a cash outflow of {Math.Abs(e.Amount):C0}.",
                Amount = Math.Abs(e.Amount),
                RelatedEventIds = [e.Id]
            }));

        return alerts.OrderBy(a => a.Date).ThenByDescending(a => a.Severity).ToList();
    }

    /// <summary>
    /// Wraps a single event in a lazy sequence so it fits the component switch. The source text is
    /// the component type name, and the bucket is the component's own.
    /// </summary>
    private static IEnumerable<ForecastEvent> SingleEvent(
        ForecastScenario scenario,
        ForecastComponent component,
        DateOnly date,
        decimal amount,
        ForecastEventType type,
        string category,
        string description,
        bool isTax = false,
        string accountName = "")
    {
        yield return Event(
            scenario.Id,
            component.Id,
            date,
            amount,
            type,
            category,
            description,
            component.ComponentType.ToString(),
            isTax,
            accountName,
            bucket: component.Bucket);
    }

    /// <summary>
    /// For example, an outflow of 100 at 20% exclusive gives VAT 20, a cash movement of -120 and a
    /// net amount of -100. The same event entered as 120 inclusive gives the same figures. A
    /// "transfer" tag turns the event into a Transfer instead of Income or Expense.
    /// </summary>
    private static IEnumerable<ForecastEvent> OneOffEvent(
        ForecastScenario scenario,
        OneOffEventComponent component)
    {
        var baseDate = component.EventDate;
        // The date override and the amount override are both keyed on the original event date.
        var effectiveDate = OccurrenceDate(component, baseDate);
        var gross = OccurrenceAmount(component, baseDate, component.Amount);
        var vat = CalculateVatAmount(gross, component.VatRate, component.VatApplies, component.VatInclusive);
        var cashAmount = component.VatApplies && !component.VatInclusive ? gross + vat : gross;
        var movement = Signed(cashAmount, component.CashDirection);
        // The net movement excludes VAT. If it comes out as zero, Event falls back to the cash
        // amount for the net.
        var bucketMovement = component.CashDirection == CashDirection.In ? cashAmount - vat : -(cashAmount - vat);

        yield return Event(
            scenario.Id,
            component.Id,
            effectiveDate,
            movement,
            component.Tags.Contains("transfer") ? ForecastEventType.Transfer : component.CashDirection == CashDirection.In ? ForecastEventType.Income : ForecastEventType.Expense,
            component.Category,
            $"{component.Name} ({component.AccountName})",
            component.ComponentType.ToString(),
            accountName: component.AccountName,
            netAmount: bucketMovement,
            vatAmount: vat,
            bucket: component.Bucket);
    }

    /// <summary>
    /// Business profiles that have a director loan account get two special cases. Dividend
    /// declarations lose their cash outflows, which are replaced by non-cash personal postings to
    /// that account. Director drawings keep their cash outflow and gain a matching positive
    /// non-cash posting. Other components pass through unchanged.
    /// </summary>
    private static IEnumerable<ForecastEvent> ApplyDirectorLoanTreatment(
        ForecastPlan plan,
        ForecastComponent component,
        IReadOnlyCollection<ForecastEvent> componentEvents)
    {
        if (plan.ProfileType == ProfileType.Personal)
        {
            return componentEvents;
        }

        var directorLoanAccount = DirectorLoanAccountName(plan);
        if (string.IsNullOrWhiteSpace(directorLoanAccount))
        {
            return componentEvents;
        }

        // Positive dividend events are discarded here, and only the negated postings remain.
        if (IsDividendDeclarationCategory(component.Category))
        {
            return componentEvents
                .Where(e => e.Amount < 0)
                .Select(e => Event(e.ScenarioId, component.Id, e.Date, e.Amount, ForecastEventType.Transfer, "Dividend Declaration", $"{component.Name} - dividend allocated to Director Loan Account", "Director loan account", isCashEvent: false, accountName: directorLoanAccount, bucket: PaymentBucket.Personal))
                .ToList();
        }

        if (!IsDirectorDrawingsCategory(component.Category))
        {
            return componentEvents;
        }

        var events = componentEvents.ToList();
        // The postings are non-cash, so the daily balance is unaffected and the distribution step,
        // which reads only cash events, skips them.
        events.AddRange(componentEvents
            .Where(e => e.Amount < 0 && e.IsCashEvent)
            .Select(e => Event(e.ScenarioId, component.Id, e.Date, Math.Abs(e.Amount), ForecastEventType.Transfer, "Director Drawings", $"{component.Name} - posted to Director Loan Account", "Director loan account", isCashEvent: false, accountName: directorLoanAccount, bucket: PaymentBucket.Personal)));
        return events;
    }

    /// <summary>
    /// An empty result turns off all director-loan postings, both here and for cross-profile
    /// transfers.
    /// </summary>
    private static string DirectorLoanAccountName(ForecastPlan plan)
    {
        return plan.CashAccounts.FirstOrDefault(account => account.AccountType == CashAccountType.DirectorLoanAccount)?.Name
               ?? plan.CashAccounts.FirstOrDefault(account => account.Name.Equals("Director Loan Account", StringComparison.OrdinalIgnoreCase))?.Name
               ?? string.Empty;
    }

    /// <summary>
    /// Without a source account name, no reserves or distributions are produced for the component.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateDistributionEvents(
        ForecastPlan plan,
        ForecastComponent component,
        IReadOnlyCollection<ForecastEvent> componentEvents)
    {
        var sourceAccount = ComponentAccountName(component);
        if (string.IsNullOrWhiteSpace(sourceAccount))
        {
            yield break;
        }

        // Each cash, non-transfer, non-starting-balance, non-zero event can produce VAT and
        // corporation tax reserves and any number of distributions.
        foreach (var sourceEvent in componentEvents.Where(e => e.IsCashEvent && e.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance && e.Amount != 0))
        {
            if (sourceEvent.Amount > 0
                && plan.ProfileType == ProfileType.Business
                && component.ReserveVatToPot
                && plan.DefaultVatRate > 0)
            {
                // A positive explicit VAT amount is used when present; otherwise the rate's share
                // of the gross receipt is reserved. At 20%, 1,200 gives 200.
                var vatAmount = sourceEvent.VatAmount > 0
                    ? sourceEvent.VatAmount
                    : Math.Round(sourceEvent.Amount * plan.DefaultVatRate / (100 + plan.DefaultVatRate), 2);
                foreach (var vatEvent in DistributionTransferPair(sourceEvent, component, sourceAccount, "VAT Pot", "VAT reserve", vatAmount))
                {
                    yield return vatEvent;
                }
            }

            if (sourceEvent.Amount > 0
                && plan.ProfileType == ProfileType.Business
                && component.ReserveTaxToPot
                && plan.CorporationTaxRate > 0)
            {
                // The tax reserve is taken on the receipt less the estimated VAT share when VAT is
                // also reserved. For example, 1,200 at 20% VAT and 25% tax gives 1,000 × 25% =
                // 250.
                var nonVatRevenue = component.ReserveVatToPot && plan.DefaultVatRate > 0
                    ? sourceEvent.Amount - Math.Round(sourceEvent.Amount * plan.DefaultVatRate / (100 + plan.DefaultVatRate), 2)
                    : sourceEvent.Amount;
                var corpTaxAmount = Math.Round(Math.Max(0m, nonVatRevenue) * plan.CorporationTaxRate / 100m, 2);
                foreach (var corpTaxEvent in DistributionTransferPair(sourceEvent, component, sourceAccount, "Corporation Tax Pot", "Corporation tax reserve", corpTaxAmount))
                {
                    yield return corpTaxEvent;
                }
            }

            // Distributions with a blank account or a value of zero or less are skipped.
            foreach (var distribution in component.Distributions.Where(d => !string.IsNullOrWhiteSpace(d.AccountName) && d.Value > 0))
            {
                // A percentage applies to the absolute event amount, while a fixed value is moved
                // in full on every occurrence.
                var distributionAmount = distribution.DistributionType == DistributionType.Percentage
                    ? Math.Round(Math.Abs(sourceEvent.Amount) * distribution.Value / 100m, 2)
                    : Math.Round(distribution.Value, 2);
                // For an outflow the distribution is capped at the outflow itself. A fixed 500
                // against a 300 payment moves 300.
                if (sourceEvent.Amount < 0)
                {
                    distributionAmount = Math.Min(distributionAmount, Math.Abs(sourceEvent.Amount));
                }

                var label = string.IsNullOrWhiteSpace(distribution.Name) ? distribution.AccountName : distribution.Name;
                // Cross-organisation targets only adjust this side. Inflows within the
                // organisation move cash with a transfer pair, and outflows credit the target with
                // a non-cash adjustment.
                var distributionEvents = distribution.TargetOrganisationId is not null
                    ? ExternalDistributionSourceAdjustment(plan, sourceEvent, component, sourceAccount, distribution, distributionAmount)
                    : sourceEvent.Amount > 0
                        ? DistributionTransferPair(sourceEvent, component, sourceAccount, distribution.AccountName, label, distributionAmount)
                        : DistributionTargetAdjustment(sourceEvent, component, distribution.AccountName, label, distributionAmount);

                foreach (var distributionEvent in distributionEvents)
                {
                    yield return distributionEvent;
                }
            }
        }
    }

    /// <summary>
    /// For each cash expense or loan repayment, credits the repayment account with the same amount
    /// as a non-cash transfer.
    /// </summary>
    private static IEnumerable<ForecastEvent> GenerateRepaymentEvents(
        ForecastComponent component,
        IReadOnlyCollection<ForecastEvent> componentEvents)
    {
        if (string.IsNullOrWhiteSpace(component.RepaymentAccountName))
        {
            yield break;
        }

        // Any distribution on the component suppresses repayment transfers, even a distribution
        // that was itself skipped for a blank account or zero value.
        if (component.Distributions.Count > 0)
        {
            yield break;
        }

        // No transfer is made when the component already pays from the repayment account.
        if (ComponentAccountName(component).Equals(component.RepaymentAccountName, StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        foreach (var sourceEvent in componentEvents.Where(e =>
                     e.Amount < 0
                     && e.IsCashEvent
                     && e.Type is ForecastEventType.Expense or ForecastEventType.LoanRepayment))
        {
            yield return Event(
                sourceEvent.ScenarioId,
                component.Id,
                sourceEvent.Date,
                Math.Abs(sourceEvent.Amount),
                ForecastEventType.Transfer,
                "Transfer",
                $"{component.Name} - repayment into {component.RepaymentAccountName}",
                "Repayment",
                accountName: component.RepaymentAccountName,
                bucket: component.Bucket,
                isCashEvent: false);
        }
    }

    /// <summary>
    /// When the repayment account opens with a negative balance, cash outflows are taken only until
    /// that balance is cleared, and later outflows are dropped. For example, -1,000 against monthly
    /// 400 expenses keeps 400, 400, 200 and then nothing.
    /// </summary>
    private static IEnumerable<ForecastEvent> ApplyRepaymentStop(
        ForecastPlan plan,
        ForecastComponent component,
        IReadOnlyCollection<ForecastEvent> componentEvents)
    {
        if (!component.StopWhenRepaymentAccountCleared || string.IsNullOrWhiteSpace(component.RepaymentAccountName))
        {
            return componentEvents;
        }

        var repaymentAccount = plan.CashAccounts.FirstOrDefault(account => account.Name.Equals(component.RepaymentAccountName, StringComparison.OrdinalIgnoreCase));
        var repaymentBalance = repaymentAccount?.OpeningBalance ?? 0m;
        // A missing account counts as zero, so both a missing account and a non-negative balance
        // leave the events unchanged.
        if (repaymentBalance >= 0)
        {
            return componentEvents;
        }

        var remainingReduction = repaymentBalance;
        var events = new List<ForecastEvent>();
        // Outflows are consumed in date order, then by description. The returned list keeps that
        // order.
        foreach (var forecastEvent in componentEvents.OrderBy(e => e.Date).ThenBy(e => e.Description))
        {
            // Inflows and types other than Expense and LoanRepayment are always kept unchanged.
            if (forecastEvent.Amount >= 0 || forecastEvent.Type is not ForecastEventType.Expense and not ForecastEventType.LoanRepayment)
            {
                events.Add(forecastEvent);
                continue;
            }

            if (remainingReduction < 0)
            {
                var requiredAmount = Math.Abs(forecastEvent.Amount);
                var availableAmount = Math.Abs(remainingReduction);
                var appliedAmount = Math.Min(requiredAmount, availableAmount);
                events.Add(CloneWithAmount(forecastEvent, -appliedAmount));
                remainingReduction += appliedAmount;
            }
        }

        return events;
    }

    /// <summary>
    /// Copies every field, including Id, and replaces the amount. The net amount is set to the new
    /// amount while the VAT amount is left as it was.
    /// </summary>
    private static ForecastEvent CloneWithAmount(ForecastEvent sourceEvent, decimal amount)
    {
        return new ForecastEvent
        {
            Id = sourceEvent.Id,
            ScenarioId = sourceEvent.ScenarioId,
            ComponentId = sourceEvent.ComponentId,
            Date = sourceEvent.Date,
            Category = sourceEvent.Category,
            Description = sourceEvent.Description,
            Amount = Math.Round(amount, 2),
            Type = sourceEvent.Type,
            IsCashEvent = sourceEvent.IsCashEvent,
            IsTaxEvent = sourceEvent.IsTaxEvent,
            Source = sourceEvent.Source,
            AccountName = sourceEvent.AccountName,
            NetAmount = Math.Round(amount, 2),
            VatAmount = sourceEvent.VatAmount,
            Bucket = sourceEvent.Bucket
        };
    }

    /// <summary>
    /// Emits a debit from the source and a matching credit to the target on the same date. Both are
    /// cash events, so the day's balance nets to zero. Nothing is emitted for a non-positive amount
    /// or when source and target are the same account in any case.
    /// </summary>
    private static IEnumerable<ForecastEvent> DistributionTransferPair(
        ForecastEvent sourceEvent,
        ForecastComponent component,
        string sourceAccount,
        string targetAccount,
        string label,
        decimal amount)
    {
        if (amount <= 0 || sourceAccount.Equals(targetAccount, StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        yield return Event(
            sourceEvent.ScenarioId,
            component.Id,
            sourceEvent.Date,
            -amount,
            ForecastEventType.Transfer,
            "Transfer",
            $"{component.Name} - transfer to {targetAccount}",
            "Distribution",
            accountName: sourceAccount,
            bucket: component.Bucket);
        yield return Event(
            sourceEvent.ScenarioId,
            component.Id,
            sourceEvent.Date,
            amount,
            ForecastEventType.Transfer,
            "Transfer",
            $"{component.Name} - {label} into {targetAccount}",
            "Distribution",
            accountName: targetAccount,
            bucket: component.Bucket);
    }

    /// <summary>
    /// The target sits in another organisation, so only this side is recorded: a cash debit for
    /// inflows, and nothing on the cash side for outflows.
    /// </summary>
    private static IEnumerable<ForecastEvent> ExternalDistributionSourceAdjustment(
        ForecastPlan plan,
        ForecastEvent sourceEvent,
        ForecastComponent component,
        string sourceAccount,
        PaymentDistribution distribution,
        decimal amount)
    {
        if (amount <= 0)
        {
            yield break;
        }

        if (sourceEvent.Amount > 0)
        {
            yield return Event(
                sourceEvent.ScenarioId,
                component.Id,
                sourceEvent.Date,
                -amount,
                ForecastEventType.Transfer,
                "Transfer",
                $"{component.Name} - transfer to {distribution.AccountName}",
                "Cross-profile distribution",
                accountName: sourceAccount,
                bucket: component.Bucket);
        }

        // Director drawings are excluded because ApplyDirectorLoanTreatment has already posted
        // them to the director loan account.
        var directorLoanAccount = DirectorLoanAccountName(plan);
        if (plan.ProfileType == ProfileType.Business
            && plan.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount
            && !IsDirectorDrawingsCategory(component.Category)
            && !string.IsNullOrWhiteSpace(directorLoanAccount))
        {
            yield return Event(
                sourceEvent.ScenarioId,
                component.Id,
                sourceEvent.Date,
                amount,
                ForecastEventType.Transfer,
                "Director Drawings",
                $"{component.Name} - cross-profile transfer posted to Director Loan Account",
                "Director loan account",
                isCashEvent: false,
                accountName: directorLoanAccount,
                bucket: PaymentBucket.Personal);
        }
    }

    /// <summary>
    /// Records a non-cash credit to the target account, so outflow distributions show against the
    /// target without moving bank cash a second time.
    /// </summary>
    private static IEnumerable<ForecastEvent> DistributionTargetAdjustment(
        ForecastEvent sourceEvent,
        ForecastComponent component,
        string targetAccount,
        string label,
        decimal amount)
    {
        // The comparison uses the event's own account name rather than the component's.
        if (amount <= 0 || sourceEvent.AccountName.Equals(targetAccount, StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        yield return Event(
            sourceEvent.ScenarioId,
            component.Id,
            sourceEvent.Date,
            amount,
            ForecastEventType.Transfer,
            "Transfer",
            $"{component.Name} - {label} into {targetAccount}",
            "Distribution",
            accountName: targetAccount,
            isCashEvent: false,
            bucket: component.Bucket);
    }

    /// <summary>
    /// Every event passes through here. Amounts are rounded to 2 places, and a blank category falls
    /// back to the type name. A zero net amount is replaced by the amount, so a net of exactly zero
    /// cannot be stored. Events default to the business bucket and to being cash events.
    /// </summary>
    private static ForecastEvent Event(
        Guid scenarioId,
        Guid componentId,
        DateOnly date,
        decimal amount,
        ForecastEventType type,
        string category,
        string description,
        string source,
        bool isTax = false,
        string accountName = "",
        decimal netAmount = 0,
        decimal vatAmount = 0,
        PaymentBucket bucket = PaymentBucket.Business,
        bool isCashEvent = true)
    {
        return new ForecastEvent
        {
            ScenarioId = scenarioId,
            ComponentId = componentId,
            Date = date,
            Amount = Math.Round(amount, 2),
            Type = type,
            Category = string.IsNullOrWhiteSpace(category) ? type.ToString() : category,
            Description = description,
            Source = source,
            IsCashEvent = isCashEvent,
            IsTaxEvent = isTax,
            AccountName = accountName,
            NetAmount = Math.Round(netAmount == 0 ? amount : netAmount, 2),
            VatAmount = Math.Round(vatAmount, 2),
            Bucket = bucket
        };
    }

    /// <summary>
    /// Dates run from the aligned start up to and including the end. A start after the end yields
    /// none.
    /// </summary>
    private static IEnumerable<DateOnly> Occurrences(
        DateOnly start,
        DateOnly end,
        Frequency frequency,
        int? preferredDay = null)
    {
        // A one-off yields its start date once, even when that date is after the end.
        if (frequency == Frequency.OneOff)
        {
            yield return start;
            yield break;
        }

        var date = AlignDate(start, preferredDay);
        while (date <= end)
        {
            yield return date;
            date = Next(date, frequency, preferredDay);
        }
    }

    /// <summary>
    /// For example, a 20 Mar start with day 15 aligns to 15 Apr, because 15 Mar would fall before
    /// the start. A preferred day of 31 in February gives the 28th or 29th.
    /// </summary>
    private static DateOnly AlignDate(DateOnly date, int? preferredDay)
    {
        if (preferredDay is null)
        {
            return date;
        }

        var day = Math.Min(preferredDay.Value, DateTime.DaysInMonth(date.Year, date.Month));
        var aligned = new DateOnly(date.Year, date.Month, day);
        return aligned < date ? Next(aligned, Frequency.Monthly, preferredDay) : aligned;
    }

    /// <summary>
    /// Frequencies not listed step one month. BiAnnually steps two years, which matches the 0.5
    /// payments per year used for staff costs.
    /// </summary>
    private static DateOnly Next(DateOnly date, Frequency frequency, int? preferredDay)
    {
        var next = frequency switch
        {
            Frequency.Daily => date.AddDays(1),
            Frequency.Weekly => date.AddDays(7),
            Frequency.Monthly => date.AddMonths(1),
            Frequency.Quarterly => date.AddMonths(3),
            Frequency.Annually => date.AddYears(1),
            Frequency.BiAnnually => date.AddYears(2),
            Frequency.EveryThreeYears => date.AddYears(3),
            Frequency.EveryFourYears => date.AddYears(4),
            Frequency.EveryFiveYears => date.AddYears(5),
            Frequency.EveryTenYears => date.AddYears(10),
            _ => date.AddMonths(1)
        };

        // Re-applying the preferred day restores a clamped month-end. Without it, 28 Feb + 1 month
        // would stay on the 28th. Daily and weekly steps keep their exact spacing.
        if (preferredDay is not null && frequency is not Frequency.Daily and not Frequency.Weekly)
        {
            var day = Math.Min(preferredDay.Value, DateTime.DaysInMonth(next.Year, next.Month));
            return new DateOnly(next.Year, next.Month, day);
        }

        return next;
    }

    /// <summary>
    /// The first override with an exactly matching date wins, and its amount is taken as absolute
    /// and rounded.
    /// </summary>
    private static decimal OccurrenceAmount(
        ForecastComponent component,
        DateOnly date,
        decimal defaultAmount)
    {
        var occurrence = component.OccurrenceOverrides.FirstOrDefault(item => item.Date == date);
        return occurrence is null ? defaultAmount : Math.Round(Math.Abs(occurrence.Amount), 2);
    }

    /// <summary>
    /// An override without an adjusted date keeps the original date.
    /// </summary>
    private static DateOnly OccurrenceDate(ForecastComponent component, DateOnly date)
    {
        return component.OccurrenceOverrides.FirstOrDefault(item => item.Date == date)?.AdjustedDate ?? date;
    }

    private static bool IsDirectorDrawingsCategory(string category)
    {
        return category.Equals("Director Drawings", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDividendDeclarationCategory(string category)
    {
        return category.Equals("Dividend Declaration", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drawings, dividend declarations and dividends are the categories left out of the corporation
    /// tax deduction.
    /// </summary>
    private static bool IsNonCorporationTaxDeductibleCategory(string category)
    {
        return IsDirectorDrawingsCategory(category)
               || IsDividendDeclarationCategory(category)
               || category.Equals("Dividends", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The sign comes only from the direction, so the sign of the input amount is ignored.
    /// </summary>
    private static decimal Signed(decimal amount, CashDirection direction)
    {
        return direction == CashDirection.In ? Math.Abs(amount) : -Math.Abs(amount);
    }

    /// <summary>
    /// Record value equality lets GroupBy treat equal start and end dates as one quarter.
    /// </summary>
    private sealed record VatQuarter(DateOnly StartDate, DateOnly EndDate);

    /// <summary>
    /// For example, with quarters starting in February, 15 Jan 2025 gives monthsFromStart 11,
    /// offset 9 and start month 11. Because 11 is later than January, the year steps back, giving 1
    /// Nov 2024 to 31 Jan 2025. An out-of-range start month is clamped to 1–12.
    /// </summary>
    private static VatQuarter VatQuarterKey(DateOnly date, int startMonth)
    {
        var normalizedStart = Math.Clamp(startMonth, 1, 12);
        var monthsFromStart = (date.Month - normalizedStart + 12) % 12;
        var quarterOffset = monthsFromStart / 3 * 3;
        var startMonthNumber = (normalizedStart - 1 + quarterOffset) % 12 + 1;
        var startYear = startMonthNumber > date.Month ? date.Year - 1 : date.Year;
        var start = new DateOnly(startYear, startMonthNumber, 1);
        return new VatQuarter(start, start.AddMonths(3).AddDays(-1));
    }

    /// <summary>
    /// Component types not listed have no account, which turns off their distributions and makes
    /// the repayment-account comparison match only an empty name.
    /// </summary>
    private static string ComponentAccountName(ForecastComponent component)
    {
        return component switch
        {
            RevenueStreamComponent revenue => revenue.AccountName,
            ExpenseStreamComponent expense => expense.AccountName,
            StaffCostComponent staff => staff.AccountName,
            LoanComponent loan => loan.AccountName,
            AssetPurchaseComponent asset => asset.AccountName,
            FundingComponent funding => funding.AccountName,
            TaxLiabilityComponent tax => tax.AccountName,
            OneOffEventComponent oneOff => oneOff.AccountName,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Always returns a non-negative VAT amount. For example, 120 inclusive at 20% gives 120 - 100
    /// = 20, and 100 exclusive gives 20.
    /// </summary>
    private static decimal CalculateVatAmount(decimal amount, decimal vatRate, bool vatApplies, bool vatInclusive)
    {
        if (!vatApplies || vatRate <= 0)
        {
            return 0m;
        }

        var absolute = Math.Abs(amount);
        return vatInclusive
            ? Math.Round(absolute - (absolute / (1 + vatRate / 100m)), 2)
            : Math.Round(absolute * vatRate / 100m, 2);
    }

    /// <summary>
    /// Monthly growth compounds once per elapsed month. Any other non-None type compounds yearly
    /// with fractional years, so 10% after six months gives 1.1^0.5 ≈ 1.0488. The calculation runs
    /// in double and is converted back to decimal.
    /// </summary>
    private static decimal GrowthFactor(GrowthType growthType, decimal percentage, int monthsElapsed)
    {
        if (percentage == 0 || growthType == GrowthType.None)
        {
            return 1m;
        }

        var units = growthType == GrowthType.Monthly ? monthsElapsed : monthsElapsed / 12d;
        return (decimal)Math.Pow((double)(1 + percentage / 100m), units);
    }
}
