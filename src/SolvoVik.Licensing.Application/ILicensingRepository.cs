/*
 * Declares generic asynchronous data access for any Document type: lookup by id or by filter,
 * listing, counting, upsert and soft delete.
 */
using System.Linq.Expressions;
using SolvoVik.Licensing.Domain;

namespace SolvoVik.Licensing.Application;

public interface ILicensingRepository<TDocument>
    where TDocument : Document
{
    Task<TDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters are expression trees rather than delegates, so they can be inspected or translated
    /// instead of only run; the nullable result allows for no match.
    /// </summary>
    Task<TDocument?> FirstOrDefaultAsync(
        Expression<Func<TDocument, bool>> filter,
        CancellationToken cancellationToken = default);
    Task<List<TDocument>> GetAsync(
        Expression<Func<TDocument, bool>> filter,
        CancellationToken cancellationToken = default);
    Task<TDocument> UpsertAsync(TDocument document, CancellationToken cancellationToken = default);
    /// <summary>
    /// The deleting party is optional and defaults to null.
    /// </summary>
    Task SoftDeleteAsync(Guid id, string? deletedBy = null, CancellationToken cancellationToken = default);
    Task<long> CountAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default);
}
