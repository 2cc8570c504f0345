/*
 * Shows one account's forecast movements in a dialog whose render tree is built by hand, with four
 * multi-select filters, pages of twenty rows and a total of the filtered amounts. OnParametersSet
 * turns Items into filter options and drops selections those options no longer contain. Each
 * render reads computed properties that re-filter and re-sort Items from the four selection
 * fields. A dropdown change writes its selection through ValueChanged and sends the view back to
 * the first page. Money and tax wording come from the injected preferences, which are initialised
 * when the component first starts.
 */
using System.Linq.Expressions;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace DailyForecast.App.Shared;

public class AccountMovementDetailsDialog : ComponentBase
{
    /// <summary>
    /// Rows per page, shared by PagedItems, PageCount, PageStart and PageEnd.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Zero-based page index; the page label shows it plus one, and filter changes or a shrinking
    /// result set reset or clamp it.
    /// </summary>
    private int page;
    /// <summary>
    /// An empty selection means no filter on that field; each selection field is bound two-way to
    /// one dropdown.
    /// </summary>
    private IEnumerable<string> selectedMonths = Array.Empty<string>();
    private IEnumerable<string> selectedNames = Array.Empty<string>();
    private IEnumerable<string> selectedTypes = Array.Empty<string>();
    private IEnumerable<string> selectedCategories = Array.Empty<string>();
    /// <summary>
    /// Rebuilt from Items on every parameter update; each option's Value is the exact text the
    /// matching filter compares against.
    /// </summary>
    private List<FilterOption> monthOptions = [];
    private List<FilterOption> nameOptions = [];
    private List<FilterOption> typeOptions = [];
    private List<FilterOption> categoryOptions = [];

    [Parameter]
    public string AccountName { get; set; } = string.Empty;

    [Parameter]
    public DateOnly ReportDate { get; set; }

    [Parameter]
    public IReadOnlyList<ForecastEvent> Items { get; set; } = [];

    [Parameter]
    public decimal Total { get; set; }

    [Inject]
    private ApplicationPreferencesStore Preferences { get; set; } = default!;

    [Inject]
    private DialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Loads the currency symbol and indirect tax name that MoneyExact and TaxDisplay read during
    /// rendering.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Preferences.InitialiseAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed constants per code position, so the loop below reuses the same
    /// numbers 71 to 82 for every row; FilteredItems is recomputed on each access, so one render
    /// filters and sorts Items several times.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "category-detail-dialog");

        builder.OpenElement(2, "p");
        // With 12 Items and 5 passing the filters, this reads as the sum of those 5 amounts, "from
        // 5 of 12 forecast items".
        builder.AddContent(3, MoneyExact(FilteredTotal));
        builder.AddContent(4, " movement for ");
        builder.AddContent(5, AccountName);
        builder.AddContent(6, " from ");
        builder.AddContent(7, FilteredItems.Count);
        builder.AddContent(8, " of ");
        builder.AddContent(9, Items.Count);
        builder.AddContent(10, " forecast items up to ");
        builder.AddContent(11, ReportDate.ToString("dd MMM yyyy"));
        builder.AddContent(12, ".");
        builder.CloseElement();

        builder.OpenElement(13, "details");
        builder.AddAttribute(14, "class", "dialog-filter-panel");
        builder.AddMarkupContent(15, "<summary>Filters</summary>\n");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "dialog-filter-grid");
        // Each filter takes one outer sequence number and opens its own region, so its inner
        // numbers can restart at zero in every call.
        RenderFilter(builder, 18, "Month", "All months", monthOptions, selectedMonths, value => selectedMonths = value, () => selectedMonths);
        builder.AddMarkupContent(19, "\n");
        RenderFilter(builder, 20, "Name / description", "All names", nameOptions, selectedNames, value => selectedNames = value, () => selectedNames);
        builder.AddMarkupContent(21, "\n");
        RenderFilter(builder, 22, "Type", "All types", typeOptions, selectedTypes, value => selectedTypes = value, () => selectedTypes);
        builder.AddMarkupContent(23, "\n");
        RenderFilter(builder, 24, "Category", "All categories", categoryOptions, selectedCategories, value => selectedCategories = value, () => selectedCategories);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "form-actions compact-actions");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "btn btn-outline-dark");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        // The button is disabled while no field has a non-blank selection.
        builder.AddAttribute(32, "disabled", !HasFilters);
        builder.AddContent(33, "Clear filters");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "panel-title compact-title");
        builder.OpenElement(36, "div");
        builder.OpenElement(37, "p");
        builder.AddContent(38, "Showing ");
        // With 45 filtered items on page index 2, this shows "41-45 of 45".
        builder.AddContent(39, PageStart);
        builder.AddContent(40, "-");
        builder.AddContent(41, PageEnd);
        builder.AddContent(42, " of ");
        builder.AddContent(43, FilteredItems.Count);
        builder.AddContent(44, " forecast items.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "pagination-controls");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "btn btn-outline-dark");
        builder.AddAttribute(51, "disabled", !CanPageBack);
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
        builder.AddContent(53, "Previous");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");
        builder.OpenElement(55, "span");
        builder.AddContent(56, "Page ");
        builder.AddContent(57, page + 1);
        builder.AddContent(58, " of ");
        builder.AddContent(59, PageCount);
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "type", "button");
        builder.AddAttribute(63, "class", "btn btn-outline-dark");
        builder.AddAttribute(64, "disabled", !CanPageForward);
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        builder.AddContent(66, "Next");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(67, "table");
        builder.AddAttribute(68, "class", "table table-sm forecast-table");
        builder.AddMarkupContent(69, "<thead><tr><th>Date</th>\n<th>Name / description</th>\n<th>Type</th>\n<th>Category</th>\n<th>Amount</th></tr></thead>\n");
        builder.OpenElement(70, "tbody");
        // Only the current page's slice is rendered, not the whole filtered list.
        foreach (var item in PagedItems)
        {
            builder.OpenElement(71, "tr");
            builder.OpenElement(72, "td");
            builder.AddContent(73, item.Date.ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.OpenElement(74, "td");
            builder.AddContent(75, TaxDisplay(item.Description));
            builder.CloseElement();
            builder.OpenElement(76, "td");
            builder.AddContent(77, ForecastTypeLabel(item.Type));
            builder.CloseElement();
            builder.OpenElement(78, "td");
            builder.AddContent(79, CategoryDisplay(item.Category));
            builder.CloseElement();
            builder.OpenElement(80, "td");
            // Zero amounts count as money in; only negative amounts get the money-out class.
            builder.AddAttribute(81, "class", item.Amount < 0 ? "money-out" : "money-in");
            builder.AddContent(82, MoneyExact(item.Amount));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "form-actions");
        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "type", "button");
        builder.AddAttribute(87, "class", "btn btn-outline-dark");
        // Closes the dialog without passing a result.
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DialogService.Close()));
        builder.AddContent(89, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits the Value, ValueChanged and ValueExpression parameters that two-way binding needs,
    /// with valueChanged writing the caller's selection field. The Change callback resets the page
    /// so a narrower selection cannot leave the view past the last page.
    /// </summary>
    private void RenderFilter(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        string placeholder,
        List<FilterOption> options,
        IEnumerable<string> value,
        Action<IEnumerable<string>> valueChanged,
        Expression<Func<IEnumerable<string>>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddMarkupContent(1, $"<span>{label}</span>\n");
        builder.OpenComponent<RadzenDropDown<IEnumerable<string>>>(2);
        builder.AddComponentParameter(3, "Data", options);
        builder.AddComponentParameter(4, "TextProperty", "Text");
        builder.AddComponentParameter(5, "ValueProperty", "Value");
        builder.AddComponentParameter(6, "Multiple", true);
        builder.AddComponentParameter(7, "Chips", true);
        builder.AddComponentParameter(8, "AllowClear", true);
        builder.AddComponentParameter(9, "AllowFiltering", true);
        builder.AddComponentParameter(10, "Placeholder", placeholder);
        builder.AddComponentParameter(11, "Change", EventCallback.Factory.Create<object>(this, _ => ResetPage()));
        builder.AddComponentParameter(12, "class", "radzen-filter-select");
        builder.AddComponentParameter(13, "Value", value);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, valueChanged));
        builder.AddComponentParameter(15, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// An empty set lets every item through for that field; otherwise the item's key must be in the
    /// set, ignoring case. Type and category are matched by their display labels, the same text the
    /// options hold. Name is matched on the raw Description, while the table shows the
    /// tax-substituted text. The result is sorted by date, then description.
    /// </summary>
    private List<ForecastEvent> FilteredItems =>
        Items
            .Where(item => !SelectedMonthSet.Any() || SelectedMonthSet.Contains(MonthKey(item)))
            .Where(item => !SelectedNameSet.Any() || SelectedNameSet.Contains(item.Description))
            .Where(item => !SelectedTypeSet.Any() || SelectedTypeSet.Contains(ForecastTypeLabel(item.Type)))
            .Where(item => !SelectedCategorySet.Any() || SelectedCategorySet.Contains(CategoryDisplay(item.Category)))
            .OrderBy(item => item.Date)
            .ThenBy(item => item.Description)
            .ToList();

    /// <summary>
    /// Page index 1 skips 20 items and takes up to the next 20.
    /// </summary>
    private IEnumerable<ForecastEvent> PagedItems =>
        FilteredItems
            .Skip(page * PageSize)
            .Take(PageSize);

    /// <summary>
    /// Never below 1, so an empty result still shows "Page 1 of 1"; 41 items give ceil(2.05) = 3
    /// pages.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(FilteredItems.Count / (double)PageSize));

    private bool CanPageBack => page > 0;

    private bool CanPageForward => page < PageCount - 1;

    /// <summary>
    /// Returns 0 for an empty result so the header reads "0-0 of 0" rather than "1-0".
    /// </summary>
    private int PageStart => FilteredItems.Count == 0 ? 0 : page * PageSize + 1;

    /// <summary>
    /// Caps the last page at the item count; 45 items on page index 2 end at 45, not 60.
    /// </summary>
    private int PageEnd => Math.Min(FilteredItems.Count, (page + 1) * PageSize);

    private decimal FilteredTotal => FilteredItems.Sum(item => item.Amount);

    private bool HasFilters =>
        SelectedMonthSet.Any()
        || SelectedNameSet.Any()
        || SelectedTypeSet.Any()
        || SelectedCategorySet.Any();

    /// <summary>
    /// Each access builds a new case-insensitive set with blank entries removed.
    /// </summary>
    private HashSet<string> SelectedMonthSet => SelectedValues(selectedMonths);

    private HashSet<string> SelectedNameSet => SelectedValues(selectedNames);

    private HashSet<string> SelectedTypeSet => SelectedValues(selectedTypes);

    private HashSet<string> SelectedCategorySet => SelectedValues(selectedCategories);

    /// <summary>
    /// Month options are ordered by date before Distinct, which keeps first occurrences, so the
    /// months stay in calendar order rather than alphabetical. Name and category options leave out
    /// blank text, but type options do not. Without the pruning below, a selection carried over
    /// from earlier Items could match nothing and hide every row.
    /// </summary>
    protected override void OnParametersSet()
    {
        monthOptions = Items
            .OrderBy(item => item.Date)
            .Select(MonthKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(value => new FilterOption(value, value))
            .ToList();
        nameOptions = Items
            .Select(item => item.Description)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .Select(value => new FilterOption(value, value))
            .ToList();
        typeOptions = Items
            .Select(item => ForecastTypeLabel(item.Type))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .Select(value => new FilterOption(value, value))
            .ToList();
        categoryOptions = Items
            .Select(item => CategoryDisplay(item.Category))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .Select(value => new FilterOption(value, value))
            .ToList();

        selectedMonths = KeepKnownValues(selectedMonths, monthOptions);
        selectedNames = KeepKnownValues(selectedNames, nameOptions);
        selectedTypes = KeepKnownValues(selectedTypes, typeOptions);
        selectedCategories = KeepKnownValues(selectedCategories, categoryOptions);

        // PageCount is taken after pruning; if the page index was 4 and the new data gives 2
        // pages, it becomes 1.
        if (page > PageCount - 1)
        {
            page = Math.Max(0, PageCount - 1);
        }
    }

    private void PreviousPage()
    {
        // Rechecked here so a click cannot step below page zero, even if the button state is out
        // of date.
        if (CanPageBack)
        {
            page--;
        }
    }

    private void NextPage()
    {
        // Rechecked here so a click cannot step beyond the last page, even if the button state is
        // out of date.
        if (CanPageForward)
        {
            page++;
        }
    }

    private void ClearFilters()
    {
        selectedMonths = Array.Empty<string>();
        selectedNames = Array.Empty<string>();
        selectedTypes = Array.Empty<string>();
        selectedCategories = Array.Empty<string>();
        // Returns to the first page because the unfiltered list changes how many pages exist.
        ResetPage();
    }

    private void ResetPage()
    {
        page = 0;
    }

    /// <summary>
    /// A null input gives an empty set, which FilteredItems and HasFilters treat as no filter.
    /// </summary>
    private static HashSet<string> SelectedValues(IEnumerable<string>? values) =>
        values?.Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
        ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only selections that match an option Value, ignoring case, and merges duplicates that
    /// differ only in case; a null input gives an empty list.
    /// </summary>
    private static List<string> KeepKnownValues(IEnumerable<string>? values, IReadOnlyCollection<FilterOption> options)
    {
        var knownValues = options.Select(option => option.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return values?.Where(knownValues.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            ?? [];
    }

    /// <summary>
    /// Puts the minus sign before the symbol and formats the absolute value with en-GB grouping and
    /// two decimals whatever the current culture; -1234.5 with symbol £ becomes "-£1,234.50".
    /// </summary>
    private string MoneyExact(decimal amount) =>
        $"{(amount < 0 ? "-" : string.Empty)}{Preferences.CurrencySymbol}{Math.Abs(amount).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-GB"))}";

    /// <summary>
    /// Every option built here uses the same string for Text and Value.
    /// </summary>
    private sealed record FilterOption(string Text, string Value);

    /// <summary>
    /// Leaves text unchanged when the tax name is VAT in any case; otherwise it replaces each
    /// "VAT", ignoring case, so with GST "VAT return" becomes "GST return".
    /// </summary>
    private string TaxDisplay(string value)
    {
        return Preferences.IndirectTaxName.Equals("VAT", StringComparison.OrdinalIgnoreCase)
            ? value
            : value.Replace("VAT", Preferences.IndirectTaxName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Categories get the same substitution, so category options, filtering and the table column
    /// all use the substituted text.
    /// </summary>
    private string CategoryDisplay(string value)
        => TaxDisplay(value);

    /// <summary>
    /// Formats with en-GB as a three-letter month and a four-digit year, which serves as both the
    /// option text and the filter key.
    /// </summary>
    private static string MonthKey(ForecastEvent item)
        => item.Date.ToDateTime(TimeOnly.MinValue).ToString("MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-GB"));

    /// <summary>
    /// Gives readable labels that serve as both type options and filter keys; an unlisted enum
    /// value falls back to its member name.
    /// </summary>
    private static string ForecastTypeLabel(ForecastEventType eventType)
        => eventType switch
        {
            ForecastEventType.Income => "Income",
            ForecastEventType.Expense => "Expense",
            ForecastEventType.LoanRepayment => "Loan repayment",
            ForecastEventType.AssetPurchase => "Asset purchase",
            ForecastEventType.Funding => "Funding",
            ForecastEventType.Transfer => "Transfer",
            ForecastEventType.Tax => "Tax",
            ForecastEventType.LoanDrawdown => "Loan drawdown",
            ForecastEventType.StartingBalance => "Starting balance",
            _ => eventType.ToString()
        };
}
