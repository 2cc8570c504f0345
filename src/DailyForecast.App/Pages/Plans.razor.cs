/*
 * Backs the /plans page, where the user lists forecast plans and creates, edits, clones, deletes
 * and activates them through one shared draft form. The page marks itself loaded only after both
 * the workspace store and the preferences store are initialised. Create and edit share the
 * PlanDraft and the showCreatePlan flag, and editingPlanId decides whether SavePlan updates an
 * existing plan or creates a new one. Creating and cloning are gated by a licence plan limit, and
 * a dialog explains the limit when it is reached. Validation runs before any store call is made.
 */
using DailyForecast.App.Shared;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using System.Globalization;

namespace DailyForecast.App.Pages;

/// <summary>
/// Manages forecast plans and their start values.
/// </summary>
[Route("/plans")]
public partial class Plans : ComponentBase
{
    private PlanDraft draft = new();
    private bool loaded;
    private bool showCreatePlan;
    /// <summary>
    /// Null means the form creates a new plan; a value means SavePlan updates the plan with that
    /// id.
    /// </summary>
    private Guid? editingPlanId;
    private List<string> validationErrors = [];
    private string? successMessage;

    [Inject]
    private ForecastWorkspaceStore Store { get; set; } = null!;

    [Inject]
    private ApplicationPreferencesStore Preferences { get; set; } = null!;

    [Inject]
    private Licensing.ILicenceFeatureService Licence { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    private bool IsBusinessProfile => Store.Organisation.ProfileType == ProfileType.Business;

    private string CurrencySymbol => Preferences.CurrencySymbol;

    private string TaxName => Preferences.IndirectTaxName;

    /// <summary>
    /// The int.MaxValue fallback passed here keeps Store.Plans.Count below PlanLimit for any
    /// realistic count whenever that fallback is used.
    /// </summary>
    private int PlanLimit => Licence.GetInt("forecast.plans.max", int.MaxValue);

    /// <summary>
    /// Both conditions must hold, so a restricted licence blocks creation whatever the count. For
    /// example, a limit of 3 with 3 existing plans gives false.
    /// </summary>
    private bool CanCreatePlan => !Licence.IsRestricted && Store.Plans.Count < PlanLimit;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Store.Plans and Store.Plan are read by the page and by ShowCreatePlan, so loaded is set
        // only after both awaits finish.
        await Store.InitialiseAsync();
        await Preferences.InitialiseAsync();
        loaded = true;
    }

    private async Task ShowCreatePlan()
    {
        if (!CanCreatePlan)
        {
            // Pluralises the message: a limit of 1 gives "1 forecast plan", and 2 gives "2
            // forecast plans".
            await ShowLicenceLimitAsync($"Your current licence allows {PlanLimit} forecast plan{(PlanLimit == 1 ? string.Empty : "s")}.");
            return;
        }

        validationErrors.Clear();
        successMessage = null;
        editingPlanId = null;
        // A new plan spans one year from today and copies its opening balance and tax rates from
        // Store.Plan.
        draft = new PlanDraft
        {
            Name = "New Forecast Plan",
            Description = "Daily cash forecast.",
            StartDate = DateOnly.FromDateTime(DateTime.Today),
            EndDate = DateOnly.FromDateTime(DateTime.Today).AddYears(1),
            OpeningBankBalance = Store.Plan.OpeningBankBalance,
            DefaultVatRate = Store.Plan.DefaultVatRate,
            CorporationTaxRate = Store.Plan.CorporationTaxRate
        };
        showCreatePlan = true;
    }

    private void CancelCreatePlan()
    {
        validationErrors.Clear();
        successMessage = null;
        editingPlanId = null;
        showCreatePlan = false;
    }

    private async Task SavePlan()
    {
        // The returned list replaces the field, so errors from earlier attempts are dropped. A
        // blank name with an end date before the start date yields two errors, and nothing is
        // stored.
        validationErrors = Validate(draft, IsBusinessProfile, TaxName);
        successMessage = null;

        if (validationErrors.Count > 0)
        {
            return;
        }

        if (editingPlanId is { } planId)
        {
            await Store.UpdatePlanAsync(planId, draft.Name, draft.Description, draft.StartDate, draft.EndDate, draft.OpeningBankBalance, draft.DefaultVatRate, draft.CorporationTaxRate);
            // The name is trimmed here only for the message; the untrimmed draft name is what goes
            // to the store.
            successMessage = $"Updated plan \"{draft.Name.Trim()}\".";
        }
        else
        {
            var plan = await Store.CreatePlanAsync(draft.Name, draft.Description, draft.StartDate, draft.EndDate, draft.OpeningBankBalance, draft.DefaultVatRate, draft.CorporationTaxRate);
            successMessage = $"Created plan \"{plan.Name}\".";
        }

        // Reached only after a successful store call; it closes the form and returns it to create
        // mode.
        editingPlanId = null;
        showCreatePlan = false;
    }

    private void EditPlan(ForecastPlan plan)
    {
        validationErrors.Clear();
        successMessage = null;
        editingPlanId = plan.Id;
        draft = new PlanDraft
        {
            Name = plan.Name,
            Description = plan.Description,
            StartDate = plan.StartDate,
            EndDate = plan.EndDate,
            OpeningBankBalance = plan.OpeningBankBalance,
            DefaultVatRate = plan.DefaultVatRate,
            CorporationTaxRate = plan.CorporationTaxRate
        };
        showCreatePlan = true;
    }

    private async Task DeletePlan(Guid planId)
    {
        successMessage = null;
        await Store.DeletePlanAsync(planId);

        // If the deleted plan was open in the form, the form is closed so that a later save cannot
        // target a removed id.
        if (editingPlanId == planId)
        {
            CancelCreatePlan();
        }
    }

    private async Task ActivatePlan(Guid planId)
    {
        successMessage = null;
        await Store.SetActivePlanAsync(planId);
    }

    private async Task ClonePlan(Guid planId)
    {
        if (!CanCreatePlan)
        {
            await ShowLicenceLimitAsync($"Your current licence allows {PlanLimit} forecast plan{(PlanLimit == 1 ? string.Empty : "s")}.");
            return;
        }

        validationErrors.Clear();
        // The clone is not activated here; the user activates it separately through ActivatePlan.
        var cloned = await Store.ClonePlanAsync(planId);
        successMessage = $"Cloned plan \"{cloned.Name}\". Activate it when you are ready to work on the copy.";
    }

    private async Task ShowLicenceLimitAsync(string message) => await DialogService.OpenAsync<LicenceLimitDialog>(
        "Upgrade DailyForecast",
        new() { ["Message"] = message, ["Detail"] = "Upgrade to raise this limit, then return to DailyForecast and refresh your licence." },
        new() { Width = "640px", Resizable = true, Draggable = true });

    /// <summary>
    /// Collects every failing rule rather than stopping at the first one. The rate checks apply
    /// only to business profiles and include both 0 and 100, so 100 passes and 100.5 fails.
    /// </summary>
    private static List<string> Validate(PlanDraft plan, bool isBusinessProfile, string taxName)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(plan.Name))
        {
            errors.Add("Plan name is required.");
        }

        // Equal dates fail, so a plan must span at least one day.
        if (plan.EndDate <= plan.StartDate)
        {
            errors.Add("End date must be after start date.");
        }

        if (isBusinessProfile && (plan.DefaultVatRate < 0 || plan.DefaultVatRate > 100))
        {
            errors.Add(taxName + " rate must be between 0 and 100.");
        }

        if (isBusinessProfile && (plan.CorporationTaxRate < 0 || plan.CorporationTaxRate > 100))
        {
            errors.Add("Corporation tax rate must be between 0 and 100.");
        }

        return errors;
    }

    private string Money(decimal amount)
    {
        // Formats the magnitude with en-GB grouping and no decimals, then puts the sign before the
        // symbol. For example, -1234.6 with a symbol of £ gives "-£1,235".
        var value = Math.Abs(amount).ToString("N0", CultureInfo.GetCultureInfo("en-GB"));
        return amount < 0 ? $"-{CurrencySymbol}{value}" : $"{CurrencySymbol}{value}";
    }

    /// <summary>
    /// Mutable form model for the editor, created afresh for each create or edit, so changing it
    /// leaves the stored plan untouched until SavePlan runs.
    /// </summary>
    private sealed class PlanDraft
    {
        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public DateOnly StartDate { get; set; }

        public DateOnly EndDate { get; set; }

        public decimal OpeningBankBalance { get; set; }

        public decimal DefaultVatRate { get; set; }

        public decimal CorporationTaxRate { get; set; }
    }
}
