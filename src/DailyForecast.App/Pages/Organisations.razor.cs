/*
 * Code-behind for a Blazor page that lists the workspace's profiles, creates and switches between
 * them, and edits the active profile's settings. On start it initialises the workspace and
 * preference stores, then copies the active profile into an editable settings draft. Edits stay in
 * the draft classes until a save validates them and hands them to the store. Creating, activating,
 * deleting, or switching the profile being managed reloads the page with forceLoad, so everything
 * re-reads the store. The store must be initialised before any draft is built, because building
 * one reads Store.Organisation and Store.Plan.
 */
namespace DailyForecast.App.Pages;

using DailyForecast.App.Licensing;
using DailyForecast.App.Shared;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Radzen;

public partial class Organisations : ComponentBase
{
    [Inject]
    private DialogService DialogService { get; set; } = null!;
    [Inject]
    private ILicenceFeatureService Licence { get; set; } = null!;
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;
    [Inject]
    private ApplicationPreferencesStore Preferences { get; set; } = null!;
    [Inject]
    private ForecastWorkspaceStore Store { get; set; } = null!;

    /// <summary>
    /// Set only after both stores are initialised and the settings draft has been filled from them.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Opened by ShowCreate and closed by Cancel and Manage.
    /// </summary>
    private bool showEditor;
    /// <summary>
    /// Holds the new-profile form. ShowCreate replaces it with fresh defaults each time, so values
    /// from an earlier cancelled form are not kept.
    /// </summary>
    private OrganisationDraft draft = new();
    private List<string> validationErrors = [];
    /// <summary>
    /// Editable copy of the active profile's settings. Nothing reaches the store until
    /// SaveOrganisationSettings passes validation.
    /// </summary>
    private OrganisationSettingsDraft settingsDraft = new();
    private List<string> settingsValidationErrors = [];
    /// <summary>
    /// Cleared on every save attempt and by Manage, so it only describes the most recent successful
    /// save.
    /// </summary>
    private string? successMessage;

    private bool IsBusinessProfile => Store.Organisation.ProfileType == ProfileType.Business;
    private string TaxName => Preferences.IndirectTaxName;
    private string TaxPotLabel => TaxName + " pot";
    /// <summary>
    /// int.MaxValue is passed as the fallback value for both profile limits.
    /// </summary>
    private int BusinessProfileLimit => Licence.GetInt("forecast.companies.max", int.MaxValue);
    private int PersonalProfileLimit => Licence.GetInt("forecast.personalCompanies.max", int.MaxValue);
    private bool MultiProfileEnabled => Licence.GetBool("forecast.multiCompany.enabled", true);
    private int BusinessProfileCount => Store.Organisations.Count(item => item.ProfileType == ProfileType.Business);
    private int PersonalProfileCount => Store.Organisations.Count(item => item.ProfileType == ProfileType.Personal);
    /// <summary>
    /// Example: with multi-profile disabled and one profile already present, this is false whatever
    /// the limits are. With 2 business profiles against a limit of 2 and 0 personal against a limit
    /// of 1, it is true because one type still has room. Save rechecks the chosen type with
    /// CanCreateProfileType.
    /// </summary>
    private bool CanCreateAnyProfile => !Licence.IsRestricted && (MultiProfileEnabled || Store.Organisations.Count == 0) && (BusinessProfileCount < BusinessProfileLimit || PersonalProfileCount < PersonalProfileLimit);
    /// <summary>
    /// Built anew on each access. Values 1 to 12 match the month range that ValidateSettings
    /// accepts.
    /// </summary>
    private IReadOnlyList<MonthOption> QuarterStartMonths =>
    [
        new(1, "January"), new(2, "February"), new(3, "March"), new(4, "April"), new(5, "May"), new(6, "June"), new(7, "July"), new(8, "August"), new(9, "September"), new(10, "October"), new(11, "November"), new(12, "December")
    ];

    protected override async Task OnInitializedAsync()
    {
        // Both stores are initialised before ResetSettingsDraft, which reads the active profile,
        // its settings and the plan dates.
        await Store.InitialiseAsync();
        await Preferences.InitialiseAsync();
        ResetSettingsDraft();
        loaded = true;

        // Case-insensitive substring test on the base-relative URL, so "new=true" anywhere in the
        // path or query opens the create form once loading is done.
        if (Navigation.ToBaseRelativePath(Navigation.Uri).Contains("new=true", StringComparison.OrdinalIgnoreCase))
        {
            await ShowCreate();
        }
    }

    private async Task ShowCreate()
    {
        if (!CanCreateAnyProfile)
        {
            await ShowLicenceLimitAsync("Your current licence does not allow another profile.");
            return;
        }

        validationErrors.Clear();
        // New profiles start as Business and copy the active profile's currency and country codes.
        draft = new OrganisationDraft
        {
            Name = "New Profile",
            ProfileType = ProfileType.Business,
            CurrencyCode = Store.Organisation.CurrencyCode,
            CountryCode = Store.Organisation.CountryCode
        };
        showEditor = true;
    }

    private async Task ShowLicenceLimitAsync(string message)
    {
        // The dictionary keys bind by name to LicenceLimitDialog's Message and Detail parameters.
        await DialogService.OpenAsync<LicenceLimitDialog>("Upgrade DailyForecast", new Dictionary<string, object> { ["Message"] = message, ["Detail"] = "Upgrade to add more business or personal profiles, then return to DailyForecast and refresh your licence." }, new DialogOptions { Width = "640px", Resizable = true, Draggable = true });
    }

    private void Cancel()
    {
        validationErrors.Clear();
        showEditor = false;
    }

    private async Task Save()
    {
        // The licence error is added after field validation, so the user sees every problem in one
        // pass.
        validationErrors = Validate(draft);
        if (!CanCreateProfileType(draft.ProfileType))
        {
            validationErrors.Add("Your current licence does not allow another " + draft.ProfileType.ToString().ToLowerInvariant() + " profile.");
        }
        if (validationErrors.Count > 0)
        {
            return;
        }

        // After creating, Cancel closes the form. The reload targets /organisations with no query,
        // so the create form does not reopen.
        await Store.CreateOrganisationAsync(draft.Name, draft.CurrencyCode, draft.CountryCode, draft.ProfileType);
        Cancel();
        Navigation.NavigateTo("/organisations", forceLoad: true);
    }

    private async Task Activate(Guid organisationId)
    {
        await Store.SetActiveOrganisationAsync(organisationId);
        // Forcing a reload of the current URL, less its new-profile query, makes the whole page,
        // including the settings draft, re-read the newly active profile without reopening the
        // creation form.
        Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("new", (string?)null), forceLoad: true);
    }

    /// <summary>
    /// A profile other than the active one is activated first and the page reloads. For the active
    /// profile, all messages are cleared and the draft is rebuilt from the store, which discards
    /// unsaved edits.
    /// </summary>
    private async Task Manage(Guid organisationId)
    {
        if (organisationId != Store.Organisation.Id)
        {
            await Store.SetActiveOrganisationAsync(organisationId);
            Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("new", (string?)null), forceLoad: true);
            return;
        }

        validationErrors.Clear();
        settingsValidationErrors.Clear();
        successMessage = null;
        showEditor = false;
        ResetSettingsDraft();
    }

    private async Task Delete(Guid organisationId)
    {
        await Store.DeleteOrganisationAsync(organisationId);
        // The reload drops the new-profile query so the create form does not reopen afterwards.
        Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("new", (string?)null), forceLoad: true);
    }

    private async Task SaveOrganisationSettings()
    {
        settingsValidationErrors = ValidateSettings(settingsDraft, TaxName);
        // Cleared before the early return so an old success message is not shown next to new
        // errors.
        successMessage = null;

        if (settingsValidationErrors.Count > 0)
        {
            return;
        }

        // Cash account drafts are copied into new CashAccount objects, categories are reduced to
        // their names, and only transfer targets marked allowed send their Ids. Names are passed
        // as typed. Trimming is used only in the duplicate checks.
        await Store.UpdateSettingsAsync(
            settingsDraft.OrganisationName,
            settingsDraft.CurrencyCode,
            settingsDraft.CountryCode,
            settingsDraft.ProfileType,
            settingsDraft.VatRegistered,
            settingsDraft.DefaultVatRate,
            settingsDraft.CorporationTaxRate,
            settingsDraft.VatQuarterStartMonth,
            settingsDraft.AutomaticallyDeductVatPayments,
            settingsDraft.VatPaymentMonthsAfterQuarterEnd,
            settingsDraft.VatPaymentDayOfMonth,
            settingsDraft.FinancialYearStartMonth,
            settingsDraft.FinancialYearStartDay,
            settingsDraft.ForecastStartDate,
            settingsDraft.ForecastEndDate,
            settingsDraft.CashAccounts.Select(account => new CashAccount
            {
                Id = account.Id,
                Name = account.Name,
                AccountType = account.AccountType,
                OpeningBalance = account.OpeningBalance,
                IsActive = account.IsActive,
                ShowOnDashboard = account.ShowOnDashboard,
                ChartColor = account.ChartColor
            }).ToList(),
            settingsDraft.Categories.Select(category => category.Name).ToList(),
            settingsDraft.TransferTargets.Where(target => target.IsAllowed).Select(target => target.Id).ToList(),
            settingsDraft.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount
        );
        // Rebuilt from the store after saving so the form shows what the store now holds.
        ResetSettingsDraft();
        successMessage = "Profile settings saved and forecasts recalculated.";
    }

    private void ResetSettingsDraft()
    {
        // Transfer targets list every other Personal profile, ordered by name. Each one is ticked
        // if its Id is in the active profile's allowed list. Accounts are copied into drafts so
        // edits do not touch the store's objects.
        settingsDraft = new OrganisationSettingsDraft
        {
            OrganisationName = Store.Organisation.Name,
            ProfileType = Store.Organisation.ProfileType,
            CurrencyCode = Store.Organisation.CurrencyCode,
            CountryCode = Store.Organisation.CountryCode,
            VatRegistered = Store.Organisation.Settings.VatRegistered,
            DefaultVatRate = Store.Organisation.Settings.DefaultVatRate,
            CorporationTaxRate = Store.Organisation.Settings.CorporationTaxRate,
            VatQuarterStartMonth = Store.Organisation.Settings.VatQuarterStartMonth,
            AutomaticallyDeductVatPayments = Store.Organisation.Settings.AutomaticallyDeductVatPayments,
            VatPaymentMonthsAfterQuarterEnd = Store.Organisation.Settings.VatPaymentMonthsAfterQuarterEnd,
            VatPaymentDayOfMonth = Store.Organisation.Settings.VatPaymentDayOfMonth,
            FinancialYearStartMonth = Store.Organisation.Settings.FinancialYearStartMonth,
            FinancialYearStartDay = Store.Organisation.Settings.FinancialYearStartDay,
            ForecastStartDate = Store.Plan.StartDate,
            ForecastEndDate = Store.Plan.EndDate,
            AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = Store.Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount,
            Categories = Store.Organisation.Settings.Categories.Select(category => new CategoryDraft { Name = category }).ToList(),
            TransferTargets = Store.Organisations.Where(organisation => organisation.Id != Store.Organisation.Id && organisation.ProfileType == ProfileType.Personal).OrderBy(organisation => organisation.Name).Select(organisation => new TransferTargetDraft
            {
                Id = organisation.Id,
                Name = organisation.Name,
                IsAllowed = Store.Organisation.Settings.AllowedTransferTargetProfileIds.Contains(organisation.Id)
            }).ToList(),
            CashAccounts = Store.Organisation.Settings.CashAccounts.Select(account => new CashAccountDraft
            {
                Id = account.Id,
                Name = account.Name,
                AccountType = account.AccountType,
                OpeningBalance = account.OpeningBalance,
                IsActive = account.IsActive,
                ShowOnDashboard = account.ShowOnDashboard,
                ChartColor = account.ChartColor
            }).ToList()
        };
    }

    private void AddAccountDraft()
    {
        // A new pot gets a fresh Id from CashAccountDraft and the same default colour as that
        // class.
        settingsDraft.CashAccounts.Add(new CashAccountDraft { Name = "New Pot", AccountType = CashAccountType.OtherPot, IsActive = true, ShowOnDashboard = true, ChartColor = "#03c3ec" });
    }

    private void RemoveAccountDraft(CashAccountDraft account)
    {
        // The last remaining row cannot be removed; the call is silently ignored. This keeps at
        // least one account in the form.
        if (settingsDraft.CashAccounts.Count > 1)
        {
            settingsDraft.CashAccounts.Remove(account);
        }
    }

    /// <summary>
    /// Applies the same rules as CanCreateAnyProfile, but for one profile type. Example: with a
    /// business limit of 1 and 1 business profile, Business returns false while Personal may still
    /// return true.
    /// </summary>
    private bool CanCreateProfileType(ProfileType profileType)
    {
        if (Licence.IsRestricted)
        {
            return false;
        }

        if (!MultiProfileEnabled && Store.Organisations.Count > 0)
        {
            return false;
        }

        return profileType == ProfileType.Business
            ? BusinessProfileCount < BusinessProfileLimit
            : PersonalProfileCount < PersonalProfileLimit;
    }

    private void AddCategoryDraft()
    {
        settingsDraft.Categories.Add(new CategoryDraft { Name = "New Category" });
    }

    private void RemoveCategoryDraft(CategoryDraft category)
    {
        // As with accounts, at least one category row is kept.
        if (settingsDraft.Categories.Count > 1)
        {
            settingsDraft.Categories.Remove(category);
        }
    }

    /// <summary>
    /// Checks only that each field is not blank and, for the codes, its length. "GBP" passes as a
    /// currency code; "GB" fails it. Lengths are measured without trimming.
    /// </summary>
    private static List<string> Validate(OrganisationDraft draft)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            errors.Add("Profile name is required.");
        }

        if (string.IsNullOrWhiteSpace(draft.CurrencyCode) || draft.CurrencyCode.Length != 3)
        {
            errors.Add("Currency code must be 3 letters, such as GBP.");
        }

        if (string.IsNullOrWhiteSpace(draft.CountryCode) || draft.CountryCode.Length != 2)
        {
            errors.Add("Country code must be 2 letters, such as GB.");
        }

        return errors;
    }

    /// <summary>
    /// Reuses Validate for the name and the two codes. Checks on tax, quarter and financial year
    /// apply only to Business profiles. The forecast dates, accounts and categories are checked for
    /// every profile type. taxName is the preference-defined tax label used in the messages.
    /// </summary>
    private static List<string> ValidateSettings(OrganisationSettingsDraft draft, string taxName)
    {
        var errors = Validate(new OrganisationDraft
        {
            Name = draft.OrganisationName,
            CurrencyCode = draft.CurrencyCode,
            CountryCode = draft.CountryCode
        });

        if (draft.ProfileType == ProfileType.Business && (draft.DefaultVatRate < 0 || draft.DefaultVatRate > 100))
        {
            errors.Add(taxName + " rate must be between 0 and 100.");
        }

        if (draft.ProfileType == ProfileType.Business && (draft.CorporationTaxRate < 0 || draft.CorporationTaxRate > 100))
        {
            errors.Add("Corporation tax rate must be between 0 and 100.");
        }

        if (draft.ProfileType == ProfileType.Business && (draft.VatQuarterStartMonth < 1 || draft.VatQuarterStartMonth > 12))
        {
            errors.Add(taxName + " quarter start month is required.");
        }

        if (draft.ProfileType == ProfileType.Business && draft.AutomaticallyDeductVatPayments)
        {
            // Payment offset and day are checked only when automatic deduction is on; otherwise
            // out-of-range values pass.
            if (draft.VatPaymentMonthsAfterQuarterEnd is < 0 or > 12)
            {
                errors.Add(taxName + " payment month offset must be between 0 and 12.");
            }

            if (draft.VatPaymentDayOfMonth is < 1 or > 31)
            {
                errors.Add(taxName + " payment day must be between 1 and 31.");
            }
        }

        if (draft.ProfileType == ProfileType.Business && (draft.FinancialYearStartMonth < 1 || draft.FinancialYearStartMonth > 12))
        {
            errors.Add("Financial year start month is required.");
        }

        if (draft.ProfileType == ProfileType.Business)
        {
            // 2024 is a leap year, so February allows day 29. The clamp keeps DaysInMonth from
            // throwing on an invalid month, which is already reported above. Example: month 2, day
            // 29 passes; month 13 is clamped to 12, so days 1 to 31 pass.
            var daysInStartMonth = DateTime.DaysInMonth(2024, Math.Clamp(draft.FinancialYearStartMonth, 1, 12));
            if (draft.FinancialYearStartDay < 1 || draft.FinancialYearStartDay > daysInStartMonth)
            {
                errors.Add($"Financial year start day must be between 1 and {daysInStartMonth}.");
            }
        }

        // Equal start and end dates also fail.
        if (draft.ForecastEndDate <= draft.ForecastStartDate)
        {
            errors.Add("Forecast end date must be after forecast start date.");
        }

        // A list made only of blank names counts as empty.
        if (draft.CashAccounts.Count == 0 || draft.CashAccounts.All(account => string.IsNullOrWhiteSpace(account.Name)))
        {
            errors.Add("At least one account or pot is required.");
        }

        // Blank names are skipped, and the rest are compared trimmed and case-insensitively. For
        // example, "Savings" and " savings " count as duplicates.
        var duplicatedAccountName = draft.CashAccounts
            .Where(account => !string.IsNullOrWhiteSpace(account.Name))
            .GroupBy(account => account.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1);

        if (duplicatedAccountName)
        {
            errors.Add("Account and pot names must be unique.");
        }

        if (draft.Categories.Count == 0 || draft.Categories.All(category => string.IsNullOrWhiteSpace(category.Name)))
        {
            errors.Add("At least one payment category is required.");
        }

        var duplicatedCategoryName = draft.Categories
            .Where(category => !string.IsNullOrWhiteSpace(category.Name))
            .GroupBy(category => category.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1);

        if (duplicatedCategoryName)
        {
            errors.Add("Payment categories must be unique.");
        }

        return errors;
    }

    /// <summary>
    /// Fields for the create form. ValidateSettings also reuses this class to check the settings
    /// draft's name and codes.
    /// </summary>
    private sealed class OrganisationDraft
    {
        public string Name { get; set; } = string.Empty;
        public ProfileType ProfileType { get; set; }
        public string CurrencyCode { get; set; } = string.Empty;
        public string CountryCode { get; set; } = string.Empty;
    }

    private sealed record MonthOption(int Value, string Name);

    /// <summary>
    /// Mirrors the active profile and plan dates. The initialisers are only fallbacks;
    /// ResetSettingsDraft overwrites every field.
    /// </summary>
    private sealed class OrganisationSettingsDraft
    {
        public string OrganisationName { get; set; } = string.Empty;
        public ProfileType ProfileType { get; set; }
        public string CurrencyCode { get; set; } = string.Empty;
        public string CountryCode { get; set; } = string.Empty;
        public bool VatRegistered { get; set; }
        public decimal DefaultVatRate { get; set; }
        public decimal CorporationTaxRate { get; set; }
        public int VatQuarterStartMonth { get; set; } = 1;
        public bool AutomaticallyDeductVatPayments { get; set; }
        public int VatPaymentMonthsAfterQuarterEnd { get; set; } = 2;
        public int VatPaymentDayOfMonth { get; set; } = 7;
        public int FinancialYearStartMonth { get; set; } = 4;
        public int FinancialYearStartDay { get; set; } = 1;
        public DateOnly ForecastStartDate { get; set; }
        public DateOnly ForecastEndDate { get; set; }
        public bool AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount { get; set; }
        public List<CategoryDraft> Categories { get; set; } = [];
        public List<CashAccountDraft> CashAccounts { get; set; } = [];
        public List<TransferTargetDraft> TransferTargets { get; set; } = [];
    }

    /// <summary>
    /// One row per other Personal profile. IsAllowed is the only field that is saved.
    /// </summary>
    private sealed class TransferTargetDraft
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsAllowed { get; set; }
    }

    private sealed class CategoryDraft
    {
        public string Name { get; set; } = string.Empty;
    }

    private sealed class CashAccountDraft
    {
        /// <summary>
        /// New rows get an Id at creation, so an account added in the form has one before it is
        /// saved.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public CashAccountType AccountType { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsActive { get; set; } = true;
        public bool ShowOnDashboard { get; set; }
        public string ChartColor { get; set; } = "#03c3ec";
    }
}
