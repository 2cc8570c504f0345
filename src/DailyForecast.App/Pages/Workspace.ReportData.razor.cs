/*
 * Builds the report data for the workspace page from the forecast result, the active accounts and
 * the report date range. Each property works it out again from Result.Events or
 * Result.DailyCashPositions each time it is read, so nothing is cached between reads. Account
 * names are matched without regard to case. The monthly category totals, their drill-down list and
 * the cash schedule use the same event filter, so each drill-down lists exactly the events behind
 * a total.
 */
using System.Runtime.Loader;
using SolvoVik.Licensing.Application;
using DailyForecast.Application;
using DailyForecast.Engine;
using DailyForecast.Domain;
using Microsoft.AspNetCore.Components;
using Radzen;
using DailyForecast.Infrastructure;

namespace DailyForecast.App.Pages;

public partial class Workspace : IDisposable
{
    /// <summary>
    /// Sums every event for the account across the whole forecast, not just the report range. For
    /// example, an opening balance of 1000 with events of -200 and +50 gives a movement of -150.
    /// </summary>
    private IEnumerable<AccountBalanceRow> AccountBalances =>
        ActiveAccounts.Select(account =>
        {
            var forecastMovement = Result.Events.Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase)).Sum(e => e.Amount);
            return new AccountBalanceRow(account.Name, account.AccountType, account.OpeningBalance, forecastMovement);
        });

    /// <summary>
    /// Same as AccountBalances, but only events dated on or before asOfNowDate count, that date
    /// included.
    /// </summary>
    private IEnumerable<AccountBalanceRow> AsOfNowRows =>
        ActiveAccounts.Select(account =>
        {
            var movement = Result.Events
                .Where(e => e.Date <= asOfNowDate)
                .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
                .Sum(e => e.Amount);
            return new AccountBalanceRow(account.Name, account.AccountType, account.OpeningBalance, movement);
        });

    /// <summary>
    /// Stores the closing balance, which is the opening balance plus the movement, and the resolved
    /// chart colour for each account.
    /// </summary>
    private List<AccountBalanceChartRow> AsOfNowChartRows =>
        ActiveAccounts.Select(account =>
        {
            var movement = Result.Events
                .Where(e => e.Date <= asOfNowDate)
                .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
                .Sum(e => e.Amount);
            return new AccountBalanceChartRow(account.Name, account.OpeningBalance + movement, ChartColor(account.ChartColor));
        }).ToList();

    /// <summary>
    /// Builds the rows again in the same account order, so each colour lines up with the chart row
    /// at the same index.
    /// </summary>
    private List<string> AsOfNowChartColors => AsOfNowChartRows.Select(row => row.Color).ToList();

    /// <summary>
    /// Both ends of the range are inclusive.
    /// </summary>
    private IEnumerable<ForecastEvent> ReportRangeEvents =>
        Result.Events.Where(e => e.Date >= ReportStartDate && e.Date <= ReportEndDate);

    private IEnumerable<DailyCashPosition> ReportRangeDailyPositions =>
        Result.DailyCashPositions.Where(position => position.Date >= ReportStartDate && position.Date <= ReportEndDate);

    private DirectorLoanReportRow? DirectorLoanReport
    {
        get
        {
            // An account typed as DirectorLoanAccount wins. The name match is used only when no account
            // has that type.
            var account = ActiveAccounts.FirstOrDefault(candidate => candidate.AccountType == CashAccountType.DirectorLoanAccount)
                          ?? ActiveAccounts.FirstOrDefault(candidate => candidate.Name.Equals("Director Loan Account", StringComparison.OrdinalIgnoreCase));

            if (account is null)
            {
                return null;
            }

            // Counts every event up to ReportEndDate, including events before ReportStartDate. The
            // result is the closing balance at the end of the report, not the movement within the
            // range.
            var balance = account.OpeningBalance + Result.Events
                .Where(e => e.Date <= ReportEndDate)
                .Where(e => e.AccountName.Equals(account.Name, StringComparison.OrdinalIgnoreCase))
                .Sum(e => e.Amount);

            // Only a positive balance gives tax, rounded to two decimals. For example, 10000 ×
            // 0.3375 gives 3375.00. A zero or negative balance gives 0.
            var potentialTax = balance > 0 ? Math.Round(balance * 0.3375m, 2) : 0m;
            var status = balance > 0
                ? "Overdrawn - review before deadline"
                : balance < 0
                    ? "Company owes director"
                    : "Clear";

            return new DirectorLoanReportRow(
                account.Name,
                balance,
                S455DeadlineFor(ReportEndDate),
                potentialTax,
                status);
        }
    }

    /// <summary>
    /// Returns two bars when a director loan account exists, and an empty list otherwise.
    /// </summary>
    private List<DirectorLoanChartRow> DirectorLoanChartRows =>
        DirectorLoanReport is { } report
            ? [
                new DirectorLoanChartRow("Balance", report.Balance),
                new DirectorLoanChartRow("Potential S455 tax", report.PotentialS455Tax)
            ]
            : [];

    /// <summary>
    /// Rows are grouped by year, month and the display label of the category, so different
    /// categories with the same label merge into one row. For example, events of -300 and +100 in
    /// one group give a cash in of 100 and a cash out of 300.
    /// </summary>
    private List<MonthlyCategoryReportRow> MonthlyCategoryRows =>
        ReportRangeEvents
            .Where(e => e.IsCashEvent)
            .Where(e => e.ComponentId != Guid.Empty)
            .Where(e => e.Type is ForecastEventType.Expense or ForecastEventType.LoanRepayment or ForecastEventType.Transfer)
            .GroupBy(e => new
            {
                Year = e.Date.Year,
                Month = e.Date.Month,
                Category = CategoryLabel(e.Category)
            })
            .Select(group =>
            {
                var cashIn = group.Where(e => e.Amount > 0).Sum(e => e.Amount);
                var cashOut = Math.Abs(group.Where(e => e.Amount < 0).Sum(e => e.Amount));
                return new MonthlyCategoryReportRow(group.Key.Year, group.Key.Month, MonthLabel(group.Key.Year, group.Key.Month), group.Key.Category, cashIn, cashOut);
            })
            .OrderBy(row => row.Year)
            .ThenBy(row => row.Month)
            .ThenBy(row => row.Category)
            .ToList();

    /// <summary>
    /// Categories are ordered by the summed size of their row totals, largest first. Within each
    /// series, rows run in date order.
    /// </summary>
    private List<MonthlyCategorySeriesRow> MonthlyCategorySeries =>
        MonthlyCategoryRows
            .GroupBy(row => row.Category)
            .OrderByDescending(group => group.Sum(row => Math.Abs(row.Total)))
            .Select(group => new MonthlyCategorySeriesRow(group.Key, group.OrderBy(row => row.Year).ThenBy(row => row.Month).ToList()))
            .ToList();

    /// <summary>
    /// Repeats the filters from MonthlyCategoryRows and adds a match on month and label. If one set
    /// of filters changes, the other must change too, or the drill-down will stop matching its
    /// total.
    /// </summary>
    private List<ForecastEvent> MonthlyCategoryDetailRows(MonthlyCategoryReportRow row) =>
        ReportRangeEvents
            .Where(e => e.IsCashEvent)
            .Where(e => e.ComponentId != Guid.Empty)
            .Where(e => e.Type is ForecastEventType.Expense or ForecastEventType.LoanRepayment or ForecastEventType.Transfer)
            .Where(e => e.Date.Year == row.Year && e.Date.Month == row.Month)
            .Where(e => CategoryLabel(e.Category).Equals(row.Category, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Description)
            .ToList();

    /// <summary>
    /// Uses the same cut-off and account match as AsOfNowRows, so the listed events add up to that
    /// row's movement.
    /// </summary>
    private List<ForecastEvent> AsOfNowMovementDetailRows(AccountBalanceRow row) =>
        Result.Events
            .Where(e => e.Date <= asOfNowDate)
            .Where(e => e.AccountName.Equals(row.Name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Description)
            .ToList();

    /// <summary>
    /// Keeps only outgoing amounts and shows each as a positive value. The balance-after figure is
    /// worked out separately for each row from its account and date.
    /// </summary>
    private List<DebtRepaymentReportRow> DebtRepaymentRows =>
        ReportRangeEvents
            .Where(e => e.IsCashEvent)
            .Where(e => IsDebtRepaymentCategory(e.Category))
            .Where(e => e.Amount < 0)
            .Where(e => e.Type is ForecastEventType.Expense or ForecastEventType.LoanRepayment or ForecastEventType.Transfer)
            .Where(e => DebtRepaymentMatchesPaymentTypeFilter(e.ComponentId))
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Description)
            .Select(e => new DebtRepaymentReportRow(
                e.Date,
                e.Description,
                e.AccountName,
                DebtRepaymentTargetAccount(e),
                Math.Abs(e.Amount),
                AccountBalanceAfter(e.AccountName, e.Date)))
            .ToList();

    /// <summary>
    /// The value "All", or any filter value not listed below, lets every event through. With a
    /// specific filter, an event whose component is missing from the selected scenario is left out.
    /// </summary>
    private bool DebtRepaymentMatchesPaymentTypeFilter(Guid componentId)
    {
        if (DebtRepaymentPaymentTypeFilter == "All")
        {
            return true;
        }

        var component = SelectedScenario.Components.FirstOrDefault(c => c.Id == componentId);
        return DebtRepaymentPaymentTypeFilter switch
        {
            "ExpenseStream" => component is not null && component.ComponentType == ForecastComponentType.ExpenseStream,
            "OneOffEvent" => component is not null && component.ComponentType == ForecastComponentType.OneOffEvent,
            _ => true
        };
    }

    /// <summary>
    /// Covers the whole forecast, not only the report range. Each item gets a fixed 9:00 to 10:00
    /// slot on its date. A zero amount shows with a "+" sign.
    /// </summary>
    private List<CashScheduleItem> ScheduleRows =>
        Result.Events
            .Where(e => e.IsCashEvent)
            .Where(e => e.ComponentId != Guid.Empty)
            .Where(e => e.Type is ForecastEventType.Expense or ForecastEventType.LoanRepayment or ForecastEventType.Transfer)
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Description)
            .Select(e => new CashScheduleItem
            {
                ComponentId = e.ComponentId,
                EventType = e.Type,
                Date = e.Date,
                Description = e.Description,
                Start = e.Date.ToDateTime(TimeOnly.FromTimeSpan(TimeSpan.FromHours(9))),
                End = e.Date.ToDateTime(TimeOnly.FromTimeSpan(TimeSpan.FromHours(10))),
                Text = ((e.Amount >= 0 ? "+" : "-") + MoneyExact(Math.Abs(e.Amount))) + " " + TaxDisplay(e.Description),
                Amount = e.Amount,
                Category = e.Category,
                AccountName = e.AccountName
            })
            .ToList();

    /// <summary>
    /// Walks month by month from the first day of the start month to the first day of the end
    /// month. Each option's range is cut to fit the report range. For example, 15 Jan to 10 Mar
    /// gives Jan 15–31, all of Feb, and Mar 1–10. If the start date is after the end date, the list
    /// is empty.
    /// </summary>
    private List<LowBalanceMonthOption> LowBalanceMonthOptions
    {
        get
        {
            var options = new List<LowBalanceMonthOption>();
            var current = new DateOnly(ReportStartDate.Year, ReportStartDate.Month, 1);
            var finalMonth = new DateOnly(ReportEndDate.Year, ReportEndDate.Month, 1);

            while (current <= finalMonth)
            {
                var monthEnd = current.AddMonths(1).AddDays(-1);
                var rangeStart = current < ReportStartDate ? ReportStartDate : current;
                var rangeEnd = monthEnd > ReportEndDate ? ReportEndDate : monthEnd;
                var count = ReportRangeDailyPositions
                    .Where(position => position.Date >= rangeStart && position.Date <= rangeEnd)
                    .Count(IsLowBalancePosition);
                // The label shows how many low-balance days fall in the trimmed range.
                options.Add(new LowBalanceMonthOption(MonthKey(current), $"{MonthLabel(current.Year, current.Month)} ({count})", rangeStart, rangeEnd));
                current = current.AddMonths(1);
            }

            return options;
        }
    }

    /// <summary>
    /// If no option matches the selected key, the first month is used. The result is null only when
    /// there are no options.
    /// </summary>
    private LowBalanceMonthOption? SelectedLowBalanceMonth =>
        LowBalanceMonthOptions.FirstOrDefault(option => option.Key == SelectedLowBalanceMonthKey)
        ?? LowBalanceMonthOptions.FirstOrDefault();

}
