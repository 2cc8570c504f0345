/*
 * Stored preferences holding a currency symbol and an indirect tax name, defaulting to £ and VAT.
 */
using DailyForecast.Domain;

namespace DailyForecast.Domain;

public sealed class ApplicationPreferences : Document
{
    public string CurrencySymbol { get; set; } = "£";
    public string IndirectTaxName { get; set; } = "VAT";
}
