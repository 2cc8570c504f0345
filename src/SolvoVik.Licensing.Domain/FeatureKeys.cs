/*
 * Holds the stable string keys for licence plan features and one default definition per key.
 * DailyForecastDefaults pairs each constant with a display name, description and FeatureValueType.
 * Every ".max" key is typed Integer, every ".enabled" key is Boolean, and the financial data limit
 * is the only Decimal. Plans store feature values under these strings, so each key here needs a
 * default entry whose type matches those values.
 */
namespace SolvoVik.Licensing.Domain;

/// <summary>Stable feature keys used by the DailyForecast licensing API.</summary>
public static class FeatureKeys
{
    /// <summary>
    /// The string values, not the constant names, are what feature dictionaries hold as keys, so
    /// editing a value leaves entries saved under the old text unmatched.
    /// </summary>
    public const string ForecastCompaniesMax = "forecast.companies.max";
    public const string ForecastPersonalCompaniesMax = "forecast.personalCompanies.max";
    public const string ForecastPlansMax = "forecast.plans.max";
    /// <summary>
    /// Per its default description, this counts scenarios within each plan rather than across all
    /// plans.
    /// </summary>
    public const string ForecastScenariosMax = "forecast.scenarios.max";
    /// <summary>
    /// The value spells "Licenced" while the constant name spells "Licensed"; stored data uses the
    /// value, so it must stay unchanged.
    /// </summary>
    public const string ForecastFinancialLicensedDataLimit = "forecast.financialLicencedDataLimit";
    /// <summary>
    /// The ".enabled" keys are on/off switches; a plan that must turn one off has to hold false for
    /// it.
    /// </summary>
    public const string ForecastPdfExportEnabled = "forecast.pdfExport.enabled";
    public const string ForecastScenarioPlanningEnabled = "forecast.scenarioPlanning.enabled";
    public const string ForecastMultiCompanyEnabled = "forecast.multiCompany.enabled";
    /// <summary>
    /// The two database provider keys are separate switches, so a plan may enable either, both or
    /// neither.
    /// </summary>
    public const string ForecastSqlServerProviderEnabled = "forecast.database.sqlServer.enabled";
    public const string ForecastMongoDbProviderEnabled = "forecast.database.mongoDb.enabled";
    /// <summary>
    /// This only enables Entra ID authentication settings and sets no limit.
    /// </summary>
    public const string ForecastEntraAuthenticationEnabled = "forecast.authentication.entra.enabled";

    /// <summary>
    /// Drives feature definitions; every key used in DailyForecastSeedPlans needs an entry here
    /// with a matching value type.
    /// </summary>
    public static IReadOnlyList<(string Key, string Name, string Description, FeatureValueType ValueType)> DailyForecastDefaults { get; } =
    [
        (ForecastCompaniesMax, "Business profiles", "Maximum number of business profiles.", FeatureValueType.Integer),
        (ForecastPersonalCompaniesMax, "Personal profiles", "Maximum number of personal profiles.", FeatureValueType.Integer),
        (ForecastPlansMax, "Forecast plans", "Maximum number of forecast plans.", FeatureValueType.Integer),
        (ForecastScenariosMax, "What-if scenarios", "Maximum number of scenarios per plan.", FeatureValueType.Integer),
        (ForecastFinancialLicensedDataLimit, "Financial licensed data limit", "Annual forecasted income plus expenditure limit.", FeatureValueType.Decimal),
        (ForecastPdfExportEnabled, "PDF export", "Enables PDF export features.", FeatureValueType.Boolean),
        (ForecastScenarioPlanningEnabled, "Scenario planning", "Enables what-if scenario planning.", FeatureValueType.Boolean),
        (ForecastMultiCompanyEnabled, "Multi-profile", "Enables more than one business or personal profile.", FeatureValueType.Boolean),
        (ForecastSqlServerProviderEnabled, "SQL Server database provider", "Enables SQL Server 2019+ as a DailyForecast database provider.", FeatureValueType.Boolean),
        (ForecastMongoDbProviderEnabled, "MongoDB database provider", "Enables MongoDB as a DailyForecast database provider.", FeatureValueType.Boolean),
        (ForecastEntraAuthenticationEnabled, "Microsoft Entra authentication", "Enables Microsoft Entra ID authentication configuration.", FeatureValueType.Boolean)
    ];
}
