/*
 * Supplies the Workspace page with its injected services, its filter and draft state, and the
 * helpers that turn forecast components into display text, CSS classes and raw values through type
 * switches. Each component helper matches on the component's runtime subtype and falls back to a
 * neutral default for any other type. Scenario clone checks read only the description text. The As
 * of now panel is built by hand with a RenderTreeBuilder: a date input writes asOfNowDate, and the
 * heading text, chart and balance table all render from that state.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using DailyForecast.App.Licensing;
using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using SolvoVik.Licensing.Domain;
using SolvoVik.Licensing.Application;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;

namespace DailyForecast.App.Pages;

public partial class Workspace : IDisposable
{
    [Inject] private ILicenceFeatureService Licence { get; set; } = default!;
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationSettingsStore AuthenticationSettings { get; set; } = default!;
    [Inject] private DatabaseSettingsStore DatabaseSettings { get; set; } = default!;
    [Inject] private ApplicationPreferencesStore Preferences { get; set; } = default!;
    [Inject] private ForecastWorkspaceStore Store { get; set; } = default!;
    /// <summary>
    /// Audit lists start newest first, and the filter and search fields start at "All" or empty,
    /// which shows everything until the user narrows it.
    /// </summary>
    private bool auditNewestFirst = true;
    private string regularPaymentFilter = "All";
    private string regularPaymentSearch = string.Empty;
    private string auditScenarioFilter = string.Empty;
    private string auditSearch = string.Empty;
    private string debtRepaymentPaymentTypeFilter = "All";
    private string reportDatePreset = DatePresetThisMonth;
    private string cashFlowDatePreset = DatePresetFullForecast;
    private string auditDatePreset = DatePresetThisMonth;
    /// <summary>
    /// Taken from the local clock once, when the component is created, so the As of now report
    /// opens on that day until the user picks another date.
    /// </summary>
    private DateOnly asOfNowDate = DateOnly.FromDateTime(DateTime.Today);
    private ScenarioDraft scenarioDraft = new();
    private ComponentDraft componentDraft = new();
    private OccurrenceAdjustmentDraft occurrenceDraft = new();
    private SettingsDraft settingsDraft = new();
    private List<string> validationErrors = [];
    private List<CrossProfileTransferTarget> crossProfileTransferTargets = [];

    /// <summary>
    /// Formats the absolute value with en-GB grouping and puts the minus sign before the symbol, so
    /// -1234.5 with two decimals gives "-", then CurrencySymbol, then "1,234.50", instead of the
    /// symbol sitting between the sign and the digits.
    /// </summary>
    private string FormatMoney(decimal amount, int decimals)
    {
        var formatted = Math.Abs(amount).ToString($"N{decimals}", CultureInfo.GetCultureInfo("en-GB"));
        return amount < 0 ? $"-{CurrencySymbol}{formatted}" : $"{CurrencySymbol}{formatted}";
    }

    /// <summary>
    /// Axis formatter for the chart: null or any value that is not IConvertible gives an empty
    /// label. Anything else is converted with the invariant culture and formatted as money.
    /// </summary>
    private string FormatMoneyAxis(object value)
    {
        if (value is not IConvertible convertible)
        {
            return string.Empty;
        }

        return Money(Convert.ToDecimal(convertible, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Leaves text alone when the tax is named VAT. Otherwise every "VAT" is replaced in any letter
    /// case, so with TaxName "GST" the text "VAT pot" becomes "GST pot".
    /// </summary>
    private string TaxDisplay(string value)
    {
        return TaxName.Equals("VAT", StringComparison.OrdinalIgnoreCase)
            ? value
            : value.Replace("VAT", TaxName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the current culture's abbreviated month name. A month outside 1 to 12 makes the
    /// DateOnly constructor throw ArgumentOutOfRangeException.
    /// </summary>
    private static string MonthLabel(int year, int month) => new DateOnly(year, month, 1).ToString("MMM yyyy");

    private static string ComponentPeriod(ForecastComponent component)
        => component.EndDate is { } endDate
            ? $"{component.StartDate:dd MMM yyyy} to {endDate:dd MMM yyyy}"
            : $"{component.StartDate:dd MMM yyyy}";

    /// <summary>
    /// Money-in covers revenue, funding and one-off events marked In; every other type, loans
    /// included, is styled as money out.
    /// </summary>
    private static string ComponentDirectionClass(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent => "money-in-card",
            FundingComponent => "money-in-card",
            OneOffEventComponent { CashDirection: CashDirection.In } => "money-in-card",
            _ => "money-out-card"
        };

    /// <summary>
    /// Uses the same split as ComponentDirectionClass, giving 0 for money in and 1 for money out,
    /// so sorting on it lists incoming components first.
    /// </summary>
    private static int ComponentDirectionOrder(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent => 0,
            FundingComponent => 0,
            OneOffEventComponent { CashDirection: CashDirection.In } => 0,
            _ => 1
        };

    private static string ComponentFrequency(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent c => c.Frequency.ToString(),
            ExpenseStreamComponent c => c.Frequency.ToString(),
            StaffCostComponent c => c.PaymentFrequency.ToString(),
            LoanComponent c => c.RepaymentFrequency.ToString(),
            OneOffEventComponent => "One-off",
            AssetPurchaseComponent => "One-off",
            FundingComponent => "One-off",
            TaxLiabilityComponent => "One-off",
            _ => "Custom"
        };

    /// <summary>
    /// Staff cost is shown as a monthly figure: gross 30000, employer NI 3000 and pension 1200
    /// total 34200, and dividing by 12 gives 2850 per month. A loan shows its principal coming in
    /// and its repayment going out.
    /// </summary>
    private string ComponentAmount(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent c => $"+{Money(c.Amount)}",
            ExpenseStreamComponent c => $"-{Money(c.Amount)}",
            StaffCostComponent c => $"-{Money((c.GrossSalary + c.EmployerNi + c.PensionContribution) / 12m)} monthly",
            OneOffEventComponent c => $"{(c.CashDirection == CashDirection.In ? "+" : "-")}{Money(c.Amount)}",
            AssetPurchaseComponent c => $"-{Money(c.PurchaseAmount)}",
            FundingComponent c => $"+{Money(c.Amount)}",
            TaxLiabilityComponent c => $"-{Money(c.Amount)}",
            LoanComponent c => $"+{Money(c.Principal)} / -{Money(c.RepaymentAmount)}",
            _ => "-"
        };

    /// <summary>
    /// Gives the same figures as ComponentAmount without sign or text. A loan yields only its
    /// repayment amount, and unknown types give 0.
    /// </summary>
    private static decimal ComponentRawAmount(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent c => c.Amount,
            ExpenseStreamComponent c => c.Amount,
            StaffCostComponent c => (c.GrossSalary + c.EmployerNi + c.PensionContribution) / 12m,
            OneOffEventComponent c => c.Amount,
            AssetPurchaseComponent c => c.PurchaseAmount,
            FundingComponent c => c.Amount,
            TaxLiabilityComponent c => c.Amount,
            LoanComponent c => c.RepaymentAmount,
            _ => 0m
        };

    /// <summary>
    /// Types without a recurring schedule, one-offs included, report Monthly.
    /// </summary>
    private static Frequency ComponentRawFrequency(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent c => c.Frequency,
            ExpenseStreamComponent c => c.Frequency,
            StaffCostComponent c => c.PaymentFrequency,
            LoanComponent c => c.RepaymentFrequency,
            _ => Frequency.Monthly
        };

    /// <summary>
    /// Revenue uses its own terms, expenses use the supplier's terms, and asset purchases use their
    /// own. Every other type is paid at 0 days.
    /// </summary>
    private static int ComponentPaymentTerms(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent c => c.PaymentTermsDays,
            ExpenseStreamComponent c => c.SupplierPaymentTermsDays,
            AssetPurchaseComponent c => c.PaymentTermsDays,
            _ => 0
        };

    /// <summary>
    /// Unknown component types are attributed to "Main Current Account".
    /// </summary>
    private static string ComponentAccountName(ForecastComponent component)
        => component switch
        {
            RevenueStreamComponent c => c.AccountName,
            ExpenseStreamComponent c => c.AccountName,
            StaffCostComponent c => c.AccountName,
            LoanComponent c => c.AccountName,
            AssetPurchaseComponent c => c.AccountName,
            FundingComponent c => c.AccountName,
            TaxLiabilityComponent c => c.AccountName,
            OneOffEventComponent c => c.AccountName,
            _ => "Main Current Account"
        };

    /// <summary>
    /// Parts are joined in a fixed order: tax pot, corporation tax pot, custom splits, repayment
    /// account, stop rule. A component with a tax pot and two distributions gives "Routes to "
    /// followed by TaxPotLabel and ", 2 custom splits". With nothing set, the result is just
    /// "Routes to ".
    /// </summary>
    private string DistributionSummary(ForecastComponent component)
    {
        var parts = new List<string>();
        if (component.ReserveVatToPot)
        {
            parts.Add(TaxPotLabel);
        }

        if (component.ReserveTaxToPot)
        {
            parts.Add("corporation tax pot");
        }

        if (component.Distributions.Count > 0)
        {
            parts.Add($"{component.Distributions.Count} custom split{(component.Distributions.Count == 1 ? string.Empty : "s")}");
        }
        if (!string.IsNullOrWhiteSpace(component.RepaymentAccountName)) parts.Add($"repays {component.RepaymentAccountName}");
        if (component.StopWhenRepaymentAccountCleared) parts.Add("stops when repaid");

        return "Routes to " + string.Join(", ", parts);
    }

    /// <summary>
    /// Exact match that ignores case, so "debt repayment" matches but "Debt Repayments" does not.
    /// </summary>
    private static bool IsDebtRepaymentCategory(string category)
        => category.Equals("Debt Repayment", StringComparison.OrdinalIgnoreCase);

    private static bool IsCloneOf(ForecastScenario scenario, ForecastScenario sourceScenario)
    {
        // For a source named Base, "Clone of Base." and "Clone of Base (copy)" match, while "Clone
        // of Baseline" and "Clone of Base 2" do not.
        var sourceName = sourceScenario.Name;
        // Matching ignores case and looks for the phrase anywhere in the description, so extra
        // text around "Clone of <name>" still counts, unless the name runs on into a word, as a
        // longer name that begins with it does.
        return scenario.Description.Equals($"Clone of {sourceName}", StringComparison.OrdinalIgnoreCase) ||
               Regex.IsMatch(scenario.Description, Regex.Escape($"Clone of {sourceName}") + @"(?!\w| \w)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Breadth-first search from the source. The source's own Id is marked visited so it never
    /// counts as its own clone.
    /// </summary>
    private bool HasCloneDescendants(ForecastScenario sourceScenario)
    {
        var visited = new HashSet<Guid> { sourceScenario.Id };
        var queue = new Queue<ForecastScenario>();
        queue.Enqueue(sourceScenario);

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            // Returns true on the first scenario whose description marks it as a clone of the
            // dequeued parent, so the search stops at the first hit.
            foreach (var child in Store.Scenarios.Where(scenario =>
                !visited.Contains(scenario.Id) &&
                IsCloneOf(scenario, parent)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Goes by the ComponentType enum, not the runtime subtype. Only revenue and expense streams
    /// get a coloured class.
    /// </summary>
    private static string ComponentTypeClass(ForecastComponent component)
        => component.ComponentType switch
        {
            ForecastComponentType.RevenueStream => "type-income",
            ForecastComponentType.ExpenseStream => "type-expense",
            _ => "type-neutral"
        };

    /// <summary>
    /// Every type except RevenueStream maps to Out, funding included.
    /// </summary>
    private static CashDirection DirectionForType(ForecastComponentType type)
        => type == ForecastComponentType.RevenueStream ? CashDirection.In : CashDirection.Out;

    /// <summary>
    /// Scans every event in Result on each call, counting those whose ComponentId equals this
    /// component's Id.
    /// </summary>
    private int EventCount(ForecastComponent component)
        => Result.Events.Count(e => e.ComponentId == component.Id);

    private void RenderAsOfNowPanel(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals because Blazor diffs the render tree by them. Inside
        // the row loop, each call site keeps the same number on every iteration.
        builder.OpenElement(805, "div");
        builder.AddAttribute(806, "class", "panel-title compact-title");
        builder.OpenElement(807, "div");
        builder.AddMarkupContent(808, "<h2>As of now</h2>");
        builder.OpenElement(809, "p");
        builder.AddContent(810, "Account and pot balances as of ");
        builder.AddContent(811, asOfNowDate.ToString("dd MMM yyyy"));
        builder.AddContent(812, " using forecast events posted up to that date.");
        builder.CloseElement();
        builder.CloseElement();
        // Adds a space between the title block and the date label, as markup whitespace would.
        builder.AddMarkupContent(813, " ");
        builder.OpenElement(814, "label");
        builder.AddAttribute(815, "class", "inline-date-filter");
        builder.AddMarkupContent(816, "<span>Report date</span> ");
        builder.OpenComponent<InputDate<DateOnly>>(817);
        builder.AddAttribute(818, "class", "form-control");
        builder.AddComponentParameter(819, "Value", asOfNowDate);
        // The callback is created with this component as its receiver, so the component re-renders
        // after a date is picked and the heading, chart and table read the new asOfNowDate.
        builder.AddComponentParameter(820, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => asOfNowDate = value));
        // InputDate throws if ValueExpression is missing, because it needs that expression to
        // identify the bound field.
        builder.AddComponentParameter(821, "ValueExpression", (Expression<Func<DateOnly>>)(() => asOfNowDate));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(823, "div");
        builder.AddAttribute(824, "class", "report-chart");
        builder.OpenComponent<RadzenChart>(825);
        builder.AddAttribute(826, "ChildContent", (RenderFragment)(chart =>
        {
            chart.OpenComponent<RadzenColumnSeries<AccountBalanceChartRow>>(827);
            chart.AddComponentParameter(828, "Data", AsOfNowChartRows);
            chart.AddComponentParameter(829, "CategoryProperty", "Name");
            chart.AddComponentParameter(830, "ValueProperty", "Balance");
            chart.AddComponentParameter(831, "Title", "Balance");
            // The same colour set is passed for both fill and stroke, so each column is drawn in a
            // single colour.
            chart.AddComponentParameter(832, "Fills", AsOfNowChartColors);
            chart.AddComponentParameter(833, "Strokes", AsOfNowChartColors);
            chart.AddAttribute(834, "TooltipTemplate", (RenderFragment<AccountBalanceChartRow>)(row => tooltip =>
            {
                tooltip.OpenElement(835, "div");
                tooltip.AddAttribute(836, "class", "chart-tooltip");
                tooltip.OpenElement(837, "strong");
                tooltip.AddContent(838, row.Name);
                tooltip.CloseElement();
                tooltip.AddMarkupContent(839, " ");
                tooltip.OpenElement(840, "span");
                tooltip.AddContent(841, Money(row.Balance));
                tooltip.CloseElement();
                tooltip.CloseElement();
            }));
            chart.CloseComponent();
            chart.OpenComponent<RadzenCategoryAxis>(843);
            chart.CloseComponent();
            chart.OpenComponent<RadzenValueAxis>(845);
            // Axis tick values pass through FormatMoneyAxis, which blanks any value it cannot
            // convert.
            chart.AddComponentParameter(846, "Formatter", new Func<object, string>(FormatMoneyAxis));
            chart.AddAttribute(847, "ChildContent", (RenderFragment)(axis =>
            {
                axis.OpenComponent<RadzenGridLines>(848);
                axis.AddComponentParameter(849, "Visible", true);
                axis.CloseComponent();
            }));
            chart.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(851, "table");
        builder.AddAttribute(852, "class", "table table-sm forecast-table");
        builder.AddMarkupContent(853, "<thead><tr><th>Account / Pot</th><th>Type</th><th>Opening</th><th>Movement to date</th><th>Balance now</th></tr></thead>");
        builder.OpenElement(854, "tbody");
        foreach (var row in AsOfNowRows)
        {
            builder.OpenElement(855, "tr");
            builder.OpenElement(856, "td");
            builder.AddContent(857, row.Name);
            builder.CloseElement();
            builder.OpenElement(859, "td");
            builder.AddContent(860, AccountTypeLabel(row.AccountType));
            builder.CloseElement();
            builder.OpenElement(862, "td");
            builder.AddContent(863, Money(row.OpeningBalance));
            builder.CloseElement();
            builder.OpenElement(865, "td");
            // The movement figure is a link with href "#". Preventing the default click stops the
            // browser following that href, so only the details dialog handler runs.
            builder.OpenElement(866, "a");
            builder.AddAttribute(867, "href", "#");
            builder.AddAttribute(868, "class", "table-link " + (row.Movement < 0 ? "money-out" : "money-in"));
            builder.AddEventPreventDefaultAttribute(869, "onclick", true);
            // Each iteration's foreach variable is captured, so every link opens the details for
            // its own row.
            builder.AddAttribute(870, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsOfNowMovementDetails(row)));
            builder.AddContent(871, Money(row.Movement));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(873, "td");
            // A zero balance is styled as money in; only negative values get the money-out class.
            builder.AddAttribute(874, "class", row.Balance < 0 ? "money-out" : "money-in");
            builder.AddContent(875, Money(row.Balance));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
