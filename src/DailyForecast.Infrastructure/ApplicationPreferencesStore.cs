/*
 * Keeps one app-wide preferences record, holding a currency symbol and an indirect tax name, in
 * memory and in the repository under a fixed id. InitialiseAsync loads it once, falls back to
 * defaults and clamps both values. SaveAsync runs that load first, then overwrites both values and
 * upserts the record. Until initialisation completes, the properties return the built-in defaults.
 */
using DailyForecast.Application;
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

public sealed class ApplicationPreferencesStore(IRepository<ApplicationPreferences> preferencesRepository)
{
    /// <summary>
    /// Normalise forces this id onto whatever record is loaded, so every upsert targets the same
    /// row.
    /// </summary>
    private static readonly Guid PreferencesId = Guid.Parse("f91d0c8d-3300-4b13-b053-2411d339b91b");

    private readonly IRepository<ApplicationPreferences> _preferencesRepository = preferencesRepository;
    private bool _initialised;

    public ApplicationPreferences Preferences { get; private set; } = CreateDefault();

    public async Task InitialiseAsync()
    {
        if (_initialised)
        {
            return;
        }

        var saved = await _preferencesRepository.GetByIdAsync(PreferencesId);
        Preferences = saved ?? CreateDefault();
        Normalise();
        // Defaults are written back only when nothing was stored. A stored record is normalised in
        // memory but not re-saved here.
        if (saved is null)
        {
            await _preferencesRepository.UpsertAsync(Preferences);
        }

        _initialised = true;
    }

    public async Task SaveAsync(string currencySymbol, string indirectTaxName)
    {
        // Loading first ensures Preferences holds the stored or freshly written record before it
        // is changed and upserted.
        await InitialiseAsync();
        Preferences.CurrencySymbol = NormaliseCurrencySymbol(currencySymbol);
        Preferences.IndirectTaxName = NormaliseIndirectTaxName(indirectTaxName);
        await _preferencesRepository.UpsertAsync(Preferences);
    }

    public string CurrencySymbol => Preferences.CurrencySymbol;

    public string IndirectTaxName => Preferences.IndirectTaxName;

    private void Normalise()
    {
        Preferences.Id = PreferencesId;
        Preferences.CurrencySymbol = NormaliseCurrencySymbol(Preferences.CurrencySymbol);
        Preferences.IndirectTaxName = NormaliseIndirectTaxName(Preferences.IndirectTaxName);
    }

    private static ApplicationPreferences CreateDefault() => new()
    {
        Id = PreferencesId,
        CurrencySymbol = "£",
        IndirectTaxName = "VAT"
    };

    /// <summary>
    /// Trims the input, uses the pound sign when it is null or blank, and keeps at most 8
    /// characters. For example, "  EUR euro sign " becomes "EUR euro".
    /// </summary>
    private static string NormaliseCurrencySymbol(string? value)
    {
        var result = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(result) ? "£" : result[..Math.Min(result.Length, 8)];
    }

    /// <summary>
    /// Same rule with VAT as the fallback and a 24-character cap. For example, a 30-character name
    /// keeps its first 24 characters.
    /// </summary>
    private static string NormaliseIndirectTaxName(string? value)
    {
        var result = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(result) ? "VAT" : result[..Math.Min(result.Length, 24)];
    }
}
