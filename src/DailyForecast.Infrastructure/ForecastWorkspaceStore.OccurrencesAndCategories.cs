/*
 * Edits forecast components when one occurrence, or that occurrence and all later ones, of a
 * recurring stream is moved or re-priced, and normalises category lists and transfer targets.
 * ApplyOccurrenceAdjustment sends a single-date change to UpsertOccurrenceOverride and a
 * future-wide change to TrySplitRecurringComponent. TrySplitRecurringComponent either edits the
 * component in place or cuts the original series short and returns a cloned continuation that the
 * caller must add to the scenario. SanitiseCategories starts from profile defaults and appends
 * user categories, merging them without regard to case.
 */
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

public sealed partial class ForecastWorkspaceStore
{
    /// <summary>
    /// Keeps only ids of personal profiles other than the current organisation, dropping duplicates
    /// in first-seen order; null input gives an empty list. Example: [A, current, A, businessB]
    /// gives [A].
    /// </summary>
    private List<Guid> SanitiseTransferTargetProfileIds(IEnumerable<Guid>? targetProfileIds)
    {
        var allowedProfileIds = Organisations
            .Where(item => item.Id != Organisation.Id && item.ProfileType == ProfileType.Personal)
            .Select(item => item.Id)
            .ToHashSet();

        return (targetProfileIds ?? [])
            .Where(allowedProfileIds.Contains)
            .Distinct()
            .ToList();
    }

    private static void ApplyOccurrenceAdjustment(
        ForecastScenario scenario,
        ForecastComponent component,
        DateOnly originalDate,
        DateOnly adjustedDate,
        decimal amount,
        bool applyToFuture)
    {
        // A future-wide change splits the series only when splitting is possible. Otherwise
        // TrySplitRecurringComponent either rewrites the series from its first occurrence or falls
        // back to a single-occurrence override itself.
        if (applyToFuture)
        {
            var split = TrySplitRecurringComponent(component, originalDate, adjustedDate, amount);
            if (split is not null)
            {
                // The original component's EndDate was already cut back inside the split call, so
                // skipping this add would drop every occurrence from originalDate onwards.
                scenario.Components.Add(split);
            }

            return;
        }

        UpsertOccurrenceOverride(component, originalDate, adjustedDate, amount);
    }

    private static void UpsertOccurrenceOverride(ForecastComponent component, DateOnly date, DateOnly adjustedDate, decimal amount)
    {
        // Overrides are keyed by the scheduled date, not the adjusted one, so editing the same
        // occurrence again updates its override instead of stacking a second one.
        var existing = component.OccurrenceOverrides.FirstOrDefault(item => item.Date == date);
        if (existing is null)
        {
            // A null AdjustedDate means the occurrence stays on its scheduled date, so only the
            // amount differs.
            component.OccurrenceOverrides.Add(new ForecastOccurrenceOverride
            {
                Date = date,
                AdjustedDate = adjustedDate == date ? null : adjustedDate,
                Amount = amount,
                Notes = "Manual occurrence adjustment"
            });
            return;
        }

        existing.AdjustedDate = adjustedDate == date ? null : adjustedDate;
        existing.Amount = amount;
        existing.Notes = "Manual occurrence adjustment";
    }

    private static ForecastComponent? TrySplitRecurringComponent(
        ForecastComponent component,
        DateOnly originalDate,
        DateOnly adjustedDate,
        decimal amount)
    {
        // Only revenue and expense streams have a series to split; any other component type just
        // gets a single-occurrence override.
        if (component is not RevenueStreamComponent and not ExpenseStreamComponent)
        {
            UpsertOccurrenceOverride(component, originalDate, adjustedDate, amount);
            return null;
        }

        // An edit at or before the start rewrites the whole series. Example: a series starting 1
        // Mar, edited from 1 Mar to 5 Mar, now starts 5 Mar with payment day 5 and the new amount,
        // and no continuation is made.
        if (originalDate <= component.StartDate)
        {
            SetComponentAmount(component, amount);
            component.StartDate = adjustedDate;
            SetComponentPaymentDay(component, adjustedDate.Day);
            return null;
        }

        // A date past the series end cannot start a continuation, so it is recorded as an override
        // only.
        if (component.EndDate is { } existingEndDate && originalDate > existingEndDate)
        {
            UpsertOccurrenceOverride(component, originalDate, adjustedDate, amount);
            return null;
        }

        // The old end date must be read before truncation. Example: a monthly series from 1 Jan
        // with no end, edited at 1 Apr to 3 Apr, ends 31 Mar, and the continuation runs from 3 Apr
        // with no end and payment day 3.
        var continuationEndDate = component.EndDate;
        component.EndDate = originalDate.AddDays(-1);

        // The continuation copies the stream's settings but takes the new amount, start and
        // payment day. StartingBalance is 0 so the opening balance is not counted twice. Tags and
        // distributions go into new lists so later edits to one series leave the other alone.
        // Occurrence overrides of the original are not copied.
        return component switch
        {
            RevenueStreamComponent revenue => new RevenueStreamComponent
            {
                Name = $"{revenue.Name} from {adjustedDate:dd MMM yyyy}",
                Description = revenue.Description,
                Category = revenue.Category,
                Tags = revenue.Tags.ToList(),
                StartDate = adjustedDate,
                EndDate = continuationEndDate,
                StartingBalance = 0m,
                Bucket = revenue.Bucket,
                ReserveVatToPot = revenue.ReserveVatToPot,
                ReserveTaxToPot = revenue.ReserveTaxToPot,
                Distributions = CloneDistributions(revenue.Distributions),
                Enabled = revenue.Enabled,
                VatTreatment = revenue.VatTreatment,
                Notes = revenue.Notes,
                AccountName = revenue.AccountName,
                Amount = amount,
                Frequency = revenue.Frequency,
                InvoiceTiming = revenue.InvoiceTiming,
                PaymentTermsDays = revenue.PaymentTermsDays,
                PaymentDayOfMonth = adjustedDate.Day,
                GrowthType = revenue.GrowthType,
                GrowthPercentage = revenue.GrowthPercentage,
                VatRate = revenue.VatRate,
                DebtorDelayDays = revenue.DebtorDelayDays,
                ProbabilityPercentage = revenue.ProbabilityPercentage
            },
            ExpenseStreamComponent expense => new ExpenseStreamComponent
            {
                Name = $"{expense.Name} from {adjustedDate:dd MMM yyyy}",
                Description = expense.Description,
                Category = expense.Category,
                Tags = expense.Tags.ToList(),
                StartDate = adjustedDate,
                EndDate = continuationEndDate,
                StartingBalance = 0m,
                Bucket = expense.Bucket,
                ReserveVatToPot = expense.ReserveVatToPot,
                ReserveTaxToPot = expense.ReserveTaxToPot,
                RepaymentAccountName = expense.RepaymentAccountName,
                StopWhenRepaymentAccountCleared = expense.StopWhenRepaymentAccountCleared,
                Distributions = CloneDistributions(expense.Distributions),
                Enabled = expense.Enabled,
                VatTreatment = expense.VatTreatment,
                Notes = expense.Notes,
                AccountName = expense.AccountName,
                Amount = amount,
                Frequency = expense.Frequency,
                PaymentTiming = expense.PaymentTiming,
                PaymentDayOfMonth = adjustedDate.Day,
                VatRate = expense.VatRate,
                InflationPercentage = expense.InflationPercentage,
                SupplierPaymentTermsDays = expense.SupplierPaymentTermsDays
            },
            _ => throw new InvalidOperationException("Unsupported recurring component type.")
        };
    }

    /// <summary>
    /// Components of any other type are left unchanged.
    /// </summary>
    private static void SetComponentPaymentDay(ForecastComponent component, int day)
    {
        switch (component)
        {
            case RevenueStreamComponent revenue:
                revenue.PaymentDayOfMonth = day;
                break;
            case ExpenseStreamComponent expense:
                expense.PaymentDayOfMonth = day;
                break;
        }
    }

    /// <summary>
    /// Unlike the payment-day setter, this also covers one-off events, and it ignores any other
    /// type.
    /// </summary>
    private static void SetComponentAmount(ForecastComponent component, decimal amount)
    {
        switch (component)
        {
            case RevenueStreamComponent revenue:
                revenue.Amount = amount;
                break;
            case ExpenseStreamComponent expense:
                expense.Amount = amount;
                break;
            case OneOffEventComponent oneOff:
                oneOff.Amount = amount;
                break;
        }
    }

    /// <summary>
    /// Each copy keeps the source distribution's Id and targets, so the new list is separate while
    /// its entries mirror the originals.
    /// </summary>
    private static List<PaymentDistribution> CloneDistributions(IEnumerable<PaymentDistribution> distributions)
    {
        return distributions
            .Select(distribution => new PaymentDistribution
            {
                Id = distribution.Id,
                Name = distribution.Name,
                AccountName = distribution.AccountName,
                TargetOrganisationId = distribution.TargetOrganisationId,
                TargetAccountId = distribution.TargetAccountId,
                TargetScenarioId = distribution.TargetScenarioId,
                CascadeToTargetScenarioClones = distribution.CascadeToTargetScenarioClones,
                DistributionType = distribution.DistributionType,
                Value = distribution.Value
            })
            .ToList();
    }

    /// <summary>
    /// Defaults come first, then custom entries in input order, trimmed, skipping blanks and any
    /// entry that matches a default or an earlier entry when case is ignored. Example: personal
    /// with [" salary", "Gym", "gym"] adds only "Gym".
    /// </summary>
    private static List<string> SanitiseCategories(IEnumerable<string> existing, ProfileType profileType)
    {
        var result = profileType == ProfileType.Personal ? PersonalDefaultCategories() : BusinessDefaultCategories();
        foreach (var category in existing ?? [])
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                continue;
            }

            if (result.All(item => !item.Equals(category.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(category.Trim());
            }
        }

        return result;
    }

    private static List<string> BusinessDefaultCategories()
    {
        // Copies the default list of a fresh OrganisationSettings so that appending custom
        // categories leaves the settings object unchanged.
        return [.. new OrganisationSettings().Categories];
    }

    private static List<string> PersonalDefaultCategories()
    {
        // A new list is built on each call because SanitiseCategories appends to the list it gets.
        return
        [
            "Salary",
            "Bonus",
            "Benefits",
            "Interest",
            "Dividends",
            "Other Income",
            "Mortgage",
            "Rent",
            "Council Tax",
            "Utilities",
            "Insurance",
            "Broadband",
            "Mobile Phone",
            "Food",
            "Groceries",
            "Eating Out",
            "Entertainment",
            "Subscriptions",
            "Lottery",
            "Travel",
            "Fuel",
            "Vehicle",
            "Clothing",
            "Health",
            "Dental",
            "Childcare",
            "Education",
            "Gifts",
            "Holidays",
            "Savings",
            "Pension",
            "Investments",
            "Credit Card",
            "Loan Repayment",
            "Bank Fees",
            "Cash Withdrawal",
            "Charity",
            "Pet Care",
            "Home Maintenance",
            "Sundry"
        ];
    }

    /// <summary>
    /// As a record, two signatures are equal when all seven values match, so components can be
    /// compared by content instead of by reference.
    /// </summary>
    private sealed record ComponentSignature(
        ForecastComponentType Type,
        string Name,
        string Category,
        DateOnly StartDate,
        DateOnly? EndDate,
        string AccountName,
        decimal Amount)
    {
        public static ComponentSignature From(ForecastComponent component) => new(
            component.ComponentType,
            component.Name,
            component.Category,
            component.StartDate,
            component.EndDate,
            ForecastWorkspaceStore.ComponentAccountName(component),
            ForecastWorkspaceStore.ComponentRawAmount(component));
    }

    /// <summary>
    /// Only scenarios other than the active one count as editable.
    /// </summary>
    private bool IsEditableScenario(ForecastScenario scenario) => scenario.Id != ActiveScenarioId;
}
