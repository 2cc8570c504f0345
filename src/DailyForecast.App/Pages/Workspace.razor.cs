/*
 * Holds the Workspace component's state: flags for showing the create-scenario, add-component and
 * occurrence-editor views, a saving flag, one page index per list, and separate date ranges for
 * the report, cash flow and audit views. Constants fix each list's page size, the date-range
 * preset keys and the default display density and theme. Static members supply the Office XML
 * spreadsheet namespace and the ordered column headers for regular payments.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    private bool loaded;
    private bool showCreateScenario;
    private bool showAddComponent;
    private bool showOccurrenceEditor;
    private bool isSavingComponent;
    private int cashFlowPage;
    private int scenarioPage;
    private int regularPaymentPage;
    private int timelinePage;
    private int auditPage;
    private bool showLowBalanceMarkers;
    private bool auditCrossProfileOnly;
    private string? lowBalanceMonthKey;
    private DateOnly reportStartDate;
    private DateOnly reportEndDate;
    private DateOnly cashFlowStartDate;
    private DateOnly cashFlowEndDate;
    private DateOnly auditStartDate;
    private DateOnly auditEndDate;
    private string? successMessage;
    private const string DefaultDisplayDensity = "small";
    private const string DefaultVisualTheme = "light";
    private const int CashFlowPageSize = 25;
    private const int ScenarioPageSize = 10;
    private const int RegularPaymentPageSize = 12;
    private const int TimelinePageSize = 10;
    private const int AuditPageSize = 50;
    /// <summary>
    /// Preset keys are plain strings, so any code that compares against them must use these exact
    /// values; Custom is kept apart from the named ranges.
    /// </summary>
    private const string DatePresetThisMonth = "ThisMonth";
    private const string DatePresetLastMonth = "LastMonth";
    private const string DatePresetLastThreeMonths = "LastThreeMonths";
    private const string DatePresetNextMonth = "NextMonth";
    private const string DatePresetNextThreeMonths = "NextThreeMonths";
    private const string DatePresetFullForecast = "FullForecast";
    private const string DatePresetCustom = "Custom";
    /// <summary>
    /// Combining this namespace with a local name gives the qualified element names of the Office
    /// XML spreadsheet format.
    /// </summary>
    private static readonly XNamespace SpreadsheetNs =
        "urn:schemas-microsoft-com:office:spreadsheet";
    /// <summary>
    /// The order of the names here is the column order; the list is static and shared by every
    /// component instance.
    /// </summary>
    private static readonly List<string> RegularPaymentXlsHeaders =
    [
        "Type",
        "Name",
        "Amount",
        "StartingBalance",
        "Category",
        "AccountOrPot",
        "PaymentSourceAccount",
        "Bucket",
        "StartDate",
        "EndDate",
        "Frequency",
        "PaymentTermsDays",
        "OneOffDirection",
        "ReserveVatToPot",
        "ReserveTaxToPot",
        "StopWhenRepaid",
        "Distributions"
    ];
}
