/*
 * Builds random licence keys, holds licensing option defaults, and seeds the DailyForecast product
 * with its feature definitions and plans. The seeder must find or create the product first,
 * because every feature definition and plan is keyed by product.Id. For each default feature and
 * each seed plan it then updates the matching row that is not soft-deleted, or inserts a new one.
 * Running it again therefore refreshes existing rows instead of adding duplicates.
 */
using System.Security.Cryptography;
using SolvoVik.Licensing.Domain;

namespace SolvoVik.Licensing.Application;

public sealed class LicenceKeyGenerator : ILicenceKeyGenerator
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Yields the prefix plus four dash-separated groups of four characters, so the default prefix
    /// gives 22 characters such as "DF-ABCD-EFGH-JKLM-NP23"; the prefix itself is not checked.
    /// </summary>
    public string Generate(string prefix = "DF")
    {
        // The query is lazy; string.Join enumerates it once, so NextChar runs 16 times and gives
        // 32^16 = 2^80 possible bodies.
        var parts = Enumerable.Range(0, 4).Select(_ =>
            new string(Enumerable.Range(0, 4).Select(_ => NextChar()).ToArray()));

        return $"{prefix}-{string.Join("-", parts)}";
    }

    private static char NextChar()
    {
        // A one-byte stack buffer avoids a heap allocation for each character;
        // RandomNumberGenerator fills it from the cryptographic generator.
        Span<byte> bytes = stackalloc byte[1];
        RandomNumberGenerator.Fill(bytes);
        // 256 is an exact multiple of 32, so the modulo favours no character; for example, byte
        // 200 gives 200 % 32 = 8, which is 'J'.
        return Alphabet[bytes[0] % Alphabet.Length];
    }
}

public sealed class LicensingOptions
{
    /// <summary>
    /// Plain property defaults: 30 grace days, 100 trial years and the "Free" plan name.
    /// </summary>
    public int OfflineGraceDays { get; set; } = 30;
    public int TrialYears { get; set; } = 100;
    public string DefaultTrialPlanName { get; set; } = "Free";
}

public sealed class LicensingSeeder
{
    private readonly ILicensingRepository<Product> products;
    private readonly ILicensingRepository<FeatureDefinition> featureDefinitions;
    private readonly ILicensingRepository<LicencePlan> plans;

    public LicensingSeeder(
        ILicensingRepository<Product> products,
        ILicensingRepository<FeatureDefinition> featureDefinitions,
        ILicensingRepository<LicencePlan> plans)
    {
        this.products = products;
        this.featureDefinitions = featureDefinitions;
        this.plans = plans;
    }

    public async Task SeedDailyForecastAsync(CancellationToken cancellationToken = default)
    {
        // The DeletedAt == null filter skips a soft-deleted product, so in that case a fresh
        // DAILYFORECAST product is created.
        var product = await products.FirstOrDefaultAsync(
            item => item.Code == "DAILYFORECAST" && item.DeletedAt == null,
            cancellationToken);

        // ??= only calls UpsertAsync when the lookup found nothing; the returned entity supplies
        // the Id used by every later query.
        product ??= await products.UpsertAsync(new Product
        {
            Code = "DAILYFORECAST",
            Name = "DailyForecast",
            Description = "Daily cash forecasting for small businesses.",
            CurrentVersion = "1.0.0",
            MinimumSupportedVersion = "1.0.0"
        }, cancellationToken);

        foreach (var definition in FeatureKeys.DailyForecastDefaults)
        {
            var existing = await featureDefinitions.FirstOrDefaultAsync(
                item => item.ProductId == product.Id && item.Key == definition.Key && item.DeletedAt == null,
                cancellationToken);

            // An existing definition has its text and value type overwritten and is reactivated
            // even if it had been switched off; Key and ProductId stay as they are.
            if (existing is not null)
            {
                existing.Name = definition.Name;
                existing.Description = definition.Description;
                existing.ValueType = definition.ValueType;
                existing.IsActive = true;
                await featureDefinitions.UpsertAsync(existing, cancellationToken);
                continue;
            }

            // A new definition leaves IsActive at whatever FeatureDefinition defaults to.
            await featureDefinitions.UpsertAsync(new FeatureDefinition
            {
                ProductId = product.Id,
                Key = definition.Key,
                Name = definition.Name,
                Description = definition.Description,
                ValueType = definition.ValueType
            }, cancellationToken);
        }

        // The counter is incremented before use, so the plans get DisplayOrder 1, 2, 3 in the
        // order of DailyForecastSeedPlans.Plans.
        var order = 0;
        foreach (var seed in DailyForecastSeedPlans.Plans)
        {
            order++;
            var plan = await plans.FirstOrDefaultAsync(
                item => item.ProductId == product.Id && item.Name == seed.Name && item.DeletedAt == null,
                cancellationToken);

            if (plan is not null)
            {
                // Merges rather than replaces: seed keys overwrite their values, and keys present
                // only on the stored plan are kept.
                foreach (var feature in seed.Features)
                {
                    plan.Features[feature.Key] = feature.Value;
                }

                plan.Description = $"{seed.Name} licence plan for DailyForecast.";
                plan.LicenceModel = seed.LicenceModel;
                plan.Price = seed.Price;
                plan.BillingPeriod = seed.BillingPeriod;
                plan.Currency = "GBP";
                // This update path leaves MachineActivationLimit alone, so a limit changed on a
                // stored plan survives reseeding; new plans below start at 1.
                plan.DisplayOrder = order;
                plan.IsActive = true;
                await plans.UpsertAsync(plan, cancellationToken);
                continue;
            }

            await plans.UpsertAsync(new LicencePlan
            {
                ProductId = product.Id,
                Name = seed.Name,
                Description = $"{seed.Name} licence plan for DailyForecast.",
                LicenceModel = seed.LicenceModel,
                Price = seed.Price,
                BillingPeriod = seed.BillingPeriod,
                Currency = "GBP",
                MachineActivationLimit = 1,
                DisplayOrder = order,
                Features = seed.Features
            }, cancellationToken);
        }
    }
}
