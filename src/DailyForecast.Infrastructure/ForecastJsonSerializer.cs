/*
 * Serialises the ForecastComponent class hierarchy with web JSON defaults and compact output. On
 * read, the converter looks at the component type field, picks the matching concrete class and
 * deserialises into it. On write, it serialises the value as its runtime type so that subclass
 * properties are included.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

internal static class ForecastJsonSerializer
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new ForecastComponentJsonConverter() }
    };
}

internal sealed class ForecastComponentJsonConverter : JsonConverter<ForecastComponent>
{
    public override ForecastComponent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        // Accepts the type field in camelCase or PascalCase; if it is missing, a JsonException is
        // raised.
        if (!document.RootElement.TryGetProperty("componentType", out var typeElement)
            && !document.RootElement.TryGetProperty("ComponentType", out typeElement))
        {
            throw new JsonException("Forecast component JSON is missing ComponentType.");
        }

        // A string is parsed ignoring case, and an unknown name makes Enum.Parse throw. A number
        // is cast directly, and one outside the listed cases reaches the switch default.
        var type = typeElement.ValueKind == JsonValueKind.String
            ? Enum.Parse<ForecastComponentType>(typeElement.GetString() ?? string.Empty, ignoreCase: true)
            : (ForecastComponentType)typeElement.GetInt32();

        Type concreteType = type switch
        {
            ForecastComponentType.RevenueStream => typeof(RevenueStreamComponent),
            ForecastComponentType.ExpenseStream => typeof(ExpenseStreamComponent),
            ForecastComponentType.StaffCost => typeof(StaffCostComponent),
            ForecastComponentType.Loan => typeof(LoanComponent),
            ForecastComponentType.AssetPurchase => typeof(AssetPurchaseComponent),
            ForecastComponentType.Funding => typeof(FundingComponent),
            ForecastComponentType.TaxLiability => typeof(TaxLiabilityComponent),
            ForecastComponentType.OneOffEvent => typeof(OneOffEventComponent),
            _ => throw new JsonException($"Unsupported forecast component type '{type}'.")
        };

        // By default this converter matches only ForecastComponent itself, so deserialising as the
        // concrete subclass with the same options does not loop back into Read.
        return (ForecastComponent)JsonSerializer.Deserialize(document.RootElement, concreteType, options)!;
    }

    public override void Write(Utf8JsonWriter writer, ForecastComponent value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
