/*
 * Manages the organisations and forecast plans held in the workspace, along with audit entries and
 * the removal of duplicate one-off components. Deleting a plan or organisation removes it from the
 * in-memory lists and the repositories, together with the scenarios and results stored under each
 * affected plan. Switching the active organisation reloads its audit entries and plans, then
 * activates the oldest plan. Activating a plan reloads its scenarios and results from the
 * repositories, creating a baseline scenario when none exist. Recalculating a scenario first drops
 * repeated one-off events, then stores the scenario and its result and synchronises cross-profile
 * transfers.
 */
using System.Globalization;
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Engine;
using MongoDB.Bson;
using MongoDB.Driver;

namespace DailyForecast.Infrastructure;

public sealed partial class ForecastWorkspaceStore
{
	public async Task DeletePlanAsync(Guid planId)
	{
		// When at most one plan is loaded, a replacement plan built from the organisation's
		// settings is added and stored before the lookup, so deleting the last plan still leaves
		// one plan behind.
		if (Plans.Count <= 1)
		{
			ForecastPlan replacement = new ForecastPlan
			{
				OrganisationId = Organisation.Id,
				Name = "New Daily Forecast",
				Description = "Replacement plan created after deleting the previous base plan.",
				StartDate = DateOnly.FromDateTime(DateTime.Today),
				EndDate = DateOnly.FromDateTime(DateTime.Today).AddYears(1),
				CurrencyCode = Organisation.CurrencyCode,
				OpeningBankBalance = 0m,
				ProfileType = Organisation.ProfileType,
				DefaultVatRate = Organisation.Settings.DefaultVatRate,
				CorporationTaxRate = Organisation.Settings.CorporationTaxRate,
				VatQuarterStartMonth = Organisation.Settings.VatQuarterStartMonth,
				AutomaticallyDeductVatPayments = Organisation.Settings.AutomaticallyDeductVatPayments,
				VatPaymentMonthsAfterQuarterEnd = Organisation.Settings.VatPaymentMonthsAfterQuarterEnd,
				VatPaymentDayOfMonth = Organisation.Settings.VatPaymentDayOfMonth,
				FinancialYearStartMonth = Organisation.Settings.FinancialYearStartMonth,
				FinancialYearStartDay = Organisation.Settings.FinancialYearStartDay,
				AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount
			};
			Plans.Add(replacement);
			await _plans.UpsertAsync(replacement);
		}
		DeduplicatePlans();
		ForecastPlan plan = Plans.FirstOrDefault((ForecastPlan p) => p.Id == planId);
		// Stops when the id is not loaded, or when only one plan remains and it is not the active
		// plan.
		if (plan == null || (Plans.Count <= 1 && Plan.Id != planId))
		{
			return;
		}
		Plans.Remove(plan);
		await _plans.DeleteAsync(planId);
		ScenarioCounts.Remove(planId);
		// Scenarios and results are matched on plan id alone, so archived scenarios are deleted as
		// well.
		List<ForecastScenario> scenarios = await _scenarios.GetAsync((ForecastScenario scenario) => scenario.ForecastPlanId == planId);
		foreach (ForecastScenario scenario in scenarios)
		{
			await _scenarios.DeleteAsync(scenario.Id);
		}
		List<ForecastResult> results = await _results.GetAsync((ForecastResult result) => result.ForecastPlanId == planId);
		foreach (ForecastResult result in results)
		{
			await _results.DeleteAsync(result.Id);
		}
		// Plans[0] exists here because the guard above returned whenever only one plan was left.
		// For example, deleting A from [A] adds replacement R, giving [A, R], then [R], so R
		// becomes active and gets a new baseline.
		if (Plan.Id == planId)
		{
			Plan = Plans[0];
			Scenarios.Clear();
			Results.Clear();
			// Only non-archived scenarios of the newly active plan are loaded.
			List<ForecastScenario> planScenarios = DistinctById(await _scenarios.GetAsync((ForecastScenario scenario) => scenario.ForecastPlanId == Plan.Id && scenario.ArchivedAt == null));
			if (planScenarios.Count > 0)
			{
				Scenarios.AddRange(planScenarios);
				foreach (ForecastResult planResult in await _results.GetAsync((ForecastResult result) => result.ForecastPlanId == Plan.Id))
				{
					Results[planResult.ScenarioId] = planResult;
				}
				await RecalculateMissingResultsAsync();
				EnsureActiveScenario();
				return;
			}
			// The new plan has no live scenarios, so a baseline seeded with the main bank opening
			// balance is made active, stored, and calculated straight away.
			ForecastScenario baseline = new ForecastScenario
			{
				OrganisationId = Organisation.Id,
				ForecastPlanId = Plan.Id,
				Name = "Base Forecast",
				Description = "Baseline for selected plan.",
				IsBaseline = true,
				StartDate = Plan.StartDate,
				EndDate = Plan.EndDate,
				OpeningBankBalance = MainBankOpeningBalance()
			};
			Scenarios.Add(baseline);
			SetActiveScenario(baseline.Id);
			await _scenarios.UpsertAsync(baseline);
			Results[baseline.Id] = await CalculateAsync(Plan, baseline);
			await _results.UpsertAsync(Results[baseline.Id]);
		}
	}

	public async Task SetActivePlanAsync(Guid planId)
	{
		DeduplicatePlans();
		ForecastPlan plan = Plans.FirstOrDefault((ForecastPlan p) => p.Id == planId);
		// Reactivating the current plan is a no-op, so scenarios and results are not reloaded in
		// that case.
		if (plan == null || Plan.Id == planId)
		{
			return;
		}
		Plan = plan;
		// Each time a plan becomes active, its opening balance and cash accounts are refreshed
		// from the organisation.
		Plan.OpeningBankBalance = MainBankOpeningBalance();
		Plan.CashAccounts = Organisation.Settings.CashAccounts;
		Scenarios.Clear();
		Results.Clear();
		Scenarios.AddRange(DistinctById(await _scenarios.GetAsync((ForecastScenario scenario) => scenario.ForecastPlanId == Plan.Id && scenario.ArchivedAt == null)));
		// The count is recorded again after the baseline is added, so ScenarioCounts never keeps
		// zero for a plan that has just been given a baseline.
		ScenarioCounts[Plan.Id] = Scenarios.Count;
		SyncScenarioOpeningBalances();
		if (Scenarios.Count == 0)
		{
			ForecastScenario baseline = new ForecastScenario
			{
				OrganisationId = Organisation.Id,
				ForecastPlanId = Plan.Id,
				Name = "Base Forecast",
				Description = "Baseline for active plan.",
				IsBaseline = true,
				StartDate = Plan.StartDate,
				EndDate = Plan.EndDate,
				OpeningBankBalance = MainBankOpeningBalance()
			};
			// The scenario list holds the instance returned by the repository rather than the
			// local object.
			Scenarios.Add(await _scenarios.UpsertAsync(baseline));
			ScenarioCounts[Plan.Id] = Scenarios.Count;
		}
		// Results are keyed by scenario id, so when several stored results share a scenario, the
		// last one read replaces the earlier ones.
		foreach (ForecastResult result in await _results.GetAsync((ForecastResult result) => result.ForecastPlanId == Plan.Id))
		{
			Results[result.ScenarioId] = result;
		}
		// Runs only after stored results have been loaded into Results and a scenario is
		// guaranteed to exist.
		await RecalculateMissingResultsAsync();
		EnsureActiveScenario();
	}

	public async Task CreateOrganisationAsync(string name, string currencyCode, string countryCode, ProfileType profileType = ProfileType.Business)
	{
		// Codes are trimmed and upper-cased, for example " gbp " becomes "GBP"; the new
		// organisation then becomes active.
		Organisation organisation = new Organisation
		{
			Name = name.Trim(),
			CurrencyCode = currencyCode.Trim().ToUpperInvariant(),
			CountryCode = countryCode.Trim().ToUpperInvariant(),
			ProfileType = profileType,
			Settings = CreateSettingsForProfile(profileType)
		};
		Organisations.Add(await _organisations.UpsertAsync(organisation));
		await SetActiveOrganisationAsync(organisation.Id);
	}

	public async Task UpdateOrganisationAsync(Guid organisationId, string name, string currencyCode, string countryCode)
	{

		// First throws when the id is not among the loaded organisations. The in-memory instance
		// is changed in place before it is stored.
		Organisation organisation = Organisations.First((Organisation item) => item.Id == organisationId);
		organisation.Name = name.Trim();
		organisation.CurrencyCode = currencyCode.Trim().ToUpperInvariant();
		organisation.CountryCode = countryCode.Trim().ToUpperInvariant();
		await _organisations.UpsertAsync(organisation);
		if (Organisation.Id == organisationId)
		{
			Organisation = organisation;
		}
	}

	public async Task DeleteOrganisationAsync(Guid organisationId)
	{
		// The last remaining organisation can never be deleted.
		if (Organisations.Count <= 1)
		{
			return;
		}
		Organisations.RemoveAll((Organisation item) => item.Id == organisationId);
		await _organisations.DeleteAsync(organisationId);
		// Plans are matched on organisation id alone, so archived plans and their scenarios and
		// results are removed too.
		List<ForecastPlan> plans = await _plans.GetAsync((ForecastPlan plan) => plan.OrganisationId == organisationId);
		foreach (ForecastPlan plan in plans)
		{
			await _plans.DeleteAsync(plan.Id);
			List<ForecastScenario> scenarios = await _scenarios.GetAsync((ForecastScenario scenario) => scenario.ForecastPlanId == plan.Id);
			foreach (ForecastScenario scenario in scenarios)
			{
				await _scenarios.DeleteAsync(scenario.Id);
			}
			List<ForecastResult> results = await _results.GetAsync((ForecastResult result) => result.ForecastPlanId == plan.Id);
			foreach (ForecastResult result in results)
			{
				await _results.DeleteAsync(result.Id);
			}
		}
		if (Organisation.Id == organisationId)
		{
			// When the active organisation has been deleted, activation moves to the first one
			// still loaded.
			await SetActiveOrganisationAsync(Organisations[0].Id);
		}
	}

	public async Task SetActiveOrganisationAsync(Guid organisationId)
	{
		// The order matters: the organisation must be set before its defaults are applied and
		// before audit entries and plans are filtered by its id.
		Organisation = Organisations.First((Organisation item) => item.Id == organisationId);
		EnsureOrganisationDefaults();
		await RefreshAuditEntriesAsync();
		Plans.Clear();
		Plans.AddRange(DistinctById(await _plans.GetAsync((ForecastPlan plan) => plan.OrganisationId == Organisation.Id && !plan.IsArchived)));
		DeduplicatePlans();
		await RefreshScenarioCountsAsync();
		// With no live plans, a default one-year plan is created and the method returns without
		// restoring the last active scenario.
		if (Plans.Count == 0)
		{
			DateOnly today = DateOnly.FromDateTime(DateTime.Today);
			DateOnly nextYear = DateOnly.FromDateTime(DateTime.Today).AddYears(1);
			await CreatePlanAsync("Daily Cash Forecast", "Default forecast plan.", today, nextYear, 0m, Organisation.Settings.DefaultVatRate, Organisation.Settings.CorporationTaxRate);
			return;
		}
		// The earliest-created plan becomes active. The remembered scenario is only reselected if
		// it is among that plan's loaded scenarios.
		await SetActivePlanAsync(Plans.OrderBy((ForecastPlan plan) => plan.CreatedAt).First().Id);
		Guid lastScenarioId;
		if (Organisation.Settings.LastActiveScenarioId.HasValue)
		{
			lastScenarioId = Organisation.Settings.LastActiveScenarioId.GetValueOrDefault();
			if (Scenarios.Any((ForecastScenario scenario) => scenario.Id == lastScenarioId))
			{
				SetActiveScenario(lastScenarioId);
			}
		}
	}

	private async Task RecalculateScenarioAsync(ForecastScenario scenario)
	{
		// Repeated one-off events are dropped before calculation, so they are never counted twice.
		RemoveDuplicateOneOffComponents(scenario);
		// Status stays Dirty if CalculateAsync throws, which marks the scenario as not
		// calculated.
		scenario.RecalculationStatus = RecalculationStatus.Dirty;
		Results[scenario.Id] = await CalculateAsync(Plan, scenario);
		// The scenario is stored before its result, and transfer synchronisation runs last, using
		// the freshly stored result.
		scenario.RecalculationStatus = RecalculationStatus.Clean;
		scenario.LastCalculatedAt = Results[scenario.Id].CalculatedAt;
		await _scenarios.UpsertAsync(scenario);
		await _results.UpsertAsync(Results[scenario.Id]);
		await SynchroniseCrossProfileTransfersAsync(scenario, Results[scenario.Id]);
	}

	private async Task RefreshAuditEntriesAsync()
	{
		// The list is cleared first, so it is left empty when there is no audit repository;
		// archived entries are excluded.
		AuditEntries.Clear();
		if (_auditEntries == null)
		{
			return;
		}
		AuditEntries.AddRange(await _auditEntries.GetAsync((AuditEntry entry) => entry.OrganisationId == Organisation.Id && entry.ArchivedAt == null));
	}

	private async Task AppendAuditEntryAsync(ForecastScenario scenario, ForecastComponent component, string action, string note)
	{
		if (_auditEntries == null)
		{
			return;
		}
		// The amount is signed, and the date comes from the event date for one-off events or the
		// start date for all other components.
		AuditEntry entry = new AuditEntry
		{
			OrganisationId = Organisation.Id,
			ForecastPlanId = Plan.Id,
			ScenarioId = scenario.Id,
			ComponentId = component.Id,
			ActivityDate = ComponentActivityDate(component),
			RecordedAt = DateTime.UtcNow,
			Action = action,
			ScenarioName = scenario.Name,
			ScenarioDescription = scenario.Description,
			Description = component.Name,
			AccountName = ComponentAccountName(component),
			EventType = EventTypeForComponent(component),
			Category = component.Category,
			Bucket = component.Bucket,
			Amount = SignedComponentAmount(component),
			Note = note,
			IsCrossProfile = IsCrossProfileComponent(component)
		};
		AuditEntries.Add(await _auditEntries.UpsertAsync(entry));
	}

	private static void RemoveDuplicateOneOffComponents(ForecastScenario scenario)
	{
		// Keeps the first occurrence and skips any later component that matches a kept one. For
		// example, [A, B, A'] where A' matches A becomes [A, B]. The list is only rewritten when
		// something was skipped.
		List<ForecastComponent> cleaned = new List<ForecastComponent>();
		bool removed = false;
		foreach (ForecastComponent component in scenario.Components)
		{
			if (cleaned.Any((ForecastComponent existing) => IsDuplicateOneOffComponent(existing, component)))
			{
				removed = true;
				continue;
			}
			cleaned.Add(component);
		}
		if (removed)
		{
			scenario.Components.Clear();
			scenario.Components.AddRange(cleaned);
		}
	}

	private static bool IsDuplicateOneOffComponent(ForecastComponent existing, ForecastComponent candidate)
	{
		// Only pairs of one-off events can be duplicates. Cross-profile events, and events with a
		// distribution to another organisation, are always kept.
		if (existing is not OneOffEventComponent oneOff || candidate is not OneOffEventComponent other)
		{
			return false;
		}
		if (IsCrossProfileComponent(oneOff) || IsCrossProfileComponent(other) || HasExternalDistribution(oneOff) || HasExternalDistribution(other))
		{
			return false;
		}
		// Names, categories and account names are compared trimmed and case-insensitively, and
		// amounts are compared after rounding to pennies.
		return SameText(oneOff.Name, other.Name) && SameText(oneOff.Category, other.Category) && SameText(oneOff.AccountName, other.AccountName) && oneOff.EventDate == other.EventDate && oneOff.CashDirection == other.CashDirection && MoneyEquals(oneOff.Amount, other.Amount) && SameDistributions(oneOff.Distributions, other.Distributions);
	}

	private static bool SameDistributions(IReadOnlyCollection<PaymentDistribution> left, IReadOnlyCollection<PaymentDistribution> right)
	{
		// Sorting the signatures makes the comparison independent of order while still counting
		// repeats, so [x, y] matches [y, x] but not [x, x].
		if (left.Count != right.Count)
		{
			return false;
		}
		string[] leftSignatures = left.Select(DistributionSignature).OrderBy((string signature) => signature, StringComparer.Ordinal).ToArray();
		string[] rightSignatures = right.Select(DistributionSignature).OrderBy((string signature) => signature, StringComparer.Ordinal).ToArray();
		return leftSignatures.SequenceEqual(rightSignatures, StringComparer.Ordinal);
	}

	private static string DistributionSignature(PaymentDistribution distribution)
	{
		// Ids are written as 32 hex digits without hyphens, or as empty when absent, and the value
		// is rounded away from zero, so 10.005 is written as "10.01".
		return string.Join("|", distribution.Name.Trim().ToUpperInvariant(), distribution.AccountName.Trim().ToUpperInvariant(), (distribution.TargetOrganisationId?.ToString("N")) ?? string.Empty, (distribution.TargetAccountId?.ToString("N")) ?? string.Empty, (distribution.TargetScenarioId?.ToString("N")) ?? string.Empty, distribution.CascadeToTargetScenarioClones ? "1" : "0", distribution.DistributionType.ToString(), decimal.Round(distribution.Value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture));
	}

	private static bool SameText(string left, string right)
	{
		return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	private static bool MoneyEquals(decimal left, decimal right)
	{
		// Values are rounded to two places away from zero before comparing, so 1.004 equals 1.00
		// but 1.005 rounds to 1.01 and does not.
		return decimal.Round(left, 2, MidpointRounding.AwayFromZero) == decimal.Round(right, 2, MidpointRounding.AwayFromZero);
	}

	private static DateOnly ComponentActivityDate(ForecastComponent component)
	{
		if (component is not OneOffEventComponent oneOff)
		{
			return component.StartDate;
		}
		return oneOff.EventDate;
	}

	private static decimal SignedComponentAmount(ForecastComponent component)
	{
		decimal amount = ComponentRawAmount(component);
		// Revenue, funding and incoming one-off events are positive. Every other component is
		// negative, for example an outgoing one-off of 250 becomes -250.
		return component switch
		{
			RevenueStreamComponent => amount, 
			FundingComponent => amount, 
			OneOffEventComponent oneOff => (oneOff.CashDirection != CashDirection.In) ? (-amount) : amount, 
			_ => -amount, 
		};
	}

	private static ForecastEventType EventTypeForComponent(ForecastComponent component)
	{
		// A one-off event with any direction other than In counts as an expense, and types not
		// listed here also default to expense.
		return component switch
		{
			RevenueStreamComponent => ForecastEventType.Income, 
			ExpenseStreamComponent => ForecastEventType.Expense, 
			OneOffEventComponent oneOff => (oneOff.CashDirection != CashDirection.In) ? ForecastEventType.Expense : ForecastEventType.Income, 
			FundingComponent => ForecastEventType.Funding, 
			AssetPurchaseComponent => ForecastEventType.AssetPurchase, 
			LoanComponent => ForecastEventType.LoanRepayment, 
			TaxLiabilityComponent => ForecastEventType.Tax, 
			StaffCostComponent => ForecastEventType.Expense, 
			_ => ForecastEventType.Expense, 
		};
	}

	private static bool IsCrossProfileComponent(ForecastComponent component)
	{
		// Either tag marks a component as cross-profile, and tags are compared case-insensitively.
		return component.Tags.Contains("cross-profile-transfer", StringComparer.OrdinalIgnoreCase) || component.Tags.Contains("cross-profile-user-managed", StringComparer.OrdinalIgnoreCase);
	}

	private static bool HasExternalDistribution(ForecastComponent component)
	{
		// True when any distribution names a target organisation.
		return component.Distributions.Any((PaymentDistribution distribution) => distribution.TargetOrganisationId.HasValue);
	}
}
