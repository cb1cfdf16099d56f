using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// JSON documents in the Core database's Documents table, keyed by document type and id. Each write
/// gives the document a new timestamp; a create of a taken id, or an update whose timestamp is no
/// longer the stored one, throws <see cref="DBConcurrencyException" />.
/// </summary>
public class SqlCoreDocumentDatabase
{
    private readonly SqlDatabases _databases;
    private readonly ConcurrentDictionary<Type, object> _configurations = new();

    public SqlCoreDocumentDatabase(SqlDatabases databases)
    {
        _databases = databases;
    }

    private SqlDatabase Database => _databases.Get(DatabaseTypes.Core);

    /// <summary>
    /// There is one configuration per type, and configuring the type again replaces the earlier
    /// one.
    /// </summary>
    public void Configure<T>(DocumentConfiguration<T> configuration) => _configurations[typeof(T)] = configuration;

    public Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken = default) =>
        Database.OpenConnectionAsync(cancellationToken);

    public async Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If beginning the transaction fails, the connection is disposed below.
            return new DatabaseTransaction(connection, await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false));
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<T[]> GetAsync<T>(DbConnection connection, DocumentQuery query, CancellationToken cancellationToken = default)
    {
        var configuration = GetConfiguration<T>();
        var (where, parameters) = Where(configuration.DocumentType, query);
        // There is no ORDER BY, so the row order is not defined.
        await using var command = CreateCommand(connection, null, "SELECT DocumentId, Owner, DocumentTimestamp, Content FROM Documents WHERE " + where, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var documents = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column indexes follow the SELECT list: 0 is the id, 1 the owner, 2 the timestamp and
            // 3 the content.
            var document = JsonSerializer.Deserialize<T>(reader.GetString(3), configuration.SerializerOptions)!;
            var metadata = new DocumentMetadata(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2));
            documents.Add(configuration.UpdateMetadata(document, metadata));
        }

        return documents.ToArray();
    }

    public async Task<T> CreateAsync<T>(IDatabaseTransaction transaction, T item, CancellationToken cancellationToken = default)
    {
        var configuration = GetConfiguration<T>();
        // A create starts with a fresh random timestamp rather than deriving one.
        var metadata = new DocumentMetadata(configuration.GetId(item), configuration.GetOwner(item), RandomSequence.Create().Format());
        var count = await ExecuteAsync(transaction, Database.Dialect.InsertDocument, configuration, item, metadata, null, cancellationToken).ConfigureAwait(false);
        // The insert skips an existing key, so zero rows means the id is taken.
        if (count != 1)
        {
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{metadata.Id} exists already");
        }

        return configuration.UpdateMetadata(item, metadata);
    }

    public async Task<T> UpdateAsync<T>(IDatabaseTransaction transaction, T item, CancellationToken cancellationToken = default)
    {
        var configuration = GetConfiguration<T>();
        // The timestamp read with the document is required, because it is matched in the WHERE
        // clause below.
        var timestamp = configuration.GetTimestamp(item) ?? throw new InvalidOperationException("A document without timestamp cannot be updated");
        var metadata = new DocumentMetadata(configuration.GetId(item), configuration.GetOwner(item), configuration.NextTimestamp(timestamp));
        const string sql = "UPDATE Documents SET Owner = @owner, Content = @content, DocumentTimestamp = @timestamp, UpdatedUtcTime = @updated " +
            "WHERE DocumentType = @type AND DocumentId = @id AND DocumentTimestamp = @old";
        var count = await ExecuteAsync(transaction, sql, configuration, item, metadata, timestamp, cancellationToken).ConfigureAwait(false);
        // Zero rows means the row was deleted or its timestamp moved on since the read.
        if (count != 1)
        {
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{metadata.Id} was changed or deleted since it was read");
        }

        // The returned document carries the new timestamp, which the next update must use.
        return configuration.UpdateMetadata(item, metadata);
    }

    /// <summary>
    /// There is no timestamp check here; this returns the number of rows deleted.
    /// </summary>
    public async Task<int> DeleteAsync<T>(IDatabaseTransaction transaction, DocumentQuery query, CancellationToken cancellationToken = default)
    {
        var (where, parameters) = Where(GetConfiguration<T>().DocumentType, query);
        await using var command = CreateCommand(transaction.Connection, transaction, "DELETE FROM Documents WHERE " + where, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private DocumentConfiguration<T> GetConfiguration<T>() =>
        _configurations.TryGetValue(typeof(T), out var configuration)
            ? (DocumentConfiguration<T>)configuration
            : throw new InvalidOperationException($"No document configuration for {typeof(T).Name}");

    private static async Task<int> ExecuteAsync<T>(
        IDatabaseTransaction transaction,
        string sql,
        DocumentConfiguration<T> configuration,
        T item,
        DocumentMetadata metadata,
        string? oldTimestamp,
        CancellationToken cancellationToken)
    {
        var content = JsonSerializer.Serialize(item, configuration.SerializerOptions);
        await using var command = CreateCommand(transaction.Connection, transaction, sql,
        [
            ("type", configuration.DocumentType), ("id", metadata.Id), ("owner", metadata.Owner), ("content", content),
            ("timestamp", metadata.Timestamp), ("updated", configuration.GetUpdatedUtcTime(item)), ("old", oldTimestamp),
        ]);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static (string Sql, List<(string, object?)> Parameters) Where(string documentType, DocumentQuery query)
    {
        var sql = "DocumentType = @type";
        var parameters = new List<(string, object?)> { ("type", documentType) };
        if (query.Ids != null)
        {
            var names = new List<string>();
            foreach (var id in query.Ids)
            {
                // Ids are bound as @id0, @id1 and so on, never spliced into the SQL.
                var name = "id" + names.Count;
                names.Add("@" + name);
                parameters.Add((name, id));
            }

            // An empty id list matches nothing rather than every document of the type. A null list
            // adds no filter.
            sql += names.Count == 0 ? " AND 1 = 0" : $" AND DocumentId IN ({string.Join(", ", names)})";
        }

        if (query.Owner != null)
        {
            sql += " AND Owner = @owner";
            parameters.Add(("owner", query.Owner));
        }

        if (query.Timestamp != null)
        {
            sql += " AND DocumentTimestamp = @timestamp";
            parameters.Add(("timestamp", query.Timestamp));
        }

        return (sql, parameters);
    }

    private static DbCommand CreateCommand(DbConnection connection, IDatabaseTransaction? transaction, string sql, IEnumerable<(string Name, object? Value)> parameters)
    {
        var command = connection.CreateCommand();
        // Reads pass no transaction.
        command.Transaction = transaction?.Transaction;
        command.CommandText = sql;
        // Only parameters whose @name appears in the SQL are bound, so @old is left out of the
        // insert.
        foreach (var (name, value) in parameters.Where(p => sql.Contains("@" + p.Name)))
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            // A null value is sent as DBNull, as ADO.NET requires.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        return command;
    }
}
