/*
 * Builds the fixed DailyForecast plan catalogue. Each entry in Plans calls Create, which packs the
 * price, billing period and licence model into a LicencePlanSeed. Create also derives a feature
 * dictionary from the numeric limits and the business flag. Plans is built once, on first use of
 * the class, and exposed as a read-only list, but the dictionary inside each seed is an ordinary
 * mutable Dictionary.
 */
namespace SolvoVik.Licensing.Domain;

/// <summary>Foundation subscription plans required by the DailyForecast product.</summary>
public static class DailyForecastSeedPlans
{
    public const string ProductCode = "DAILYFORECAST";

    /// <summary>
    /// PDF export is on for every plan. Scenario planning is on when scenarios &gt; 0.
    /// Multi-company is on when either company limit exceeds 1: Free (1,1) gives false, while
    /// Business (2,0) gives true. The three database and Entra flags all copy businessFeatures. The
    /// financial limit comes before the counts in the parameter list, unlike the key order, so
    /// check argument positions when adding a plan.
    /// </summary>
    private static LicencePlanSeed Create(string name, decimal price, BillingPeriod billingPeriod, decimal financialLimit, int companies, int personalCompanies, int plans, int scenarios, LicenceModel licenceModel = LicenceModel.Perpetual, bool businessFeatures = false) => new(
        name,
        price,
        billingPeriod,
        licenceModel,
        new Dictionary<string, object?>
        {
            ["forecast.companies.max"] = companies,
            ["forecast.personalCompanies.max"] = personalCompanies,
            ["forecast.plans.max"] = plans,
            ["forecast.scenarios.max"] = scenarios,
            ["forecast.financialLicencedDataLimit"] = financialLimit,
            ["forecast.pdfExport.enabled"] = true,
            ["forecast.scenarioPlanning.enabled"] = scenarios > 0,
            ["forecast.multiCompany.enabled"] = companies > 1 || personalCompanies > 1,
            ["forecast.database.sqlServer.enabled"] = businessFeatures,
            ["forecast.database.mongoDb.enabled"] = businessFeatures,
            ["forecast.authentication.entra.enabled"] = businessFeatures
        });

    /// <summary>
    /// Perpetual plans use BillingPeriod.None. Starter and Growth subscriptions bill monthly, and
    /// the higher tiers bill annually. The Unlimited pair fills every limit with int.MaxValue or
    /// decimal.MaxValue.
    /// </summary>
    public static IReadOnlyList<LicencePlanSeed> Plans { get; } =
    [
        Create("Free", 0, BillingPeriod.None, 100000, 1, 1, 1, 2, LicenceModel.Perpetual, false),
        Create("Starter", 29.00m, BillingPeriod.None, 250000, 2, 2, 1, 2, LicenceModel.Perpetual, false),
        Create("Starter Subscription", 19.99m, BillingPeriod.Monthly, 250000, 2, 2, 1, 2, LicenceModel.Subscription, false),
        Create("Growth", 49.99m, BillingPeriod.None, 500000, 2, 2, 1, 5, LicenceModel.Perpetual, false),
        Create("Growth Subscription", 39.99m, BillingPeriod.Monthly, 500000, 2, 2, 1, 5, LicenceModel.Subscription, false),
        Create("Business", 499.00m, BillingPeriod.None, 1000000, 2, 0, 5, 10, LicenceModel.Perpetual, true),
        Create("Business Subscription", 299.99m, BillingPeriod.Annual, 1000000, 2, 0, 5, 10, LicenceModel.Subscription, true),
        Create("Business Plus", 999.00m, BillingPeriod.None, 2000000, 5, 0, 10, 25, LicenceModel.Perpetual, true),
        Create("Business Plus Subscription", 599.99m, BillingPeriod.Annual, 2000000, 5, 0, 10, 25, LicenceModel.Subscription, true),
        Create("Scale", 1499.00m, BillingPeriod.None, 5000000, 10, 0, 50, 100, LicenceModel.Perpetual, true),
        Create("Scale Subscription", 899.99m, BillingPeriod.Annual, 5000000, 10, 0, 50, 100, LicenceModel.Subscription, true),
        Create("Unlimited", 1999.00m, BillingPeriod.None, decimal.MaxValue, int.MaxValue, 0, int.MaxValue, int.MaxValue, LicenceModel.Perpetual, true),
        Create("Unlimited Subscription", 1199.99m, BillingPeriod.Annual, decimal.MaxValue, int.MaxValue, 0, int.MaxValue, int.MaxValue, LicenceModel.Subscription, true)
    ];
}

/// <summary>
/// Record equality compares Features by reference, so two seeds with identical dictionary contents
/// are still unequal.
/// </summary>
public sealed record LicencePlanSeed(string Name, decimal Price, BillingPeriod BillingPeriod, LicenceModel LicenceModel, Dictionary<string, object?> Features);
