/*
 * Handles the Workspace page's regular-payment editor (create, edit, delete, page through),
 * per-occurrence adjustments opened from the ledger or the scheduler, licence-limit messages, and
 * saving of application preferences and organisation settings. The handlers share page state:
 * componentDraft, occurrenceDraft and settingsDraft hold form values, validationErrors and
 * successMessage carry feedback, and the show flags and regularPaymentPage drive what is
 * displayed. EditComponent fills componentDraft and opens the editor. AddComponent then normalises
 * that draft, validates it and sends it to Store as an add or an update. Each save handler sets
 * validationErrors first and returns early on failure. Only after Store has persisted the change
 * does it set successMessage.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DailyForecast.Engine;
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using DailyForecast.App.Shared;
using Radzen;
using SolvoVik.Licensing.Application;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Saves componentDraft as a new or updated regular payment. The isSavingComponent flag makes a
    /// second call return at once while the first is still awaiting Store. The flag is cleared in
    /// the finally block, so early validation returns and thrown exceptions both release it.
    /// </summary>
    private async Task AddComponent()
    {
        if (isSavingComponent)
        {
            return;
        }

        isSavingComponent = true;

        try
        {
            // Only new payments, which have no ComponentId, are checked against licence capacity.
            // Editing an existing payment is allowed even when CanAddRegularPayment is false.
            if (!componentDraft.ComponentId.HasValue && !CanAddRegularPayment)
            {
                // Replaces any earlier errors with this single message instead of appending to
                // them.
                validationErrors = [RegularPaymentLimitMessage()];
                return;
            }

            // The bucket is forced to Business whatever value the draft held.
            componentDraft.Bucket = PaymentBucket.Business;
            // One-off events never carry a starting balance. Their distributions are cleared when
            // the distribution editor is hidden, so rows the user cannot see are not saved.
            if (componentDraft.Type == ForecastComponentType.OneOffEvent)
            {
                componentDraft.StartingBalance = 0;
                if (!ShowDistributionEditor)
                {
                    componentDraft.Distributions.Clear();
                }
            }
            // Payment terms and pot reservations are kept only for revenue streams. For other
            // types they are reset, so values left over from switching the type are not persisted.
            if (componentDraft.Type != ForecastComponentType.RevenueStream)
            {
                componentDraft.PaymentTermsDays = 0;
                componentDraft.ReserveVatToPot = false;
                componentDraft.ReserveTaxToPot = false;
            }
            // Outside a business profile, pot reservations are turned off even for revenue
            // streams.
            if (!IsBusinessProfile)
            {
                componentDraft.ReserveVatToPot = false;
                componentDraft.ReserveTaxToPot = false;
            }
            // Direction is always derived from the type and overwrites whatever the draft held.
            componentDraft.OneOffDirection = DirectionForType(componentDraft.Type);
            // When repayment is possible, the repayment account comes from the draft account or
            // the first distribution target. Otherwise both repayment fields are cleared, so a
            // payment can never stop on an account it cannot repay.
            if (CanRepayAccount)
            {
                componentDraft.RepaymentAccountName = RepaymentAccountNameForDraft();
            }
            else
            {
                componentDraft.RepaymentAccountName = string.Empty;
                componentDraft.StopWhenRepaymentAccountCleared = false;
            }

            // Validation runs after the normalisation above, so it checks the values that will
            // actually be saved.
            validationErrors = ValidateComponent(componentDraft, TaxPotLabel);
            if (validationErrors.Count > 0)
            {
                return;
            }

            // Distributions and the cross-profile message are computed once and shared by both
            // branches. The message is appended to the success text at the end.
            var distributions = ComponentDistributions();
            var crossProfileSaveMessage = CrossProfileTransferSaveMessage(distributions, componentDraft.StartDate);

            // A ComponentId, which EditComponent sets, selects update; a draft without one is
            // added as new.
            if (componentDraft.ComponentId is Guid componentId)
            {
                // One-off events are sent a null end date and a fixed Weekly frequency whatever
                // the draft held, so only recurring types pass their own schedule.
                await Store.UpdateComponentAsync(
                    SelectedScenario.Id,
                    componentId,
                    componentDraft.Type,
                    componentDraft.Name,
                    componentDraft.Amount,
                    componentDraft.StartDate,
                    componentDraft.Type == ForecastComponentType.OneOffEvent ? null : componentDraft.EndDate,
                    componentDraft.Type == ForecastComponentType.OneOffEvent ? Frequency.Weekly : componentDraft.Frequency,
                    componentDraft.Category,
                    componentDraft.OneOffDirection,
                    componentDraft.PaymentTermsDays,
                    ComponentSourceAccountName(),
                    componentDraft.StartingBalance,
                    componentDraft.Bucket,
                    componentDraft.ReserveVatToPot,
                    componentDraft.ReserveTaxToPot,
                    componentDraft.RepaymentAccountName,
                    componentDraft.StopWhenRepaymentAccountCleared,
                    distributions,
                    componentDraft.UpdateClonedScenarios);
            }
            else
            {
                // Same argument list as the update call, minus the component id.
                await Store.AddComponentAsync(
                    SelectedScenario.Id,
                    componentDraft.Type,
                    componentDraft.Name,
                    componentDraft.Amount,
                    componentDraft.StartDate,
                    componentDraft.Type == ForecastComponentType.OneOffEvent ? null : componentDraft.EndDate,
                    componentDraft.Type == ForecastComponentType.OneOffEvent ? Frequency.Weekly : componentDraft.Frequency,
                    componentDraft.Category,
                    componentDraft.OneOffDirection,
                    componentDraft.PaymentTermsDays,
                    ComponentSourceAccountName(),
                    componentDraft.StartingBalance,
                    componentDraft.Bucket,
                    componentDraft.ReserveVatToPot,
                    componentDraft.ReserveTaxToPot,
                    componentDraft.RepaymentAccountName,
                    componentDraft.StopWhenRepaymentAccountCleared,
                    distributions,
                    componentDraft.UpdateClonedScenarios);
            }

            // Closes the editor and returns the list to its first page.
            showAddComponent = false;
            regularPaymentPage = 0;
            successMessage = "Regular payment saved and forecast recalculated." + crossProfileSaveMessage;
        }
        finally
        {
            isSavingComponent = false;
        }
    }

    private void EditComponent(ForecastComponent component)
    {
        validationErrors.Clear();
        successMessage = null;
        // Builds a fresh draft from the component. A one-off event's date becomes StartDate. An
        // open-ended component gets the plan end date so the editor always has one. Non-one-off
        // components default to an inward direction. Cascading to clones starts off.
        componentDraft = new ComponentDraft
        {
            ComponentId = component.Id,
            Type = component.ComponentType,
            Name = component.Name,
            Amount = ComponentRawAmount(component),
            StartingBalance = component.StartingBalance,
            StartDate = component is OneOffEventComponent oneOff ? oneOff.EventDate : component.StartDate,
            EndDate = component.EndDate ?? Store.Plan.EndDate,
            Frequency = ComponentRawFrequency(component),
            Category = component.Category,
            AccountName = ComponentDraftAccountName(component),
            Bucket = component.Bucket,
            ReserveVatToPot = component.ReserveVatToPot,
            ReserveTaxToPot = component.ReserveTaxToPot,
            RepaymentAccountName = component.RepaymentAccountName,
            StopWhenRepaymentAccountCleared = component.StopWhenRepaymentAccountCleared,
            Distributions = component.Distributions.Select(distribution => new DistributionDraft
            {
                Id = distribution.Id,
                Name = distribution.Name,
                AccountName = distribution.AccountName,
                TargetKey = DistributionTargetKey(distribution),
                DistributionType = distribution.DistributionType,
                Value = distribution.Value,
                CascadeToTargetScenarioClones = distribution.CascadeToTargetScenarioClones
            }).ToList(),
            OneOffDirection = component is OneOffEventComponent oneOffEntry ? oneOffEntry.CashDirection : CashDirection.In,
            PaymentTermsDays = ComponentPaymentTerms(component),
            UpdateClonedScenarios = false
        };
        // The editor is shown only after the draft is fully built.
        showAddComponent = true;
    }

    /// <summary>
    /// Paging moves only when the CanPage properties allow it, so regularPaymentPage stays inside
    /// the range they check.
    /// </summary>
    private void PreviousRegularPaymentPage()
    {
        if (CanPageRegularPaymentsBack)
        {
            regularPaymentPage--;
        }
    }

    private void NextRegularPaymentPage()
    {
        if (CanPageRegularPaymentsForward)
        {
            regularPaymentPage++;
        }
    }

    /// <summary>
    /// Chooses the account the payment is paid from. When repayment is possible and there are no
    /// distribution targets, the draft account is used as the repayment account (see
    /// RepaymentAccountNameForDraft). In that case the source becomes DefaultPaymentAccountName.
    /// Otherwise the draft account itself is the source.
    /// </summary>
    private string ComponentSourceAccountName()
    {
        if (!CanRepayAccount || HasDistributionTargets)
        {
            return componentDraft.AccountName;
        }

        return DefaultPaymentAccountName;
    }

    /// <summary>
    /// With no distribution targets, the draft account is the repayment account. Otherwise it is
    /// the account of the first distribution that has a non-blank target key and a positive value.
    /// </summary>
    private string RepaymentAccountNameForDraft()
    {
        if (!HasDistributionTargets)
        {
            return componentDraft.AccountName;
        }

        return DistributionAccountName(componentDraft.Distributions.First(distribution =>
            !string.IsNullOrWhiteSpace(distribution.TargetKey) && distribution.Value > 0m));
    }

    /// <summary>
    /// Picks which account the editor shows, mirroring the save logic. With distributions, the
    /// repayment account is shown only if no distribution already uses it, compared
    /// case-insensitively. For example, a distribution to Savings with repayment Loan shows Loan.
    /// If a distribution already pays Loan, it shows the component's account. Without
    /// distributions, a non-blank repayment account wins over the component account.
    /// </summary>
    private static string ComponentDraftAccountName(ForecastComponent component)
    {
        if (component.Distributions.Count > 0 &&
            !string.IsNullOrWhiteSpace(component.RepaymentAccountName) &&
            component.Distributions.All(distribution => !distribution.AccountName.Equals(component.RepaymentAccountName, StringComparison.OrdinalIgnoreCase)))
        {
            return component.RepaymentAccountName;
        }

        if (component.Distributions.Count > 0)
        {
            return ComponentAccountName(component);
        }

        return string.IsNullOrWhiteSpace(component.RepaymentAccountName)
            ? ComponentAccountName(component)
            : component.RepaymentAccountName;
    }

    /// <summary>
    /// Prefers the first active bank account whose name differs case-insensitively, then any other
    /// active account, then the given name. For example, with accounts Card and Current (the only
    /// bank account), passing Current returns Card.
    /// </summary>
    private string DefaultPaymentAccountNameFor(string accountName)
    {
        return ActiveAccounts
                   .FirstOrDefault(account =>
                       account.AccountType == CashAccountType.BankAccount &&
                       !account.Name.Equals(accountName, StringComparison.OrdinalIgnoreCase))
                   ?.Name ??
               ActiveAccounts
                   .FirstOrDefault(account => !account.Name.Equals(accountName, StringComparison.OrdinalIgnoreCase))
                   ?.Name ??
               accountName;
    }

    /// <summary>
    /// Asks for confirmation in a dialog. A bool result means confirmed, and its value says whether
    /// cloned scenarios are also changed. Any other result, including a closed dialog, cancels.
    /// </summary>
    private async Task DeleteComponent(ForecastComponent component)
    {
        var confirm = await DialogService.OpenAsync<DeleteRegularPaymentDialog>(
            "Delete regular payment",
            new Dictionary<string, object?>
            {
                ["PaymentName"] = component.Name,
                ["HasCloneDescendants"] = CanUpdateClonedScenarios
            },
            new DialogOptions
            {
                Width = "620px",
                Resizable = false,
                Draggable = true
            });
        if (confirm is not bool updateClonedScenarios)
        {
            return;
        }

        await Store.DeleteComponentAsync(SelectedScenario.Id, component.Id, updateClonedScenarios);
        // Pulls the page back if the deletion removed the last page. For example, with two pages
        // left while on page 2 (zero-based), the page becomes 1. With no pages, it becomes 0.
        if (regularPaymentPage >= RegularPaymentPageCount)
        {
            regularPaymentPage = Math.Max(0, RegularPaymentPageCount - 1);
        }
        successMessage = updateClonedScenarios
            ? "Regular payment deleted from this scenario and all cloned scenarios. Forecasts recalculated."
            : "Regular payment deleted and forecast recalculated.";
    }

    /// <summary>
    /// Messages are chosen in priority order: restricted licence, then scenario planning disabled,
    /// then the numeric limit. The limit is pluralised, so a limit of 1 reads "1 scenario" and 3
    /// reads "3 scenarios".
    /// </summary>
    private string ScenarioLimitMessage()
    {
        if (Licence.IsRestricted)
        {
            return "Your licence is currently restricted, so new scenarios cannot be created.";
        }

        if (!ScenarioPlanningEnabled)
        {
            return "Scenario planning is not enabled on your current licence.";
        }

        return $"Your current licence allows {ScenarioLimit} scenario{(ScenarioLimit == 1 ? string.Empty : "s")} for this plan.";
    }

    /// <summary>
    /// A restricted licence takes priority. Otherwise the message reports the financial data limit
    /// formatted through Money.
    /// </summary>
    private string RegularPaymentLimitMessage()
    {
        if (Licence.IsRestricted)
        {
            return "Your licence is currently restricted, so new regular payments cannot be created.";
        }

        return $"Your forecasted income plus expenses is above the current licence limit of {Money(FinancialDataLimit)}.";
    }

    /// <summary>
    /// Shows the upgrade dialog with the given texts and ignores its result.
    /// </summary>
    private async Task ShowLicenceLimitAsync(string message, string detail)
    {
        await DialogService.OpenAsync<LicenceLimitDialog>(
            "Upgrade DailyForecast",
            new Dictionary<string, object?>
            {
                ["Message"] = message,
                ["Detail"] = detail
            },
            new DialogOptions
            {
                Width = "640px",
                Resizable = true,
                Draggable = true
            });
    }

    /// <summary>
    /// Only ledger rows tied to a component, of income, expense or tax type, whose component still
    /// exists in the selected scenario can be adjusted. The existence check is what lets
    /// SaveOccurrenceAdjustment find that component by id.
    /// </summary>
    private bool CanAdjustEvent(EventLedgerRow row)
    {
        return row.ComponentId != Guid.Empty &&
               row.EventType is ForecastEventType.Income or ForecastEventType.Expense or ForecastEventType.Tax &&
               SelectedScenario.Components.Any(component => component.Id == row.ComponentId);
    }

    /// <summary>
    /// Both overloads clear old feedback and pass the same four fields to OpenOccurrenceAdjustment.
    /// </summary>
    private void ShowOccurrenceAdjustment(EventLedgerRow row)
    {
        validationErrors.Clear();
        successMessage = null;
        OpenOccurrenceAdjustment(row.ComponentId, row.Date, row.Description, row.Amount);
    }

    private void ShowOccurrenceAdjustment(CashScheduleItem item)
    {
        validationErrors.Clear();
        successMessage = null;
        OpenOccurrenceAdjustment(item.ComponentId, item.Date, item.Description, item.Amount);
    }

    /// <summary>
    /// The amount is stored as its absolute value, so an outflow shown as -120 edits as 120.
    /// OriginalDate keeps identifying the occurrence even after the user moves Date. Cascading is
    /// pre-ticked when the scenario has clones.
    /// </summary>
    private void OpenOccurrenceAdjustment(Guid componentId, DateOnly date, string description, decimal amount)
    {
        occurrenceDraft = new OccurrenceAdjustmentDraft
        {
            ComponentId = componentId,
            OriginalDate = date,
            Date = date,
            Description = description,
            Amount = Math.Abs(amount),
            ApplyToFuture = false,
            UpdateClonedScenarios = HasCloneDescendants(SelectedScenario)
        };
        showOccurrenceEditor = true;
    }

    /// <summary>
    /// Hides the editor without resetting occurrenceDraft; the next open replaces it entirely.
    /// </summary>
    private void CancelOccurrenceAdjustment()
    {
        validationErrors.Clear();
        showOccurrenceEditor = false;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: positive amount, date inside the scenario
    /// range, then, for series changes, a date not after the series end.
    /// </summary>
    private async Task SaveOccurrenceAdjustment()
    {
        validationErrors.Clear();

        if (occurrenceDraft.Amount <= 0)
        {
            validationErrors.Add("Amount must be greater than zero.");
            return;
        }

        if (occurrenceDraft.Date < SelectedScenario.StartDate || occurrenceDraft.Date > SelectedScenario.EndDate)
        {
            validationErrors.Add("Payment date must be within the selected scenario date range.");
            return;
        }

        // The component is looked up only to read its end date. Open-ended series (null EndDate)
        // skip the series-end check, and single-occurrence moves are limited only by the scenario
        // range.
        var component = SelectedScenario.Components.First(item => item.Id == occurrenceDraft.ComponentId);
        if (occurrenceDraft.ApplyToFuture && component.EndDate is { } endDate && occurrenceDraft.Date > endDate)
        {
            validationErrors.Add("The adjusted date cannot be after the end of the regular payment series.");
            return;
        }

        await Store.UpdateOccurrenceAsync(
            SelectedScenario.Id,
            occurrenceDraft.ComponentId,
            occurrenceDraft.OriginalDate,
            occurrenceDraft.Date,
            occurrenceDraft.Amount,
            occurrenceDraft.ApplyToFuture,
            occurrenceDraft.UpdateClonedScenarios);

        showOccurrenceEditor = false;
        // The message depends on ApplyToFuture. A note about clones is appended when cascading was
        // chosen.
        successMessage = occurrenceDraft.ApplyToFuture
            ? "Regular payment series updated from the selected date and forecast recalculated."
            : "Forecast instance adjusted and forecast recalculated.";
        if (occurrenceDraft.UpdateClonedScenarios)
        {
            successMessage += " Cloned scenarios were also updated.";
        }
    }

    /// <summary>
    /// Colours each scheduler entry by sign; zero counts as inflow. The tooltip shows category and
    /// account.
    /// </summary>
    private static void OnScheduleAppointmentRender(SchedulerAppointmentRenderEventArgs<CashScheduleItem> args)
    {
        if (args.Data is null)
        {
            return;
        }

        args.Attributes["class"] = args.Data.Amount >= 0 ? "rz-appointment money-schedule-in" : "rz-appointment money-schedule-out";
        args.Attributes["title"] = $"{args.Data.Category} - {args.Data.AccountName}";
    }

    /// <summary>
    /// Clicks on entries without data, or not adjustable, are ignored.
    /// </summary>
    private void OnScheduleAppointmentSelect(SchedulerAppointmentSelectEventArgs<CashScheduleItem> args)
    {
        if (args.Data is null || !CanAdjustScheduleItem(args.Data))
        {
            return;
        }

        ShowOccurrenceAdjustment(args.Data);
    }

    /// <summary>
    /// Same rule as CanAdjustEvent, applied to scheduler items instead of ledger rows.
    /// </summary>
    private bool CanAdjustScheduleItem(CashScheduleItem item)
    {
        return item.ComponentId != Guid.Empty &&
               item.EventType is ForecastEventType.Income or ForecastEventType.Expense or ForecastEventType.Tax &&
               SelectedScenario.Components.Any(component => component.Id == item.ComponentId);
    }

    /// <summary>
    /// The dialog is titled by category and month. It shows that month's detail rows with the row's
    /// precomputed total.
    /// </summary>
    private async Task ShowMonthlyCategoryDetails(MonthlyCategoryReportRow row)
    {
        await DialogService.OpenAsync<MonthlyCategoryDetailsDialog>(
            $"{row.Category} - {row.MonthLabel}",
            new Dictionary<string, object?>
            {
                ["Items"] = MonthlyCategoryDetailRows(row),
                ["Total"] = row.Total
            },
            new DialogOptions
            {
                Width = "980px",
                Resizable = true,
                Draggable = true
            });
    }

    /// <summary>
    /// Shows the account's movements up to asOfNowDate, with the row's movement as the total.
    /// </summary>
    private async Task ShowAsOfNowMovementDetails(AccountBalanceRow row)
    {
        await DialogService.OpenAsync<AccountMovementDetailsDialog>(
            $"{row.Name} movement to date",
            new Dictionary<string, object?>
            {
                ["AccountName"] = row.Name,
                ["ReportDate"] = asOfNowDate,
                ["Items"] = AsOfNowMovementDetailRows(row),
                ["Total"] = row.Movement
            },
            new DialogOptions
            {
                Width = "980px",
                Resizable = true,
                Draggable = true
            });
    }

    /// <summary>
    /// Validates first and clears any old success text. The draft is normalised in place, so the
    /// form shows the stored values. The handler then persists display preferences and database
    /// settings, and authentication settings only when that feature is on. Finally it pushes theme
    /// and density to the browser.
    /// </summary>
    private async Task SaveApplicationSettings()
    {
        validationErrors = ValidateApplicationSettings(settingsDraft);
        successMessage = null;
        if (validationErrors.Count > 0)
        {
            return;
        }

        settingsDraft.DisplayDensity = NormaliseDisplayDensity(settingsDraft.DisplayDensity);
        settingsDraft.VisualTheme = NormaliseVisualTheme(settingsDraft.VisualTheme);
        settingsDraft.CurrencySymbol = NormaliseCurrencySymbol(settingsDraft.CurrencySymbol);
        settingsDraft.IndirectTaxName = NormaliseTaxName(settingsDraft.IndirectTaxName);
        await Preferences.SaveAsync(settingsDraft.CurrencySymbol, settingsDraft.IndirectTaxName);
        // A blank connection string is replaced with a provider default before saving.
        await DatabaseSettings.SaveAsync(
            settingsDraft.DatabaseProvider,
            NormaliseDatabaseConnectionString(settingsDraft.DatabaseProvider, settingsDraft.DatabaseConnectionString),
            settingsDraft.DatabaseName,
            settingsDraft.ProtectDatabaseConnectionString);
        if (EntraAuthenticationEnabled)
        {
            await AuthenticationSettings.SaveAsync(
                settingsDraft.AzureAdDomain,
                settingsDraft.AzureAdTenantId,
                settingsDraft.AzureAdClientId,
                settingsDraft.RequiredRoleUser,
                settingsDraft.RequiredRoleAdmin,
                settingsDraft.LogTokenValidatedEvents);
        }
        // Both the set and apply script calls receive normalised values. The apply helpers
        // normalise again, which changes nothing because normalising is idempotent.
        await JS.InvokeVoidAsync("dailyForecastPreferences.setVisualTheme", settingsDraft.VisualTheme);
        await JS.InvokeVoidAsync("dailyForecastPreferences.setDisplayDensity", settingsDraft.DisplayDensity);
        await ApplyVisualThemeAsync(settingsDraft.VisualTheme);
        await ApplyDisplayDensityAsync(settingsDraft.DisplayDensity);
        successMessage = "Preferences saved. Restart DailyForecast to use any database or authentication changes.";
    }

    private async Task ApplyVisualThemeAsync(string visualTheme)
    {
        await JS.InvokeVoidAsync("dailyForecastPreferences.applyVisualTheme", NormaliseVisualTheme(visualTheme));
    }

    private async Task ApplyDisplayDensityAsync(string displayDensity)
    {
        await JS.InvokeVoidAsync("dailyForecastPreferences.applyDisplayDensity", NormaliseDisplayDensity(displayDensity));
    }

    private static string NormaliseVisualTheme(string visualTheme)
    {
        // Only the exact lowercase "dark" is kept. Anything else, including "Dark" or null,
        // becomes DefaultVisualTheme.
        return visualTheme == "dark" ? "dark" : DefaultVisualTheme;
    }

    private static string NormaliseDisplayDensity(string displayDensity)
    {
        // Only the exact string "comfortable" survives. Every other value maps to
        // DefaultDisplayDensity.
        return displayDensity switch
        {
            "comfortable" => "comfortable",
            _ => DefaultDisplayDensity
        };
    }

    private static string FormatActivationLimit(int value)
    {
        // int.MaxValue is the marker for no limit; every other value is printed as is.
        return value == int.MaxValue ? "Unlimited" : value.ToString();
    }

    private static string NormaliseCurrencySymbol(string? value)
    {
        // Trims the value; null or blank falls back to a fixed symbol. Longer values are cut to 8
        // characters, so " US$ " becomes "US$".
        var trimmed = value?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(trimmed) ? "£" : trimmed[..Math.Min(trimmed.Length, 8)];
    }

    private static string NormaliseTaxName(string? value)
    {
        // Same rule as the currency symbol, with "VAT" as the fallback and a 24-character cap.
        var trimmed = value?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(trimmed) ? "VAT" : trimmed[..Math.Min(trimmed.Length, 24)];
    }

    /// <summary>
    /// A non-blank value is kept trimmed. A blank one gets a per-provider local default, and an
    /// unrecognised provider falls back to the SQLite default.
    /// </summary>
    private static string NormaliseDatabaseConnectionString(DatabaseProvider provider, string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            return trimmed;
        }

        return provider switch
        {
            DatabaseProvider.SQLite => DatabaseProviderOptions.DefaultSqliteConnectionString,
            DatabaseProvider.SqlServer => "Server=localhost;Database=dailyForecast;Trusted_Connection=True;TrustServerCertificate=True;",
            DatabaseProvider.MongoDb => "mongodb://localhost:27017",
            _ => DatabaseProviderOptions.DefaultSqliteConnectionString
        };
    }

    /// <summary>
    /// Collects every error rather than stopping at the first. Storage providers are gated by
    /// licence flags. Identity fields are checked only when authentication is enabled and a tenant
    /// ID is entered. Both role names are required in all cases.
    /// </summary>
    private List<string> ValidateApplicationSettings(SettingsDraft draft)
    {
        var errors = new List<string>();
        if (draft.DatabaseProvider == DatabaseProvider.SqlServer && !SqlServerProviderEnabled)
        {
            errors.Add("SQL Server storage is available on Business and higher plans.");
        }
        if (draft.DatabaseProvider == DatabaseProvider.MongoDb && !MongoDbProviderEnabled)
        {
            errors.Add("MongoDB storage is available on Business and higher plans.");
        }
        if (EntraAuthenticationEnabled && !string.IsNullOrWhiteSpace(draft.AzureAdTenantId))
        {
            if (string.IsNullOrWhiteSpace(draft.AzureAdDomain))
            {
                errors.Add("Azure AD domain is required when Entra ID authentication is enabled.");
            }
            if (string.IsNullOrWhiteSpace(draft.AzureAdTenantId))
            {
                errors.Add("Tenant ID is required when Entra ID authentication is enabled.");
            }
            if (string.IsNullOrWhiteSpace(draft.AzureAdClientId))
            {
                errors.Add("Client ID is required when Entra ID authentication is enabled.");
            }
        }
        if (string.IsNullOrWhiteSpace(draft.RequiredRoleUser))
        {
            errors.Add("User role name is required.");
        }
        if (string.IsNullOrWhiteSpace(draft.RequiredRoleAdmin))
        {
            errors.Add("Admin role name is required.");
        }

        return errors;
    }

    /// <summary>
    /// Validates against the current tax name, then saves. The profile type is taken from the
    /// stored organisation, so this form cannot change it. Accounts are sent as new CashAccount
    /// objects built from the draft rows. Cross-profile transfer targets are reloaded only after
    /// the store update completes.
    /// </summary>
    private async Task SaveSettings()
    {
        validationErrors = ValidateSettings(settingsDraft, TaxName);
        successMessage = null;
        if (validationErrors.Count > 0)
        {
            return;
        }

        await Store.UpdateSettingsAsync(
            settingsDraft.OrganisationName,
            settingsDraft.CurrencyCode,
            settingsDraft.CountryCode,
            Store.Organisation.ProfileType,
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
            }).ToList());
        await RefreshCrossProfileTransferTargetsAsync();
        successMessage = "Accounts saved and forecasts recalculated.";
    }

    /// <summary>
    /// False only when opening, in, out and closing are all exactly zero.
    /// </summary>
    private static bool HasBalanceActivity(DailyCashPosition position)
    {
        return position.OpeningBalance != 0m ||
               position.CashIn != 0m ||
               position.CashOut != 0m ||
               position.ClosingBalance != 0m;
    }

    /// <summary>
    /// A negative close is always low. A close below the threshold counts only on days with
    /// activity. With a threshold of 500, an untouched all-zero day is not flagged, while closes of
    /// 200 or -1 are.
    /// </summary>
    private bool IsLowBalancePosition(DailyCashPosition position)
    {
        return position.ClosingBalance < 0m ||
               (position.ClosingBalance < SelectedScenario.Assumptions.LowCashThreshold && HasBalanceActivity(position));
    }

    private static string ChartColor(string? color)
    {
        // Blank or null colours fall back to one fixed colour.
        return !string.IsNullOrWhiteSpace(color) ? color : "#696cff";
    }

    private static string MonthKey(DateOnly date)
    {
        // The zero-padded year-month key sorts as text in the same order as the months.
        return date.ToString("yyyy-MM");
    }

    /// <summary>
    /// Starts from the opening balance of the matching active account, matched case-insensitively,
    /// or 0 if none matches. It adds every forecast event for that account dated on or before the
    /// given day. For example, an opening of 1000 plus events of +200 and -50 gives 1150.
    /// </summary>
    private decimal AccountBalanceAfter(string accountName, DateOnly date)
    {
        var opening = ActiveAccounts.FirstOrDefault(account => account.Name.Equals(accountName, StringComparison.OrdinalIgnoreCase))?.OpeningBalance ?? 0m;
        var movement = Result.Events
            .Where(e => e.Date <= date)
            .Where(e => e.AccountName.Equals(accountName, StringComparison.OrdinalIgnoreCase))
            .Sum(e => e.Amount);
        return opening + movement;
    }
}
