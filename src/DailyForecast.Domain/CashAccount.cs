using System;
using System.Collections.Generic;

namespace DailyForecast.Domain
{
    /// <summary>
    /// Per-organisation defaults; ForecastPlan repeats most of these fields (with the same initial
    /// values), so a plan holds its own copy of the settings.
    /// </summary>
    public sealed class OrganisationSettings
    {
        public bool VatRegistered { get; set; }
        public VatScheme VatScheme { get; set; }
        public decimal DefaultVatRate { get; set; } = 20;
        public decimal CorporationTaxRate { get; set; } = 25;
        public int VatQuarterStartMonth { get; set; } = 1;
        public bool AutomaticallyDeductVatPayments { get; set; }
        public int VatPaymentMonthsAfterQuarterEnd { get; set; } = 2;
        public int VatPaymentDayOfMonth { get; set; } = 7;
        public int FinancialYearStartMonth { get; set; } = 4;
        public int FinancialYearStartDay { get; set; } = 1;
        /// <summary>
        /// Starts with the business defaults; the store uses a fresh instance's list as those
        /// defaults.
        /// </summary>
        public List<string> Categories { get; set; } = new() { "Sales", "Other Income", "Expenses", "Payroll", "Rent", "Utilities", "Insurance", "Subscriptions", "Bank Fees", "VAT", "Corporation Tax", "Debt Repayment", "Director Drawings", "Dividend Declaration", "Transfer" };
        public List<string> Tags { get; set; } = new();
        public Guid? LastActiveScenarioId { get; set; }
        /// <summary>
        /// An empty list means no target profiles are listed.
        /// </summary>
        public List<Guid> AllowedTransferTargetProfileIds { get; set; } = new();
        public bool AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount { get; set; }
        public List<CashAccount> CashAccounts { get; set; } = new();
    }

    /// <summary>
    /// A bank account or pot that forecast events are posted to by name.
    /// </summary>
    public sealed class CashAccount
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public CashAccountType AccountType { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsActive { get; set; } = true;
        public bool ShowOnDashboard { get; set; }
        public string ChartColor { get; set; } = string.Empty;
    }

    public enum CashAccountType
    {
        BankAccount,
        VatPot,
        CorporationTaxPot,
        SavingsPot,
        OtherPot,
        DirectorLoanAccount,
        CreditCard,
        Pension
        ,Investment
    }
}
