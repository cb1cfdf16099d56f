using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

public class SqliteDialect : SqlDialect
{
    public override DbConnection CreateConnection(string connectionString) => new SqliteConnection(connectionString);

    /// <summary>
    /// There is one file per database type in the data folder, such as CyveTorCore.db.
    /// </summary>
    public override string GetDefaultConnectionString(string dataFolder, DatabaseTypes databaseType) =>
        new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataFolder, $"CyveTor{databaseType}.db") }.ToString();

    public override string CreateDocumentsTable =>
        "CREATE TABLE IF NOT EXISTS Documents (DocumentType TEXT NOT NULL, DocumentId TEXT NOT NULL, Owner TEXT NULL, " +
        "Content TEXT NOT NULL, DocumentTimestamp TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (DocumentType, DocumentId))";

    /// <summary>
    /// SQLite has no date type, so times are stored as text.
    /// </summary>
    protected override string DateTimeType => "TEXT";
}
