/*
 * Part of the Workspace component. It draws the Director Loan Account report directly into a
 * RenderTreeBuilder: a heading with the report end date, then a Radzen column chart or an
 * empty-state message, then a one-row summary table when a report exists. It also declares the
 * mutable draft and row classes that forms, imports and schedule views read and write. Small
 * helpers turn forecast events into ledger rows that carry a closing balance, and resolve payment
 * distribution targets against the organisation store and the cross-profile transfer target list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using DailyForecast.Engine;
using System.Text.Json;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Radzen.Blazor;
using System;

namespace DailyForecast.App.Pages;

public partial class Workspace : IDisposable
{
    /// <summary>
    /// Emits three sibling blocks in a fixed order: the title panel, the chart container and the
    /// table. Each builder call uses a literal sequence number, and Blazor's diffing compares
    /// output by those numbers. Any new call needs its own constant number, distinct within this
    /// method, and an existing number should never be reused for a different call site.
    /// </summary>
    private void RenderDirectorLoanReport(RenderTreeBuilder builder)
    {
        // The three CloseElement calls after the date close the paragraph, then the inner div,
        // then the outer panel div. They must stay balanced with the three Open calls.
        builder.OpenElement(1133, "div");
        builder.AddAttribute(1134, "class", "panel-title compact-title");
        builder.OpenElement(1135, "div");
        builder.AddMarkupContent(1136, "<h2>Director Loan Account</h2>");
        builder.OpenElement(1137, "p");
        builder.AddContent(1138, "Positive balance means the director owes the company. Negative balance means the company owes the director. Balance is shown at ");
        builder.AddContent(1139, ReportEndDate.ToString("dd MMM yyyy"));
        builder.AddContent(1140, ".");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The chart container div is emitted whether or not a report exists, so the layout keeps
        // its slot. The empty-state message is placed inside it.
        builder.OpenElement(1142, "div");
        builder.AddAttribute(1143, "class", "report-chart");
        if (DirectorLoanReport is not null)
        {
            builder.OpenComponent<RadzenChart>(1144);
            // The chart's series and axes are built inside a child RenderFragment with its own
            // builder, so their sequence numbers belong to that nested fragment.
            builder.AddAttribute(1145, "ChildContent", (RenderFragment)(chart =>
            {
                chart.OpenComponent<RadzenColumnSeries<DirectorLoanChartRow>>(1146);
                chart.AddComponentParameter(1147, "Data", DirectorLoanChartRows);
                // Radzen resolves these strings as property names on DirectorLoanChartRow, so they
                // have to match the Name and Amount properties of that type.
                chart.AddComponentParameter(1148, "CategoryProperty", "Name");
                chart.AddComponentParameter(1149, "ValueProperty", "Amount");
                chart.AddComponentParameter(1150, "Title", "Amount");
                chart.AddComponentParameter(1151, "Fill", "#ffab00");
                // The tooltip is a RenderFragment<T>, so it is rendered once per hovered row. It
                // shows the row name and the amount formatted through Money.
                chart.AddAttribute(1152, "TooltipTemplate", (RenderFragment<DirectorLoanChartRow>)(row => tooltip =>
                {
                    tooltip.OpenElement(1153, "div");
                    tooltip.AddAttribute(1154, "class", "chart-tooltip");
                    tooltip.OpenElement(1155, "strong");
                    tooltip.AddContent(1156, row.Name);
                    tooltip.CloseElement();
                    tooltip.OpenElement(1158, "span");
                    tooltip.AddContent(1159, Money(row.Amount));
                    tooltip.CloseElement();
                    tooltip.CloseElement();
                }));
                chart.CloseComponent();

                chart.OpenComponent<RadzenCategoryAxis>(1161);
                chart.CloseComponent();

                chart.OpenComponent<RadzenValueAxis>(1163);
                // Tick labels on the value axis are produced by FormatMoneyAxis, so the axis can
                // share the money formatting used elsewhere in the report.
                chart.AddComponentParameter(1164, "Formatter", new Func<object, string>(FormatMoneyAxis));
                chart.AddAttribute(1165, "ChildContent", (RenderFragment)(axis =>
                {
                    axis.OpenComponent<RadzenGridLines>(1166);
                    axis.AddComponentParameter(1167, "Visible", true);
                    axis.CloseComponent();
                }));
                chart.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(1168, "<p class=\"empty-state\">No Director Loan Account is configured for this organisation.</p>");
        }
        builder.CloseElement();

        // The property is read once into a local, so every cell below uses the same report
        // instance. When the report is null no table is rendered at all, only the empty-state
        // message above.
        var report = DirectorLoanReport;
        if (report is not null)
        {
            builder.OpenElement(1169, "table");
            builder.AddAttribute(1170, "class", "table table-sm forecast-table");
            builder.AddMarkupContent(1171, "<thead><tr><th>Account</th><th>Balance at report end</th><th>S455 deadline</th><th>Potential S455 tax</th><th>Status</th></tr></thead>");
            builder.OpenElement(1172, "tbody");
            builder.OpenElement(1173, "tr");

            builder.OpenElement(1174, "td");
            builder.AddContent(1175, report.AccountName);
            builder.CloseElement();

            builder.OpenElement(1177, "td");
            // A positive balance means the director owes the company and is styled as money-out.
            // Zero and negative balances are styled as money-in. For example, 1500 gives
            // money-out, while 0 and -200 both give money-in.
            builder.AddAttribute(1178, "class", report.Balance > 0M ? "money-out" : "money-in");
            builder.AddContent(1179, Money(report.Balance));
            builder.CloseElement();

            builder.OpenElement(1181, "td");
            builder.AddContent(1182, report.RepaymentDeadline.ToString("dd MMM yyyy"));
            builder.CloseElement();

            builder.OpenElement(1184, "td");
            // A tax of zero or less gets an empty class, so only a positive potential S455 charge
            // is highlighted.
            builder.AddAttribute(1185, "class", report.PotentialS455Tax > 0M ? "money-out" : "");
            builder.AddContent(1186, Money(report.PotentialS455Tax));
            builder.CloseElement();

            builder.OpenElement(1188, "td");
            builder.OpenElement(1189, "span");
            builder.AddAttribute(1190, "class", "status-pill");
            builder.AddContent(1191, report.Status);
            builder.CloseElement();
            builder.CloseElement();

            // These close the row, the tbody and the table, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Editable state for a scenario form. Both identifiers are nullable, so a draft can exist with
    /// neither set.
    /// </summary>
    private sealed class ScenarioDraft
    {
        public Guid? ScenarioId { get; set; }
        public Guid? SourceScenarioId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal OpeningBankBalance { get; set; }
    }

    /// <summary>
    /// Both records pair a stored value with a display name for selectable options.
    /// </summary>
    private sealed record MonthOption(int Value, string Name);
    private sealed record DatePresetOption(string Value, string Name);

    /// <summary>
    /// Mutable form model for a forecast component. Type is backed by the private type field, and
    /// setting it can overwrite Frequency. In an object initializer, assigning Frequency after Type
    /// keeps the assigned Frequency, while assigning it before can be overwritten.
    /// </summary>
    private sealed class ComponentDraft
    {
        public Guid? ComponentId { get; set; }
        public ForecastComponentType Type
        {
            get => type;
            // Switching to OneOffEvent always clears Frequency to OneOff, since a one-off has no
            // repeat. Switching away from OneOffEvent restores Monthly only when Frequency is
            // still OneOff, so a frequency the user already picked is kept.
            set
            {
                // The old type is captured before it is overwritten, because the switch-away
                // branch needs to know that the component was a one-off.
                var previousType = type;
                type = value;
                if (type == ForecastComponentType.OneOffEvent)
                {
                    Frequency = Frequency.OneOff;
                }
                else if (previousType == ForecastComponentType.OneOffEvent && Frequency == Frequency.OneOff)
                {
                    Frequency = Frequency.Monthly;
                }
            }
        }
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public decimal StartingBalance { get; set; }
        public string RepaymentAccountName { get; set; } = string.Empty;
        public DateOnly StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public Frequency Frequency { get; set; }
        public PaymentBucket Bucket { get; set; }
        public bool ReserveVatToPot { get; set; }
        public bool ReserveTaxToPot { get; set; }
        public bool StopWhenRepaymentAccountCleared { get; set; }
        public CashDirection OneOffDirection { get; set; }
        public int PaymentTermsDays { get; set; }
        /// <summary>
        /// A new draft starts with an empty distribution list rather than null.
        /// </summary>
        public List<DistributionDraft> Distributions { get; set; } = [];
        public bool UpdateClonedScenarios { get; set; }
        private ForecastComponentType type;
    }

    /// <summary>
    /// Holds both OriginalDate and Date, so the occurrence's starting date stays available after
    /// the date is edited.
    /// </summary>
    private sealed class OccurrenceAdjustmentDraft
    {
        public Guid ComponentId { get; set; }
        public DateOnly OriginalDate { get; set; }
        public DateOnly Date { get; set; }
        public decimal Amount { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool ApplyToFuture { get; set; }
        public bool UpdateClonedScenarios { get; set; }
    }

    private sealed class DistributionDraft
    {
        /// <summary>
        /// A fresh Guid is assigned on construction, so each new row has a distinct key before it
        /// is saved.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public DistributionType DistributionType { get; set; } = DistributionType.Percentage;
        public string Name { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Value { get; set; }
        public string TargetKey { get; set; } = string.Empty;
        public bool CascadeToTargetScenarioClones { get; set; }
    }

    /// <summary>
    /// One parsed import row. Frequency defaults to Monthly and OneOffDirection defaults to In, so
    /// a row that never sets them keeps those values.
    /// </summary>
    private sealed class RegularPaymentImportRow
    {
        public int RowNumber { get; set; }
        public ForecastComponentType Type { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal StartingBalance { get; set; }
        public string Category { get; set; } = string.Empty;
        public string AccountOrPot { get; set; } = string.Empty;
        public string PaymentSourceAccount { get; set; } = string.Empty;
        public Frequency Frequency { get; set; } = Frequency.Monthly;
        public PaymentBucket Bucket { get; set; }
        public CashDirection OneOffDirection { get; set; } = CashDirection.In;
        public DateOnly StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public int PaymentTermsDays { get; set; }
        public bool ReserveVatToPot { get; set; }
        public bool ReserveTaxToPot { get; set; }
        public bool StopWhenRepaid { get; set; }
        public List<PaymentDistribution> Distributions { get; set; } = [];
    }

    /// <summary>
    /// The defaults describe a VAT quarter starting in month 1, paid 2 months after quarter end on
    /// day 7, and a financial year starting on day 1 of month 4. The symbol defaults to "£", the
    /// indirect tax name to "VAT", and connection-string protection to on.
    /// </summary>
    private sealed class SettingsDraft
    {
        public string OrganisationName { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;
        public string CountryCode { get; set; } = string.Empty;
        public bool VatRegistered { get; set; }
        public decimal DefaultVatRate { get; set; }
        public decimal CorporationTaxRate { get; set; }
        public bool AutomaticallyDeductVatPayments { get; set; }
        public int VatQuarterStartMonth { get; set; } = 1;
        public int VatPaymentMonthsAfterQuarterEnd { get; set; } = 2;
        public int VatPaymentDayOfMonth { get; set; } = 7;
        public int FinancialYearStartMonth { get; set; } = 4;
        public int FinancialYearStartDay { get; set; } = 1;
        public DateOnly ForecastStartDate { get; set; }
        public DateOnly ForecastEndDate { get; set; }
        public string DisplayDensity { get; set; } = DefaultDisplayDensity;
        public string VisualTheme { get; set; } = DefaultVisualTheme;
        public string CurrencySymbol { get; set; } = "£";
        public string IndirectTaxName { get; set; } = "VAT";
        public List<CashAccountDraft> CashAccounts { get; set; } = [];
        public DatabaseProvider DatabaseProvider { get; set; }
        public string DatabaseConnectionString { get; set; } = DatabaseProviderOptions.DefaultSqliteConnectionString;
        public string DatabaseName { get; set; } = "dailyForecast";
        public bool ProtectDatabaseConnectionString { get; set; } = true;
        public string AzureAdDomain { get; set; } = string.Empty;
        public string AzureAdTenantId { get; set; } = string.Empty;
        public string AzureAdClientId { get; set; } = string.Empty;
        public string RequiredRoleUser { get; set; } = AuthenticationSettingsOptions.DefaultUserRole;
        public string RequiredRoleAdmin { get; set; } = AuthenticationSettingsOptions.DefaultAdminRole;
        public bool LogTokenValidatedEvents { get; set; }
    }

    private sealed class CashAccountDraft
    {
        /// <summary>
        /// Each new account draft gets its own Guid, starts active, and uses a fixed default chart
        /// colour until one is chosen.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public CashAccountType AccountType { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool ShowOnDashboard { get; set; }
        public bool IsActive { get; set; } = true;
        public string ChartColor { get; set; } = "#03c3ec";
    }

    /// <summary>
    /// Carries the event's DateOnly Date alongside DateTime Start and End values, plus display text
    /// and amount, for one schedule entry.
    /// </summary>
    private sealed class CashScheduleItem
    {
        public Guid ComponentId { get; set; }
        public ForecastEventType EventType { get; set; }
        public DateOnly Date { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// The closing balance is taken from the last daily position whose date is on or before the
    /// event date. If no such position exists, for example an event dated before the first forecast
    /// day, it falls back to the KPI opening balance. With positions for 1, 2 and 3 January, an
    /// event on 2 January gets the 2 January closing balance. An event after 3 January gets the 3
    /// January balance, provided the list is in date order. Each call scans the list again.
    /// </summary>
    private EventLedgerRow EventToLedgerRow(DailyForecast.Domain.ForecastEvent e)
    {
        var closingBalance = Result.DailyCashPositions.LastOrDefault(d => d.Date <= e.Date)?.ClosingBalance
            ?? Result.Kpis.OpeningBalance;
        return new EventLedgerRow(e.ComponentId, e.Type, e.Date, e.Description, e.AccountName, e.Category, e.Bucket, e.Amount, closingBalance);
    }

    private string DistributionTargetText(PaymentDistribution distribution)
    {
        // If no organisation matches the target id, or its name is blank, only the account name is
        // shown. Otherwise the organisation is appended in brackets, so account "Savings" in
        // organisation "Branch" becomes "Savings (Branch)".
        var organisationName = Store.Organisations.FirstOrDefault(org => org.Id == distribution.TargetOrganisationId)?.Name;
        return string.IsNullOrWhiteSpace(organisationName)
            ? distribution.AccountName
            : $"{distribution.AccountName} ({organisationName})";
    }

    /// <summary>
    /// A target matches only when all three of organisation, scenario and account ids are equal to
    /// the distribution's. The first match is returned, and the result is null when none match.
    /// </summary>
    private CrossProfileTransferTarget? SelectedCrossProfileTransferTarget(PaymentDistribution distribution)
        => CrossProfileTransferTargets.FirstOrDefault(target =>
            target.OrganisationId == distribution.TargetOrganisationId &&
            target.ScenarioId == distribution.TargetScenarioId &&
            target.AccountId == distribution.TargetAccountId);
}
