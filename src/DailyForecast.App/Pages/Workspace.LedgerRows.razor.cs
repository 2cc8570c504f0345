/*
 * Declares private record types nested in the Workspace page that hold rows for ledger events,
 * audit log entries, per-account balances and low-balance charts. As records, two rows with equal
 * field values compare as equal.
 */
using DailyForecast.Domain;
using Microsoft.AspNetCore.Components;
using Radzen;
using System.Security.Claims;
using System.Text.Json;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    private sealed record EventLedgerRow(
        Guid ComponentId,
        ForecastEventType EventType,
        DateOnly Date,
        string Description,
        string AccountName,
        string Category,
        PaymentBucket Bucket,
        decimal Amount,
        decimal ClosingBalance);

    private sealed record AuditLogRow(
        Guid ScenarioId,
        string ScenarioName,
        string ScenarioDescription,
        DateOnly Date,
        string Description,
        string AccountName,
        ForecastEventType EventType,
        string Category,
        PaymentBucket Bucket,
        decimal Amount,
        string Note,
        bool IsCrossProfile,
        DateTime RecordedAt);

    private sealed record AccountBalanceRow(string Name, CashAccountType AccountType, decimal OpeningBalance, decimal Movement)
    {
        /// <summary>
        /// Computed on each read rather than stored, so it always matches its two inputs; an
        /// opening balance of 1000 with a movement of -250 gives 750.
        /// </summary>
        public decimal Balance => OpeningBalance + Movement;
    }
    private sealed record AccountBalanceChartRow(string Name, decimal Balance, string Color);
    private sealed record LowBalanceMonthOption(string Key, string Name, DateOnly StartDate, DateOnly EndDate);
    /// <summary>
    /// Puts a closing balance and its threshold side by side for the same date.
    /// </summary>
    private sealed record LowBalanceChartPoint(DateOnly Date, decimal ClosingBalance, decimal Threshold);
}
