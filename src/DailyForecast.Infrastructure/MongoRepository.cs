/*
 * Stores each document type in its own MongoDB collection, named by CollectionName, and maps the
 * repository calls to driver operations that match documents by Id. The constructor gets the
 * collection handle and ensures a compound index on CreatedAt then UpdatedAt, blocking on that
 * server call.
 */
using System.Linq.Expressions;
using DailyForecast.Application;
using DailyForecast.Domain;
using MongoDB.Driver;

namespace DailyForecast.Infrastructure;

public sealed class MongoRepository<TDocument> : IRepository<TDocument>
    where TDocument : Document
{
    private readonly IMongoCollection<TDocument> _collection;

    public MongoRepository(MongoDbContext context)
    {
        _collection = context.Database.GetCollection<TDocument>(CollectionName.For<TDocument>());
        CreateIndexes();
    }

    public async Task<TDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _collection
            .Find(document => document.Id == id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<List<TDocument>> GetAsync(
        Expression<Func<TDocument, bool>> filter,
        CancellationToken cancellationToken = default)
    {
        return await _collection.Find(filter).ToListAsync(cancellationToken);
    }

    public async Task<TDocument> UpsertAsync(TDocument document, CancellationToken cancellationToken = default)
    {
        // The timestamp is set before the write so the stored copy and the returned object agree.
        document.UpdatedAt = DateTime.UtcNow;

        // IsUpsert makes ReplaceOne insert the document when no Id matches, so one call both
        // creates and updates.
        await _collection.ReplaceOneAsync(
            item => item.Id == document.Id,
            document,
            new ReplaceOptions { IsUpsert = true },
            cancellationToken);

        return document;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _collection.DeleteManyAsync(document => document.Id == id, cancellationToken);
    }

    public async Task<long> CountAsync(
        Expression<Func<TDocument, bool>> filter,
        CancellationToken cancellationToken = default)
    {
        return await _collection.CountDocumentsAsync(filter, cancellationToken: cancellationToken);
    }

    private void CreateIndexes()
    {
        // The server treats an index creation with identical keys as a no-op, so each new
        // repository instance can repeat this call.
        _collection.Indexes.CreateOne(new CreateIndexModel<TDocument>(
            Builders<TDocument>.IndexKeys.Ascending(document => document.CreatedAt)
                .Ascending(document => document.UpdatedAt)));
    }
}

internal static class CollectionName
{
    public static string For<TDocument>()
    {
        // The four listed types get fixed names. Any other name has its first letter lower-cased
        // and an "s" appended, so a type named Invoice maps to "invoices".
        return typeof(TDocument).Name switch
        {
            nameof(DailyForecast.Domain.Organisation) => "organisations",
            nameof(DailyForecast.Domain.ForecastPlan) => "forecastPlans",
            nameof(DailyForecast.Domain.ForecastScenario) => "forecastScenarios",
            nameof(DailyForecast.Domain.ForecastResult) => "forecastResults",
            _ => typeof(TDocument).Name.Substring(0, 1).ToLowerInvariant() + typeof(TDocument).Name[1..] + "s"
        };
    }
}
