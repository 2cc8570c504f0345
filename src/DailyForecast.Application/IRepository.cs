/*
 * Defines the persistence contract the services use for Document subtypes: fetch by id, query or
 * count by filter, upsert, and delete by id. Filters are expression trees, so an implementation
 * can translate them into a store query.
 */
using System.Linq.Expressions;
using DailyForecast.Domain;

namespace DailyForecast.Application;

public interface IRepository<TDocument> where TDocument : Document
{
    Task<TDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<List<TDocument>> GetAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default);
    Task<TDocument> UpsertAsync(TDocument document, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task<long> CountAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default);
}
