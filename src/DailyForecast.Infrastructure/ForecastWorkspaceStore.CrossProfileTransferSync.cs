/*
 * Pushes one profile's distribution payments into the forecasts of other profiles. Qualifying
 * distributions are gathered from the source scenario, and then each other profile is visited in
 * turn. Its non-archived plans and scenarios are loaded, earlier generated copies from this source
 * scenario are stripped, and each matching payment event in the source result is added again as a
 * dated one-off deposit. A matching Director Loan Account entry may be added beside it. The tags
 * written on each copy are how later runs find and replace it. Each scenario that was touched is
 * then recalculated through the engine and saved with its new result.
 */
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;
using DailyForecast.Application;
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

public sealed partial class ForecastWorkspaceStore
{
    /// <summary>
    /// Copies each cross-profile distribution payment in the source result into the chosen scenarios
    /// of every other allowed profile, then recalculates and saves only the target scenarios that
    /// changed.
    /// </summary>
    public async Task SynchroniseCrossProfileTransfersAsync(
        ForecastScenario sourceScenario,
        ForecastResult sourceResult)
    {
        // Only distributions that point at a different, allowed profile qualify; a transfer linked
        // back to this profile is dropped here.
        var sourceEntries = sourceScenario.Components
            .SelectMany(component => component.Distributions.Select(distribution => (component, distribution)))
            .Where(entry =>
                entry.distribution.TargetOrganisationId.HasValue &&
                entry.distribution.TargetOrganisationId != Organisation.Id &&
                IsCrossProfileTransferAllowed(Organisation.Id, entry.distribution.TargetOrganisationId.Value))
            .ToList();

        // Every other profile is visited, not just those named by a distribution. A profile that
        // no longer receives anything still has its old copies removed and is recalculated.
        var targetOrganisationIds = Organisations
            .Where(candidate => candidate.Id != Organisation.Id)
            .Select(candidate => candidate.Id)
            .ToList();

        // This prefix is stamped on every generated copy and is used again in the clean-up loop.
        // Copies made from other scenarios of this profile carry a different prefix, so they
        // survive.
        var sourceTagPrefix = CrossProfileTagPrefix(Organisation.Id, sourceScenario.Id);

        foreach (var targetOrganisationId in targetOrganisationIds)
        {
            // This is the profile object whose settings supply the cash accounts and the
            // director-loan rule used below.
            var targetOrganisation = Organisations.FirstOrDefault(candidate => candidate.Id == targetOrganisationId);
            if (targetOrganisation is null)
            {
                continue;
            }

            // Only non-archived plans of the target profile count. A profile with none is skipped
            // entirely, including the clean-up of its old copies.
            var targetPlans = (await _plans.GetAsync(
                    plan => plan.OrganisationId == targetOrganisationId && !plan.IsArchived))
                .OrderBy(plan => plan.UpdatedAt)
                .ToList();
            if (targetPlans.Count == 0)
            {
                continue;
            }

            var targetPlanIds = targetPlans.Select(plan => plan.Id).ToHashSet();
            // ToDictionary throws on a duplicate plan id. The map lets each changed scenario find
            // its plan again at save time.
            var targetPlanById = targetPlans.ToDictionary(plan => plan.Id);

            // The scenarios are ordered baseline first, then by oldest update. This list is handed
            // to the scenario-resolving and clone helpers, and it also sets the order in which
            // changed scenarios are recalculated and saved.
            var targetScenarios = (await _scenarios.GetAsync(
                    item => targetPlanIds.Contains(item.ForecastPlanId) && item.ArchivedAt == null))
                .OrderByDescending(item => item.IsBaseline)
                .ThenBy(item => item.UpdatedAt)
                .ToList();
            // This collects ids from both the clean-up and the copy steps. Only these scenarios
            // are recalculated and upserted at the end.
            var changedScenarioIds = new HashSet<Guid>();

            foreach (var targetScenario in targetScenarios)
            {
                // Clears every generated component tagged as coming from this source scenario before
                // copying again, so each target scenario ends up holding only this run's transfers
                // from it, beside those other scenarios of this profile copied.
                if (targetScenario.Components.RemoveAll(component =>
                        IsGeneratedCrossProfileTransfer(component) &&
                        component.Tags.Any(tag => tag.StartsWith(sourceTagPrefix, StringComparison.OrdinalIgnoreCase))) > 0)
                {
                    // A removal alone marks the scenario as changed. A scenario whose transfers
                    // have all disappeared is therefore still recalculated and saved.
                    changedScenarioIds.Add(targetScenario.Id);
                }
            }

            // Only distributions aimed at the profile being visited are copied here.
            foreach (var entry in sourceEntries.Where(entry => entry.distribution.TargetOrganisationId == targetOrganisationId))
            {
                // The distribution's target account is found by id, then by name; if neither exists
                // or the chosen one is inactive, this payment is not copied.
                var targetAccount = targetOrganisation.Settings.CashAccounts.FirstOrDefault(account =>
                        account.Id == entry.distribution.TargetAccountId) ??
                    targetOrganisation.Settings.CashAccounts.FirstOrDefault(account =>
                        account.Name.Equals(entry.distribution.AccountName, StringComparison.OrdinalIgnoreCase));
                if (targetAccount is null || targetAccount.IsActive == false)
                {
                    continue;
                }

                // An explicit target scenario must be among the non-archived scenarios just
                // loaded. If it is absent, the payment is skipped rather than passed to the
                // resolver.
                var targetScenario = entry.distribution.TargetScenarioId.HasValue
                    ? targetScenarios.FirstOrDefault(item => item.Id == entry.distribution.TargetScenarioId.Value)
                    : ResolveCrossProfileTargetScenario(sourceScenario, targetScenarios);
                if (targetScenario is null)
                {
                    continue;
                }

                // With cascading on, the chosen scenario comes first and its clone descendants
                // follow. Each one receives its own copies.
                var destinationScenarios = entry.distribution.CascadeToTargetScenarioClones
                    ? new[] { targetScenario }.Concat(CloneDescendantsOf(targetScenario, targetScenarios)).ToList()
                    : new List<ForecastScenario> { targetScenario };

                // The source events come only from this component, are cash events on the
                // component's own account, and are neither transfers nor starting balances. This
                // means the copies mirror the component's own movements.
                foreach (var destination in destinationScenarios)
                {
                    var sourceAccountName = ComponentAccountName(entry.component);
                    var sourceEvents = sourceResult.Events
                        .Where(sourceEvent => sourceEvent.ComponentId == entry.component.Id &&
                                              sourceEvent.IsCashEvent &&
                                              sourceEvent.Type is not ForecastEventType.Transfer and not ForecastEventType.StartingBalance &&
                                              sourceEvent.AccountName.Equals(sourceAccountName, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // A component with no matching events adds nothing to this destination. Any
                    // removal above still stands.
                    if (sourceEvents.Count == 0)
                    {
                        continue;
                    }

                    // Replace any stale clone so the recipient saves see current data.
                    if (destination.Components.RemoveAll(component =>
                            IsGeneratedCrossProfileTransfer(component) &&
                            HasCrossProfileSourcePair(component, entry.component.Id, entry.distribution.Id)) > 0)
                    {
                        // Removing the stale clones counts as a change even if no new copy is
                        // added afterwards.
                        changedScenarioIds.Add(destination.Id);
                    }

                    foreach (var sourceEvent in sourceEvents)
                    {
                        // At most one copy is made per date for each component and distribution
                        // pair. For example, two source events of 100 and 50 on the same day yield
                        // only the first, worth 100. The director-loan entry carries the same
                        // pair, so it also counts as an existing copy.
                        if (destination.Components.Any(component => component is OneOffEventComponent oneOff &&
                                                                   oneOff.EventDate == sourceEvent.Date &&
                                                                   HasCrossProfileSourcePair(component, entry.component.Id, entry.distribution.Id)))
                        {
                            continue;
                        }

                        // Payments that come to zero or less are dropped; what is copied always
                        // arrives in the target as a deposit, whether the source received or paid it.
                        var distributedAmount = DistributionAmount(entry.distribution, sourceEvent.Amount);
                        if (distributedAmount <= decimal.Zero)
                        {
                            continue;
                        }

                        // The name is kept, and the category falls back to "Transfer" when it is
                        // blank. The four tags allow the prefix clean-up and the pair checks above
                        // to find this copy on later runs.
                        destination.Components.Add(new OneOffEventComponent
                        {
                            Name = entry.component.Name,
                            Description = $"{entry.component.Name} from {Organisation.Name}",
                            Category = string.IsNullOrWhiteSpace(entry.component.Category) ? "Transfer" : entry.component.Category,
                            StartDate = sourceEvent.Date,
                            EventDate = sourceEvent.Date,
                            Amount = distributedAmount,
                            CashDirection = CashDirection.In,
                            AccountName = targetAccount.Name,
                            Bucket = PaymentBucket.Personal,
                            Tags =
                            [
                                sourceTagPrefix,
                                "cross-profile-transfer",
                                CrossProfileSourceComponentTag(entry.component.Id),
                                CrossProfileSourceDistributionTag(entry.distribution.Id)
                            ],
                            Notes = $"Automatically generated from {Organisation.Name}."
                        });

                        // Personal money introduced into a business profile is owed
                        // by the business via the Director Loan Account.
                        if (Organisation.ProfileType == ProfileType.Personal &&
                            targetOrganisation.ProfileType == ProfileType.Business &&
                            targetOrganisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount)
                        {
                            // The first director loan account is used whatever its active state;
                            // without one, only the transfer is recorded.
                            var directorLoanAccount = targetOrganisation.Settings.CashAccounts
                                .FirstOrDefault(account => account.AccountType == CashAccountType.DirectorLoanAccount);
                            if (directorLoanAccount is not null)
                            {
                                // This second deposit carries the same amount into the director
                                // loan account, so the business shows the money both in the chosen
                                // account and as a director loan. The extra tag marks it as
                                // routing.
                                destination.Components.Add(new OneOffEventComponent
                                {
                                    Name = $"{entry.component.Name} - Director Loan Account",
                                    Description = $"{entry.component.Name} from {Organisation.Name} logged via Director Loan Account",
                                    Category = "Dividend Declaration",
                                    StartDate = sourceEvent.Date,
                                    EventDate = sourceEvent.Date,
                                    Amount = distributedAmount,
                                    CashDirection = CashDirection.In,
                                    AccountName = directorLoanAccount.Name,
                                    Bucket = PaymentBucket.Personal,
                                    Tags =
                                    [
                                        sourceTagPrefix,
                                        "cross-profile-transfer",
                                        "director-loan-routing",
                                        CrossProfileSourceComponentTag(entry.component.Id),
                                        CrossProfileSourceDistributionTag(entry.distribution.Id)
                                    ],
                                    Notes = $"Automatically records money introduced by {Organisation.Name} as owed by the business."
                                });
                            }
                        }

                        // This is reached only after a copy has been added, so skipped or
                        // non-positive events leave the scenario unmarked.
                        changedScenarioIds.Add(destination.Id);
                    }
                }
            }

            // Each changed scenario is processed one at a time, in the order of the loaded list.
            foreach (var targetScenario in targetScenarios.Where(item => changedScenarioIds.Contains(item.Id)))
            {
                var targetPlan = targetPlanById[targetScenario.ForecastPlanId];
                // The plan is configured for the target profile before every calculation. This
                // happens again for each changed scenario that shares the same plan.
                ConfigurePlanForOrganisation(targetPlan, targetOrganisation);
                // The opening balance is reset from the profile's main bank account each time,
                // falling back to zero when no bank account exists.
                targetScenario.OpeningBankBalance = targetOrganisation.Settings.CashAccounts
                    .FirstOrDefault(account => account.AccountType == CashAccountType.BankAccount)?.OpeningBalance ?? decimal.Zero;

                // The status and the calculation time are set from the fresh result, so the saved
                // scenario matches the result saved with it.
                var targetResult = await _engine.CalculateAsync(targetPlan, targetScenario);
                targetScenario.RecalculationStatus = RecalculationStatus.Clean;
                targetScenario.LastCalculatedAt = targetResult.CalculatedAt;
                // The scenario is saved before its result. If the second upsert fails, the
                // scenario is already stored as Clean.
                await _scenarios.UpsertAsync(targetScenario);
                await _results.UpsertAsync(targetResult);
            }
        }
    }
}
