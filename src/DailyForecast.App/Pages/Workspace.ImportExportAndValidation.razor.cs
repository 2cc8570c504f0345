/*
 * Exports the selected scenario's regular payments as an Excel XML (SpreadsheetML) workbook and
 * imports such workbooks back. Each imported row is validated and, if accepted, added through
 * Store. It also holds the validation rules for scenario, regular payment and settings drafts,
 * unsubscribes from navigation events on dispose, and wraps money formatting. Export and import
 * share one column layout: export writes values by position under RegularPaymentXlsHeaders, while
 * import finds each column by its normalised header name, so imported columns may come in any
 * order. Import results reach the page through the shared validationErrors list and successMessage
 * field.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;

namespace DailyForecast.App.Pages;

public partial class Workspace : IDisposable
{
    /// <summary>
    /// Builds a single worksheet whose first row is the header row, followed by one row per
    /// component of SelectedScenario. Every cell is written as text.
    /// </summary>
    private string BuildRegularPaymentsXls()
    {
        // The mso-application processing instruction lets Excel recognise the XML as a spreadsheet
        // rather than a plain XML file.
        var document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""),
            new XElement(SpreadsheetNs + "Workbook",
                new XAttribute(XNamespace.Xmlns + "ss", SpreadsheetNs),
                new XElement(SpreadsheetNs + "Worksheet",
                    new XAttribute(SpreadsheetNs + "Name", "Regular Payments"),
                    new XElement(SpreadsheetNs + "Table",
                        Row(RegularPaymentXlsHeaders),
                        SelectedScenario.Components.Select(component => Row(RegularPaymentXlsValues(component)))))));
        // A StringWriter would declare utf-16 while the file is sent as utf-8, so the declaration
        // is written as built.
        return document.Declaration + Environment.NewLine + document.ToString();
    }

    /// <summary>
    /// Clears the previous outcome, then validates and adds rows one at a time. A rejected row is
    /// skipped and its errors are collected, so a sheet with some bad rows still imports the good
    /// ones. Rows added before an exception stay added, and the exception is reported as a single
    /// error.
    /// </summary>
    private async Task ImportRegularPaymentsXls(InputFileChangeEventArgs args)
    {
        validationErrors.Clear();
        successMessage = null;
        try
        {
            // The read is capped at 1024 * 1024 = 1,048,576 bytes. A larger file fails while being
            // read and is reported through the catch below.
            await using var stream = args.File.OpenReadStream(1024 * 1024);
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync();
            // Malformed XML makes XDocument.Parse throw, which ends the import before any row is
            // added.
            var rows = ReadRegularPaymentRows(content);
            var imported = 0;
            // Each row carries its sheet row number (the header is row 1), so rows after a dropped
            // blank row are still reported by their place in the sheet.
            foreach (var row in rows)
            {
                var rowErrors = ValidateImportedRegularPayment(row, row.RowNumber);
                if (rowErrors.Count > 0)
                {
                    validationErrors.AddRange(rowErrors);
                    continue;
                }

                var debtRepayment = IsDebtRepaymentCategory(row.Category);
                // Only splits with an account name and a positive value count. ParseDistributions
                // already drops any others.
                var hasDistribution = row.Distributions.Any(distribution => !string.IsNullOrWhiteSpace(distribution.AccountName) && distribution.Value > 0);
                // A debt repayment with no valid split treats AccountOrPot as the debt account.
                // The money is then paid from PaymentSourceAccount, or from the default payment
                // account for that debt if that cell is blank. With splits, a PaymentSourceAccount
                // still names the paying account. This mirrors the export, which writes the
                // repayment account into AccountOrPot and the paying account into
                // PaymentSourceAccount.
                var sourceAccountName = debtRepayment && (!hasDistribution || !string.IsNullOrWhiteSpace(row.PaymentSourceAccount))
                    ? !string.IsNullOrWhiteSpace(row.PaymentSourceAccount) ? row.PaymentSourceAccount : DefaultPaymentAccountNameFor(row.AccountOrPot)
                    : row.AccountOrPot;
                // Example: a debt row with AccountOrPot "Loan", no splits and a blank
                // PaymentSourceAccount is paid from DefaultPaymentAccountNameFor("Loan") and
                // repays "Loan". With a first split to "Card" and PaymentSourceAccount "Current",
                // it is paid from "Current" and repays "Card". A non-debt row is paid from
                // AccountOrPot and has an empty repayment account.
                var debtRepaymentAccountName = debtRepayment
                    ? hasDistribution
                        ? row.Distributions.First(distribution => !string.IsNullOrWhiteSpace(distribution.AccountName) && distribution.Value > 0).AccountName
                        : row.AccountOrPot
                    : string.Empty;
                // For a one-off event, the end date is dropped and the frequency is forced to
                // OneOff, whatever the sheet says. StopWhenRepaid is kept only for debt
                // repayments.
                await Store.AddComponentAsync(
                    SelectedScenario.Id,
                    row.Type,
                    row.Name,
                    row.Amount,
                    row.StartDate,
                    row.Type == ForecastComponentType.OneOffEvent ? null : row.EndDate,
                    row.Type == ForecastComponentType.OneOffEvent ? Frequency.OneOff : row.Frequency,
                    row.Category,
                    row.OneOffDirection,
                    row.PaymentTermsDays,
                    sourceAccountName,
                    row.StartingBalance,
                    row.Bucket,
                    row.ReserveVatToPot,
                    row.ReserveTaxToPot,
                    debtRepaymentAccountName,
                    debtRepayment && row.StopWhenRepaid,
                    row.Distributions,
                    false);
                imported++;
            }

            // The count covers accepted rows only. If every row is rejected, the message reads
            // "Imported 0 regular payments" alongside the errors.
            successMessage = imported == 1 ? "Imported 1 regular payment and recalculated the forecast." : $"Imported {imported} regular payments and recalculated the forecast.";
        }
        catch (Exception ex)
        {
            validationErrors.Add("Import failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Descendants gathers Row elements from every worksheet in document order, and the first row
    /// found is taken as the header. With fewer than two rows there is no data, so the result is
    /// empty.
    /// </summary>
    private static List<RegularPaymentImportRow> ReadRegularPaymentRows(string content)
    {
        var document = XDocument.Parse(content);
        var rows = document.Descendants(SpreadsheetNs + "Row").ToList();
        if (rows.Count < 2)
        {
            return [];
        }

        // Normalising lets "Start Date", "start_date" and "StartDate" all match the same field, as
        // "STARTDATE".
        var headers = Cells(rows[0]).Select(NormaliseHeader).ToList();
        // Rows whose cells are all blank are skipped entirely; the others keep their sheet row
        // number, counting the header as row 1.
        return rows.Skip(1).Select((row, index) => (Values: Cells(row), Number: index + 2)).Where(item => item.Values.Any(value => !string.IsNullOrWhiteSpace(value)))
            .Select(item => { var row = ImportRowFromCells(headers, item.Values); row.RowNumber = item.Number; return row; }).ToList();
    }

    /// <summary>
    /// Each field is looked up by header. A missing column or a short row yields an empty string,
    /// which the parsers turn into fallbacks: ExpenseStream, Business, Monthly, Out, 0, false, and
    /// today for the start date.
    /// </summary>
    private static RegularPaymentImportRow ImportRowFromCells(List<string> headers, List<string> values)
    {
        string Value(string header)
        {
            // IndexOf returns the first match, so if a header appears twice, the leftmost column
            // is used.
            var index = headers.IndexOf(NormaliseHeader(header));
            return index < 0 || index >= values.Count ? string.Empty : values[index].Trim();
        }

        return new RegularPaymentImportRow
        {
            Type = ParseEnum(Value("Type"), ForecastComponentType.ExpenseStream),
            Name = Value("Name"),
            Amount = ParseDecimal(Value("Amount")),
            StartingBalance = ParseDecimal(Value("StartingBalance")),
            Category = Value("Category"),
            AccountOrPot = Value("AccountOrPot"),
            PaymentSourceAccount = Value("PaymentSourceAccount"),
            Bucket = ParseEnum(Value("Bucket"), PaymentBucket.Business),
            StartDate = ParseDate(Value("StartDate")),
            EndDate = ParseOptionalDate(Value("EndDate")),
            Frequency = ParseEnum(Value("Frequency"), Frequency.Monthly),
            PaymentTermsDays = ParseInt(Value("PaymentTermsDays")),
            OneOffDirection = ParseEnum(Value("OneOffDirection"), CashDirection.Out),
            ReserveVatToPot = ParseBool(Value("ReserveVatToPot")),
            ReserveTaxToPot = ParseBool(Value("ReserveTaxToPot")),
            StopWhenRepaid = ParseBool(Value("StopWhenRepaid")),
            Distributions = ParseDistributions(Value("Distributions"))
        };
    }

    /// <summary>
    /// Collects every failure for the row instead of stopping at the first one. An unparseable
    /// amount becomes 0 and fails here. An unparseable start date silently becomes today and
    /// passes.
    /// </summary>
    private static List<string> ValidateImportedRegularPayment(RegularPaymentImportRow row, int rowNumber)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(row.Name)) errors.Add($"Row {rowNumber}: Name is required.");
        if (row.Amount <= 0) errors.Add($"Row {rowNumber}: Amount must be greater than zero.");
        if (string.IsNullOrWhiteSpace(row.Category)) errors.Add($"Row {rowNumber}: Category is required.");
        if (string.IsNullOrWhiteSpace(row.AccountOrPot)) errors.Add($"Row {rowNumber}: AccountOrPot is required.");
        if (row.Type != ForecastComponentType.OneOffEvent && row.EndDate.HasValue && row.EndDate.Value < row.StartDate) errors.Add($"Row {rowNumber}: EndDate must be on or after StartDate.");
        if (row.PaymentTermsDays < 0) errors.Add($"Row {rowNumber}: PaymentTermsDays cannot be negative.");
        if (row.Distributions.Any(distribution => distribution.DistributionType == DistributionType.Percentage && distribution.Value > 100)) errors.Add($"Row {rowNumber}: Distribution percentages cannot be over 100.");
        return errors;
    }

    /// <summary>
    /// AccountOrPot holds the repayment account when one is set, and otherwise the component's
    /// account. PaymentSourceAccount always holds the component's account, which matches how the
    /// import routes debt repayments. Non-one-off components write Out. The invariant culture and
    /// yyyy-MM-dd format round-trip through ParseDecimal and ParseDate. Bools are written as
    /// "True"/"False", which ParseBool accepts case-insensitively.
    /// </summary>
    private static List<string> RegularPaymentXlsValues(ForecastComponent component) => new()
    {
        component.ComponentType.ToString(),
        component.Name,
        ComponentRawAmount(component).ToString(CultureInfo.InvariantCulture),
        component.StartingBalance.ToString(CultureInfo.InvariantCulture),
        component.Category,
        !string.IsNullOrWhiteSpace(component.RepaymentAccountName) ? component.RepaymentAccountName : ComponentAccountName(component),
        ComponentAccountName(component),
        component.Bucket.ToString(),
        component.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        component.EndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
        ComponentRawFrequency(component).ToString(), ComponentPaymentTerms(component).ToString(CultureInfo.InvariantCulture),
        component is OneOffEventComponent oneOff ? oneOff.CashDirection.ToString() : CashDirection.Out.ToString(),
        component.ReserveVatToPot.ToString(), component.ReserveTaxToPot.ToString(), component.StopWhenRepaymentAccountCleared.ToString(),
        FormatDistributions(component.Distributions)
    };

    /// <summary>
    /// Marking every cell as String keeps Excel from reinterpreting dates and amounts when the file
    /// is opened.
    /// </summary>
    private static XElement Row(IEnumerable<string> values) => new(SpreadsheetNs + "Row", values.Select(value => new XElement(SpreadsheetNs + "Cell", new XElement(SpreadsheetNs + "Data", new XAttribute(SpreadsheetNs + "Type", "String"), value))));
    /// <summary>
    /// Values are taken by position among the Cell elements. A cell with no Data element reads as
    /// an empty string.
    /// </summary>
    private static List<string> Cells(XElement row) => row.Elements(SpreadsheetNs + "Cell").Select(cell => cell.Element(SpreadsheetNs + "Data")?.Value ?? string.Empty).ToList();

    /// <summary>
    /// Entries are joined with ';' and fields with '|' in this order: name, account, type, value,
    /// organisation id, account id, scenario id, cascade flag. Guids use the "N" format and a
    /// missing id is left empty. Example: "Save|Reserve|Percentage|10||||False".
    /// </summary>
    private static string FormatDistributions(IEnumerable<PaymentDistribution> distributions) =>
        string.Join(';', distributions.Select(distribution => string.Join('|',
            EscapeDistributionPart(distribution.Name), EscapeDistributionPart(distribution.AccountName),
            distribution.DistributionType, distribution.Value.ToString(CultureInfo.InvariantCulture),
            distribution.TargetOrganisationId?.ToString("N") ?? string.Empty,
            distribution.TargetAccountId?.ToString("N") ?? string.Empty,
            distribution.TargetScenarioId?.ToString("N") ?? string.Empty,
            distribution.CascadeToTargetScenarioClones.ToString(CultureInfo.InvariantCulture))));

    /// <summary>
    /// The text is split on ';' and '|' before unescaping, so escaped separators inside names
    /// survive. Entries with fewer than four fields are dropped. Fields five to eight are optional,
    /// and an unparseable Guid becomes null. Entries without an account name or with a value of
    /// zero or less are discarded.
    /// </summary>
    private static List<PaymentDistribution> ParseDistributions(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new();
        return value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split('|', StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length >= 4)
            .Select(parts => new PaymentDistribution
            {
                Name = UnescapeDistributionPart(parts[0]), AccountName = UnescapeDistributionPart(parts[1]),
                DistributionType = ParseEnum(parts[2], DistributionType.Percentage), Value = ParseDecimal(parts[3]),
                TargetOrganisationId = parts.Length >= 5 && Guid.TryParse(parts[4], out var organisation) ? organisation : null,
                TargetAccountId = parts.Length >= 6 && Guid.TryParse(parts[5], out var account) ? account : null,
                TargetScenarioId = parts.Length >= 7 && Guid.TryParse(parts[6], out var scenario) ? scenario : null,
                CascadeToTargetScenarioClones = parts.Length >= 8 && ParseBool(parts[7])
            })
            .Where(distribution => !string.IsNullOrWhiteSpace(distribution.AccountName) && distribution.Value > 0)
            .ToList();
    }

    /// <summary>
    /// Backslashes are doubled first, so the escapes added for '|' and ';' are not escaped again.
    /// Example: "A|B;C" becomes "A\pB\sC".
    /// </summary>
    private static string EscapeDistributionPart(string value) => value.Replace("\\", "\\\\").Replace("|", "\\p").Replace(";", "\\s");
    /// <summary>
    /// A single left-to-right pass reads each backslash with the character after it. Escaped "\\p"
    /// therefore decodes to a literal "\p", not to '|'. Unknown escapes are kept as written.
    /// </summary>
    private static string UnescapeDistributionPart(string value) => Regex.Replace(value, @"\\(.)", match => match.Groups[1].Value switch { "s" => ";", "p" => "|", "\\" => "\\", var other => "\\" + other });
    private static string NormaliseHeader(string header) => header.Replace(" ", string.Empty).Replace("/", string.Empty).Replace("_", string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Matching is case-insensitive. Enum.TryParse also accepts numeric strings, including values
    /// the enum does not define.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string value, TEnum fallback) where TEnum : struct => Enum.TryParse<TEnum>(value, true, out var parsed) ? parsed : fallback;
    /// <summary>
    /// NumberStyles.Number allows a sign and thousands separators, so "1,234.50" reads as 1234.50.
    /// Anything unparseable becomes 0.
    /// </summary>
    private static decimal ParseDecimal(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    private static int ParseInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    private static bool ParseBool(string value) => value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value == "1";
    /// <summary>
    /// A blank or invalid start date falls back to today's date rather than producing an error.
    /// </summary>
    private static DateOnly ParseDate(string value) => DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// A blank or invalid end date becomes null, meaning the payment has no end.
    /// </summary>
    private static DateOnly? ParseOptionalDate(string value) => DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;

    /// <summary>
    /// Returns validation errors for a scenario draft. An empty list means the draft
    /// is ready to save.
    /// </summary>
    private static List<string> ValidateScenario(ScenarioDraft draft)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            errors.Add("Scenario name is required.");
        }

        return errors;
    }

    /// <summary>
    /// Returns every failing rule at once; an empty list means the draft passes. taxPotLabel only
    /// changes the wording of messages. The checks below match the fixed pot names "VAT Pot" and
    /// "Corporation Tax Pot".
    /// </summary>
    private List<string> ValidateComponent(ComponentDraft draft, string taxPotLabel)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            errors.Add("Regular payment name is required.");
        }

        if (draft.Amount <= 0)
        {
            errors.Add("Amount must be greater than zero.");
        }

        if (draft.Type != ForecastComponentType.OneOffEvent && draft.EndDate.HasValue && draft.EndDate.Value < draft.StartDate)
        {
            errors.Add("End date must be on or after start date.");
        }

        if (draft.PaymentTermsDays < 0)
        {
            errors.Add("Payment terms cannot be negative.");
        }

        if (draft.Distributions.Any(distribution => distribution.DistributionType == DistributionType.Percentage && distribution.Value > 100))
        {
            errors.Add("Distribution percentages cannot be over 100.");
        }

        // Rejects any split whose target is the same account or pot the payment draws from.
        if (draft.Distributions.Any(distribution => IsLocalDistributionTo(distribution, draft.AccountName)))
        {
            errors.Add("A distribution target must be different from the source account or pot.");
        }

        // When VAT reserving is ticked, a manual split to the VAT pot would reserve the same money
        // twice, so the two options are mutually exclusive.
        if (draft.ReserveVatToPot && draft.Distributions.Any(distribution => IsLocalDistributionTo(distribution, "VAT Pot")))
        {
            errors.Add(taxPotLabel + " is already handled by the tax reserve checkbox. Remove the custom " + taxPotLabel + " split or untick the reserve option.");
        }

        if (draft.ReserveTaxToPot && draft.Distributions.Any(distribution => IsLocalDistributionTo(distribution, "Corporation Tax Pot")))
        {
            errors.Add("Corporation Tax Pot is already handled by the tax reserve checkbox. Remove the custom Corporation Tax Pot split or untick tax reserve.");
        }

        // Stop-when-repaid needs a repayment account, because that account's balance decides when
        // the payment stops.
        if (draft.StopWhenRepaymentAccountCleared && string.IsNullOrWhiteSpace(draft.RepaymentAccountName))
        {
            errors.Add("Choose the debt account or pot before enabling stop when repaid.");
        }

        return errors;
    }

    /// <summary>
    /// Collects every failing settings rule. taxName labels the VAT-related messages.
    /// </summary>
    private static List<string> ValidateSettings(SettingsDraft draft, string taxName)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.OrganisationName))
        {
            errors.Add("Organisation name is required.");
        }

        if (string.IsNullOrWhiteSpace(draft.CurrencyCode) || draft.CurrencyCode.Length != 3)
        {
            errors.Add("Currency code must be 3 letters, such as GBP.");
        }

        if (draft.DefaultVatRate is < 0 or > 100)
        {
            errors.Add(taxName + " rate must be between 0 and 100.");
        }

        if (draft.CorporationTaxRate is < 0 or > 100)
        {
            errors.Add("Corporation tax rate must be between 0 and 100.");
        }

        if (draft.VatQuarterStartMonth is < 1 or > 12)
        {
            errors.Add(taxName + " quarter start month is required.");
        }

        // The payment offset and payment day matter only when automatic deduction is on, so they
        // are checked only then.
        if (draft.AutomaticallyDeductVatPayments)
        {
            if (draft.VatPaymentMonthsAfterQuarterEnd is < 0 or > 12)
            {
                errors.Add(taxName + " payment month offset must be between 0 and 12.");
            }

            if (draft.VatPaymentDayOfMonth is < 1 or > 31)
            {
                errors.Add(taxName + " payment day must be between 1 and 31.");
            }
        }

        if (draft.FinancialYearStartMonth is < 1 or > 12)
        {
            errors.Add("Financial year start month is required.");
        }

        // 2024 is a leap year, so February allows day 29. Clamp keeps DaysInMonth from throwing on
        // an invalid month, which is already reported above. Month 13 is clamped to 12, allowing
        // up to 31.
        var maxFinancialYearDay = DateTime.DaysInMonth(2024, Math.Clamp(draft.FinancialYearStartMonth, 1, 12));
        if (draft.FinancialYearStartDay < 1 || draft.FinancialYearStartDay > maxFinancialYearDay)
        {
            errors.Add($"Financial year start day must be between 1 and {maxFinancialYearDay}.");
        }

        if (draft.ForecastEndDate <= draft.ForecastStartDate)
        {
            errors.Add("Forecast end date must be after forecast start date.");
        }

        // An account list with no named entry is treated the same as an empty list.
        if (draft.CashAccounts.Count == 0 || draft.CashAccounts.All(account => string.IsNullOrWhiteSpace(account.Name)))
        {
            errors.Add("At least one active account or pot is required.");
        }

        // Names are compared after trimming and without regard to case, so "Savings" and " savings
        // " count as duplicates. Blank names are left out of this check.
        if (draft.CashAccounts.Where(account => !string.IsNullOrWhiteSpace(account.Name))
            .GroupBy(account => account.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            errors.Add("Account and pot names must be unique.");
        }

        return errors;
    }

    /// <summary>
    /// Removes the OnLocationChanged handler from Navigation.LocationChanged, so navigation events
    /// no longer reach this component once it is disposed.
    /// </summary>
    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
    }

    /// <summary>
    /// Money shows whole units (0 decimal places), while MoneyExact shows two decimal places.
    /// </summary>
    private string Money(decimal amount) => FormatMoney(amount, 0);
    private string MoneyExact(decimal amount) => FormatMoney(amount, 2);
}
