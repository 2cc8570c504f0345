/*
 * Supplies what a relational repository needs from one backend: a new unopened connection,
 * identifier quoting, and a create-table statement for a four-column document table (Id, Json,
 * CreatedAt, UpdatedAt). Each factory reads its connection string from the options object given at
 * construction. The SQLite factory also creates the folder of a file-based database before
 * returning the connection. Both create-table statements can run again on an existing table
 * without error, so callers may issue them on every start.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace DailyForecast.Infrastructure;

public interface IRelationalConnectionFactory
{
    DatabaseProvider Provider { get; }
    DbConnection CreateConnection();
    string Quote(string identifier);
    string CreateTableSql(string tableName);
}

public sealed class SqliteConnectionFactory : IRelationalConnectionFactory
{
    private DatabaseProviderOptions _options;

    public SqliteConnectionFactory(DatabaseProviderOptions options)
    {
        _options = options;
    }

    public DatabaseProvider Provider => DatabaseProvider.SQLite;

    public DbConnection CreateConnection()
    {
        string connectionString = _options.EffectiveConnectionString;
        SqliteConnectionStringBuilder builder = new(connectionString);

        // Skips an empty data source and ":memory:", which have no folder; a relative path such as
        // data/app.db is resolved against the current directory, and the data folder is created if
        // absent.
        if (!string.IsNullOrWhiteSpace(builder.DataSource) && builder.DataSource != ":memory:")
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(builder.DataSource));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        return new SqliteConnection(connectionString);
    }

    public string Quote(string identifier)
    {
        // Embedded double quotes are doubled inside the quoted name, so a"b becomes "a""b".
        return $"\"{identifier.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    public string CreateTableSql(string tableName)
    {
        // SQLite stores the Guid id and both timestamps as text; "if not exists" leaves an
        // existing table untouched.
        return "create table if not exists " + Quote(tableName) + " (\n" +
            "    Id text not null primary key,\n" +
            "    Json text not null,\n" +
            "    CreatedAt text not null,\n" +
            "    UpdatedAt text not null\n" +
            ");";
    }
}

public sealed class SqlServerConnectionFactory : IRelationalConnectionFactory
{
    private DatabaseProviderOptions _options;

    public SqlServerConnectionFactory(DatabaseProviderOptions options)
    {
        _options = options;
    }

    public DatabaseProvider Provider => DatabaseProvider.SqlServer;

    public DbConnection CreateConnection()
    {
        return new SqlConnection(_options.EffectiveConnectionString);
    }

    public string Quote(string identifier)
    {
        // Only the closing bracket needs escaping inside brackets, so a]b becomes [a]]b].
        return $"[{identifier.Replace("]", "]]", StringComparison.Ordinal)}]";
    }

    public string CreateTableSql(string tableName)
    {
        // The name also appears inside an N'...' string literal for object_id, so single quotes
        // are doubled there separately from the bracket quoting; N'U' limits the check to user
        // tables.
        return $"if object_id(N'{tableName.Replace("'", "''", StringComparison.Ordinal)}', N'U') is null\n" +
            "begin\n" +
            $"    create table {Quote(tableName)} (\n" +
            "        Id uniqueidentifier not null primary key,\n" +
            "        Json nvarchar(max) not null,\n" +
            "        CreatedAt datetime2 not null,\n" +
            "        UpdatedAt datetime2 not null\n" +
            "    );\n" +
            "end";
    }
}
