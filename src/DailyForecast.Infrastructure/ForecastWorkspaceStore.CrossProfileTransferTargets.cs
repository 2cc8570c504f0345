/*
 * Lists the active cash accounts a source organisation may transfer into, one entry per allowed
 * target organisation, chosen plan, unarchived scenario and account. Returns an empty list when
 * the source id is unknown.
 */
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Engine;
using System.Linq.Expressions;

namespace DailyForecast.Infrastructure;
public sealed partial class ForecastWorkspaceStore
{
    public async Task<List<CrossProfileTransferTarget>> GetCrossProfileTransferTargetsAsync(Guid sourceOrganisationId)
    {
        var source = Organisations.FirstOrDefault(item => item.Id == sourceOrganisationId);
        if (source is null)
        {
            return [];
        }

        var targets = new List<CrossProfileTransferTarget>();
        // Organisations are visited in name order, so the result is grouped by target name.
        foreach (var target in Organisations.Where(target => IsCrossProfileTransferAllowed(sourceOrganisationId, target.Id)).OrderBy(target => target.Name))
        {
            // A plan whose Id equals the current Plan.Id sorts first, then the oldest by
            // CreatedAt; only the first is used.
            var targetPlans = (await _plans.GetAsync(plan => plan.OrganisationId == target.Id && !plan.IsArchived)).OrderByDescending(plan => plan.Id == Plan.Id).ThenBy(plan => plan.CreatedAt).ToList();
            var visibleTargetPlan = targetPlans.FirstOrDefault();

            // Organisations without an unarchived plan contribute no entries.
            if (visibleTargetPlan is null)
            {
                continue;
            }

            foreach (var targetPlan in targetPlans.Where(plan => plan.Id == visibleTargetPlan.Id))
            {
                // Baseline scenarios come first, then the oldest, ties broken by name; each
                // scenario repeats the full account list.
                foreach (var targetScenario in (await _scenarios.GetAsync(scenario => scenario.ForecastPlanId == targetPlan.Id && scenario.ArchivedAt == null)).OrderByDescending(scenario => scenario.IsBaseline).ThenBy(scenario => scenario.CreatedAt).ThenBy(scenario => scenario.Name).ToList())
                {
                    // Accounts of type BankAccount come before other types, each group ordered by
                    // name.
                    targets.AddRange(target.Settings.CashAccounts.Where(account => account.IsActive).OrderByDescending(account => account.AccountType == CashAccountType.BankAccount).ThenBy(account => account.Name).Select(account => new CrossProfileTransferTarget(target.Id, target.Name, targetPlan.Id, targetPlan.Name, targetScenario.Id, targetScenario.Name, account.Id, account.Name, targetScenario.IsBaseline)));
                }
            }
        }
        return targets;
    }
}
