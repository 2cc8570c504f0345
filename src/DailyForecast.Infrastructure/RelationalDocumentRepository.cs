/*
 * Stores each document as a JSON string in one row of a table named for the document type, keyed
 * by its Guid, on whichever relational backend the injected factory targets. Every public
 * operation first awaits EnsureSchemaAsync, which runs the factory's create-table statement once
 * per repository instance, and then opens its own short-lived connection. Filtering and counting
 * read and deserialize every row and apply the compiled predicate in memory, so no filter reaches
 * SQL. Upsert stamps UpdatedAt, then tries an update and falls back to an insert inside one
 * transaction.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Text.Json;
using DailyForecast.Application;
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

public sealed class RelationalDocumentRepository<TDocument> : IRepository<TDocument>
    where TDocument : Document
{
    /// <summary>
    /// Computed once per instance from the document type and quoted by the factory in every
    /// statement.
    /// </summary>
    private readonly string _tableName = CollectionName.For<TDocument>();
    private readonly IRelationalConnectionFactory _connectionFactory;
    /// <summary>
    /// Allows one caller at a time into schema creation.
    /// </summary>
    private readonly SemaphoreSlim _schemaLock = new(1, 1);
    /// <summary>
    /// Set only after the create-table statement succeeds, so a failed attempt is retried on the
    /// next call.
    /// </summary>
    private bool _schemaReady;

    public RelationalDocumentRepository(IRelationalConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<TDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);

        await using DbConnection connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = $"select Json from {_connectionFactory.Quote(_tableName)} where Id = @id";
        AddId(command, id);

        object? result = await command.ExecuteScalarAsync(cancellationToken);
        // With no matching row the scalar result is not a string, so the method returns null
        // rather than throwing.
        return result is string json ? Deserialize(json) : null;
    }

    public async Task<List<TDocument>> GetAsync(
        Expression<Func<TDocument, bool>> filter,
        CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        // The predicate runs on deserialized objects, so it may use any C# the document type
        // supports; the cost grows with the whole table, not with the number of matches.
        Func<TDocument, bool> predicate = filter.Compile();
        return (await GetAllAsync(cancellationToken)).Where(predicate).ToList();
    }

    public async Task<TDocument> UpsertAsync(TDocument document, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        // Mutates the caller's instance before serializing, so the JSON, the UpdatedAt column and
        // the returned object all carry the same timestamp.
        document.UpdatedAt = DateTime.UtcNow;
        string json = JsonSerializer.Serialize(document, ForecastJsonSerializer.Options);

        await using DbConnection connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);

        await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using DbCommand update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText =
            $"update {_connectionFactory.Quote(_tableName)} set Json = @json, CreatedAt = @createdAt, UpdatedAt = @updatedAt where Id = @id";
        AddDocumentParameters(update, document, json);
        int affectedRows = await update.ExecuteNonQueryAsync(cancellationToken);

        // Zero affected rows means the id is not stored yet, so the same parameters are reused for
        // an insert.
        if (affectedRows == 0)
        {
            await using DbCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                $"insert into {_connectionFactory.Quote(_tableName)} (Id, Json, CreatedAt, UpdatedAt) values (@id, @json, @createdAt, @updatedAt)";
            AddDocumentParameters(insert, document, json);
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }

        // Disposing the transaction without reaching this commit rolls back, so an exception
        // leaves neither the update nor the insert applied.
        await transaction.CommitAsync(cancellationToken);
        return document;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);

        await using DbConnection connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = $"delete from {_connectionFactory.Quote(_tableName)} where Id = @id";
        AddId(command, id);
        // A missing id affects no rows and raises no error.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<long> CountAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        Func<TDocument, bool> predicate = filter.Compile();
        // LongCount over the fully loaded list; an empty table gives 0.
        return (await GetAllAsync(cancellationToken)).LongCount(predicate);
    }

    private async Task<List<TDocument>> GetAllAsync(CancellationToken cancellationToken)
    {
        List<TDocument> documents = [];

        await using DbConnection connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = $"select Json from {_connectionFactory.Quote(_tableName)}";
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Json is the only selected column, hence ordinal 0.
            documents.Add(Deserialize(reader.GetString(0)));
        }

        return documents;
    }

    private async Task EnsureSchemaAsync(CancellationToken cancellationToken)
    {
        // Unlocked fast path once the schema exists; the check is repeated under the lock because
        // another caller may finish creation while this one waits.
        if (_schemaReady)
        {
            return;
        }

        // Waiting happens before the try, so a cancelled wait throws without calling Release for a
        // slot never taken.
        await _schemaLock.WaitAsync(cancellationToken);

        try
        {
            if (_schemaReady)
            {
                return;
            }

            await using DbConnection connection = _connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using DbCommand command = connection.CreateCommand();
            command.CommandText = _connectionFactory.CreateTableSql(_tableName);
            await command.ExecuteNonQueryAsync(cancellationToken);
            _schemaReady = true;
        }
        finally
        {
            _schemaLock.Release();
        }
    }

    private void AddId(DbCommand command, Guid id)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = "@id";
        // The SQLite column is text, so the Guid is sent in its default hyphenated string form;
        // SQL Server gets the Guid itself for its uniqueidentifier column.
        parameter.Value = _connectionFactory.Provider == DatabaseProvider.SQLite ? id.ToString() : id;
        command.Parameters.Add(parameter);
    }

    private void AddDocumentParameters(DbCommand command, TDocument document, string json)
    {
        // Must convert the id exactly as AddId does, or rows written here would not match later
        // lookups and deletes on SQLite.
        AddParameter(command, "@id", _connectionFactory.Provider == DatabaseProvider.SQLite ? document.Id.ToString() : document.Id);
        AddParameter(command, "@json", json);
        AddParameter(command, "@createdAt", document.CreatedAt);
        AddParameter(command, "@updatedAt", document.UpdatedAt);
    }

    private static void AddParameter(DbCommand command, string name, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    private static TDocument Deserialize(string json)
    {
        // A stored JSON null deserializes to null and is turned into an exception naming the type.
        return JsonSerializer.Deserialize<TDocument>(json, ForecastJsonSerializer.Options)
            ?? throw new InvalidOperationException($"Could not deserialize {typeof(TDocument).Name}.");
    }
}
