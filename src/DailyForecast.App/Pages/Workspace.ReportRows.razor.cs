/*
 * Declares the private record shapes the Workspace component holds as report rows: monthly income
 * and outgoings per category, debt repayments with the source balance afterwards, and director
 * loan balances, deadlines and potential S455 tax.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    private sealed record MonthlyCategoryReportRow(
        int Year,
        int Month,
        string MonthLabel,
        string Category,
        decimal Income,
        decimal Outgoings)
    {
        /// <summary>
        /// Net figure for the row: income minus outgoings. For example, 500 in and 200 out gives
        /// 300, and the result is negative when outgoings exceed income.
        /// </summary>
        public decimal Total => Income - Outgoings;
    }

    private sealed record DebtRepaymentReportRow(
        DateOnly Date,
        string Name,
        string SourceAccount,
        string TargetAccount,
        decimal Amount,
        decimal SourceBalanceAfter);

    private sealed record MonthlyCategorySeriesRow(string Category, List<MonthlyCategoryReportRow> Rows);

    private sealed record DirectorLoanChartRow(string Name, decimal Amount);

    private sealed record DirectorLoanReportRow(
        string AccountName,
        decimal Balance,
        DateOnly RepaymentDeadline,
        decimal PotentialS455Tax,
        string Status);
}
