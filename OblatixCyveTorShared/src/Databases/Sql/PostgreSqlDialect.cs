using System.Data.Common;
using Npgsql;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

public class PostgreSqlDialect : SqlDialect
{
    public override DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    /// <summary>
    /// The names are unquoted, so PostgreSQL stores them in lower case. Queries must stay unquoted
    /// to match them.
    /// </summary>
    public override string CreateDocumentsTable =>
        "CREATE TABLE IF NOT EXISTS Documents (DocumentType varchar(100) NOT NULL, DocumentId varchar(300) NOT NULL, " +
        "Owner varchar(100) NULL, Content text NOT NULL, DocumentTimestamp varchar(50) NOT NULL, " +
        "UpdatedUtcTime timestamptz NOT NULL, PRIMARY KEY (DocumentType, DocumentId))";
}
