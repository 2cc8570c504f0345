/*
 * Drives the licensing library's seeder and service end to end over in-memory repositories. xUnit
 * creates a fresh instance per test, so every repository starts empty. The seeder and the service
 * share the product and plan repositories, so plans the seeder writes are the ones the service
 * reads. IssueAsync seeds the catalogue and stores a Starter licence directly. ActivateAsync wraps
 * an activation request with a fixed product code, app version and client address. Assertions read
 * the repositories' Items to see what the service wrote.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvoVik.Licensing.Application;
using SolvoVik.Licensing.Domain;

namespace DailyForecast.Tests.Licensing;

public sealed class LicensingTests
{
    private const string Code = DailyForecastSeedPlans.ProductCode;
    private readonly InMemoryLicensingRepository<Product> products = new();
    private readonly InMemoryLicensingRepository<FeatureDefinition> features = new();
    private readonly InMemoryLicensingRepository<LicencePlan> plans = new();
    private readonly InMemoryLicensingRepository<Licence> licences = new();
    private readonly InMemoryLicensingRepository<MachineActivation> activations = new();
    private readonly InMemoryLicensingRepository<TrialCheckIn> trials = new();
    private readonly LicensingSeeder seeder;
    private readonly LicensingService service;

    public LicensingTests()
    {
        seeder = new LicensingSeeder(products, features, plans);
        // Receives the same licence, activation and trial repositories held in fields, which is
        // how the tests observe the service's writes.
        service = new LicensingService(products, plans, new InMemoryLicensingRepository<Customer>(), licences, activations, trials,
            new InMemoryLicensingRepository<Affiliate>(), new InMemoryLicensingRepository<AffiliateEvent>(), new HmacEntitlementSigner(), new LicensingOptions());
    }

    private async Task<string> IssueAsync(DateTime? expiresAtUtc = null)
    {
        // Seeds on every call. The seeder test shows that a second run updates rather than
        // duplicates, so issuing twice in one test still finds exactly one Starter plan.
        await seeder.SeedDailyForecastAsync();
        var plan = plans.Items.Values.Single(item => item.Name == "Starter");
        // The licence is written straight into the repository with a fresh generated key and the
        // plan's model. The activation test uses it with no expiry; the refusal test passes a past
        // expiry to get an expired licence.
        var licence = await licences.UpsertAsync(new Licence
        {
            ProductId = plan.ProductId, LicencePlanId = plan.Id, LicenceKey = new LicenceKeyGenerator().Generate(),
            LicenceModel = plan.LicenceModel, IssuedAtUtc = DateTime.UtcNow, ExpiresAtUtc = expiresAtUtc
        });
        return licence.LicenceKey!;
    }

    private Task<ActivateLicenceResponse> ActivateAsync(string key, string machine = "machine-1")
        => service.ActivateAsync(new ActivateLicenceRequest { ProductCode = Code, LicenceKey = key, MachineSignature = machine, AppVersion = "1.0.0" }, "127.0.0.1");

    [Fact]
    public async Task Seeder_seeds_product_features_and_plans_and_a_second_run_updates_them()
    {
        await seeder.SeedDailyForecastAsync();
        var free = plans.Items.Values.Single(plan => plan.Name == "Free");
        // Deactivates one plan and one feature through the stored instances, so the second run
        // must switch both back on rather than leave them as found.
        free.IsActive = false;
        features.Items.Values.First().IsActive = false;

        await seeder.SeedDailyForecastAsync();

        Assert.Single(products.Items);
        Assert.Equal(FeatureKeys.DailyForecastDefaults.Count, features.Items.Count);
        Assert.All(features.Items.Values, item => Assert.True(item.IsActive));
        Assert.Equal(FeatureValueType.Decimal, features.Items.Values.Single(item => item.Key == FeatureKeys.ForecastFinancialLicensedDataLimit).ValueType);
        // The stored plans, sorted by DisplayOrder, must match the seed list's names in order,
        // with no extra plans from the second run.
        Assert.Equal(DailyForecastSeedPlans.Plans.Select(seed => seed.Name), plans.Items.Values.OrderBy(plan => plan.DisplayOrder).Select(plan => plan.Name));
        Assert.True(free.IsActive);
    }

    [Fact]
    public async Task Trial_check_in_records_the_machine_and_returns_a_signed_trial_entitlement()
    {
        await seeder.SeedDailyForecastAsync();

        var response = await service.TrialCheckInAsync(new TrialCheckInRequest { ProductCode = Code, MachineSignature = "machine-1" }, "127.0.0.1");
        // An unknown product code with a null client address must return a response marked invalid
        // with no signed entitlement, rather than throwing.
        var unknown = await service.TrialCheckInAsync(new TrialCheckInRequest { ProductCode = "UNKNOWN", MachineSignature = "machine-2" }, null);

        Assert.True(response.IsTrialValid);
        // Only the check-in for the known product is recorded, so the store holds a single
        // machine.
        Assert.Equal("machine-1", Assert.Single(trials.Items.Values).MachineSignature);
        // The signed entitlement is the envelope produced by HmacEntitlementSigner, so it
        // deserialises back into SignedEntitlementEnvelope.
        var envelope = JsonSerializer.Deserialize<SignedEntitlementEnvelope>(response.SignedEntitlement!)!;
        Assert.Equal(LicenceValidationStatus.TrialValid, envelope.Entitlement.Status);
        Assert.Equal("Free", envelope.Entitlement.PlanName);
        Assert.Equal(true, response.Features[FeatureKeys.ForecastPdfExportEnabled]);
        Assert.False(unknown.IsTrialValid);
        Assert.Null(unknown.SignedEntitlement);
    }

    [Fact]
    public async Task Licence_activates_validates_and_deactivates_a_machine()
    {
        var key = await IssueAsync();

        var activated = await ActivateAsync(key);
        var validated = await service.ValidateAsync(new ValidateLicenceRequest { ProductCode = Code, LicenceKey = key, MachineSignature = "machine-1", AppVersion = "1.0.0" });
        // Deactivation comes after validation; run earlier, the validation step would be checking
        // a revoked machine.
        var released = await service.DeactivateAsync(new DeactivateMachineRequest { ProductCode = Code, LicenceKey = key, MachineSignature = "machine-1" });

        Assert.True(activated.IsValid);
        Assert.Equal(1, activated.Entitlement!.ActiveMachineActivations);
        Assert.NotNull(activated.SignedEntitlement);
        Assert.Equal(LicenceValidationStatus.Valid, validated.Status);
        Assert.True(released);
        // Deactivation keeps the activation record and marks it revoked instead of removing it.
        Assert.True(Assert.Single(activations.Items.Values).IsRevoked);
    }

    /// <summary>
    /// The key is "DF" followed by four dash-separated groups of four characters. The character set
    /// in the pattern excludes I, O, 0 and 1.
    /// </summary>
    [Fact]
    public void Key_generator_gives_four_groups_of_four_from_its_alphabet()
        => Assert.Matches(new Regex("^DF(-[ABCDEFGHJKLMNPQRSTUVWXYZ2-9]{4}){4}$"), new LicenceKeyGenerator().Generate());

    [Fact]
    public async Task Activation_refuses_unknown_key_full_seats_revoked_machine_and_expired_licence()
    {
        var key = await IssueAsync();
        await ActivateAsync(key);
        // A second licence on the same Starter plan whose expiry passed a day ago.
        var expiredKey = await IssueAsync(DateTime.UtcNow.AddDays(-1));

        // A key in the right shape that was never stored.
        Assert.Equal(LicenceValidationStatus.LicenceNotFound, (await ActivateAsync("DF-NONE-NONE-NONE-NONE")).Status);
        // One active machine already reaches the Starter seat limit, so a different machine is
        // refused.
        Assert.Equal(LicenceValidationStatus.MachineLimitExceeded, (await ActivateAsync(key, "machine-2")).Status);
        // Flags the stored activation directly, so activating the same machine again reports
        // MachineRevoked instead of reusing the seat.
        activations.Items.Values.Single().IsRevoked = true;
        Assert.Equal(LicenceValidationStatus.MachineRevoked, (await ActivateAsync(key)).Status);
        var expired = await ActivateAsync(expiredKey);
        Assert.Equal(LicenceValidationStatus.Expired, expired.Status);
        Assert.False(expired.IsValid);
    }
}
