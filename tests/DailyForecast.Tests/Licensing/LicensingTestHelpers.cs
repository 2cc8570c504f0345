/*
 * Provides test doubles for the licensing library. The first is a generic repository that keeps
 * documents in a dictionary keyed by Id. The second is a signer that wraps an entitlement in a
 * JSON envelope carrying an HMAC-SHA256 signature. Query methods run the caller's expression
 * through AsQueryable over the dictionary values, so the library's own filters are evaluated in
 * memory unchanged.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVik.Licensing.Application;
using SolvoVik.Licensing.Domain;

namespace DailyForecast.Tests.Licensing;

/// <summary>In-memory ILicensingRepository that the tests hand to the licensing library.</summary>
public sealed class InMemoryLicensingRepository<T> : ILicensingRepository<T> where T : Document
{
    /// <summary>
    /// Public so tests can seed, inspect or change stored documents directly. Upsert stores the
    /// caller's instance itself, so later edits to that object are visible without another upsert.
    /// </summary>
    public Dictionary<Guid, T> Items { get; } = [];

    public Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => Task.FromResult(Items.GetValueOrDefault(id));
    public Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default) => Task.FromResult(Items.Values.AsQueryable().FirstOrDefault(filter));
    public Task<List<T>> GetAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default) => Task.FromResult(Items.Values.AsQueryable().Where(filter).ToList());
    public Task<long> CountAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default) => Task.FromResult(Items.Values.AsQueryable().LongCount(filter));

    public Task<T> UpsertAsync(T document, CancellationToken cancellationToken = default)
    {
        Items[document.Id] = document;
        return Task.FromResult(document);
    }

    /// <summary>
    /// Only stamps DeletedAt and DeletedBy; the document stays in Items and still matches queries
    /// unless the filter checks those fields. An unknown Id is ignored.
    /// </summary>
    public Task SoftDeleteAsync(Guid id, string? deletedBy = null, CancellationToken cancellationToken = default)
    {
        if (Items.TryGetValue(id, out var document)) { document.DeletedAt = DateTime.UtcNow; document.DeletedBy = deletedBy; }
        return Task.CompletedTask;
    }
}

/// <summary>Signs entitlements with HMAC-SHA256 and returns the JSON envelope.</summary>
public sealed class HmacEntitlementSigner : IEntitlementSigner
{
    private static readonly byte[] Key = "daily-forecast-test-key"u8.ToArray();

    public Task<string> SignAsync(LicenceEntitlementDto entitlement, CancellationToken cancellationToken = default)
    {
        // The signature covers the entitlement serialised with default JsonSerializer options, so
        // anything that checks it must serialise the entitlement the same way to reproduce the
        // bytes.
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Key, JsonSerializer.SerializeToUtf8Bytes(entitlement)));
        return Task.FromResult(JsonSerializer.Serialize(new SignedEntitlementEnvelope { Entitlement = entitlement, Signature = signature, Algorithm = "HS256", KeyId = "test" }));
    }
}
