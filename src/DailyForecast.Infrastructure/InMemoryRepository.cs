/*
 * Keeps documents of one type in a process-local list and serves the repository calls from it. The
 * same filter expressions used against the database run here as LINQ over the list. Each call
 * completes synchronously and ignores its cancellation token, and nothing outlives the instance.
 */
using System.Linq.Expressions;
using DailyForecast.Application;
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

public sealed class InMemoryRepository<TDocument> : IRepository<TDocument>
    where TDocument : Document
{
    private readonly List<TDocument> _documents = new();

    public Task<TDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_documents.FirstOrDefault(document => document.Id == id));
    }

    public Task<List<TDocument>> GetAsync(
        Expression<Func<TDocument, bool>> filter,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_documents.AsQueryable().Where(filter).ToList());
    }

    public Task<TDocument> UpsertAsync(TDocument document, CancellationToken cancellationToken = default)
    {
        // Matching is by Id, so an upsert of a stored Id replaces that entry in place and keeps
        // its position, and any other document is appended. UpdatedAt is set on the caller's
        // object, which is the same object stored and returned.
        var existingIndex = _documents.FindIndex(item => item.Id == document.Id);
        document.UpdatedAt = DateTime.UtcNow;

        if (existingIndex >= 0)
        {
            _documents[existingIndex] = document;
        }
        else
        {
            _documents.Add(document);
        }

        return Task.FromResult(document);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        _documents.RemoveAll(document => document.Id == id);
        return Task.CompletedTask;
    }

    public Task<long> CountAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default)
    {
        return Task.FromResult((long)_documents.AsQueryable().Count(filter));
    }
}
