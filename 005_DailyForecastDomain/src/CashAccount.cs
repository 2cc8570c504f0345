using System;
using System.Collections.Generic;

namespace DailyForecast.Domain
{
    /// <summary>
    /// Per-organisation defaults; ForecastPlan repeats most of these fields, so a plan holds its
    /// own copy of the settings.
    /// </summary>
    public sealed class OrganisationSettings
    {
        public bool VatRegistered { get; set; }
        public VatScheme VatScheme { get; set; }
        public decimal DefaultVatRate { get; set; }
        public decimal CorporationTaxRate { get; set; }
        public int VatQuarterStartMonth { get; set; }
        public bool AutomaticallyDeductVatPayments { get; set; }
        public int VatPaymentMonthsAfterQuarterEnd { get; set; }
        public int VatPaymentDayOfMonth { get; set; }
        public int FinancialYearStartMonth { get; set; }
        public int FinancialYearStartDay { get; set; }
        public List<string> Categories { get; set; } = new();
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
