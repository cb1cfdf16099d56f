using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// When the key exists, InsertDocument inserts zero rows, and callers report that as a conflict.
/// </summary>
public class MsSqlDialect : SqlDialect
{
    public override DbConnection CreateConnection(string connectionString) => new SqlConnection(connectionString);

    /// <summary>
    /// OBJECT_ID limited to user tables leaves an existing table alone, so this can run on every
    /// start.
    /// </summary>
    public override string CreateDocumentsTable =>
        "IF OBJECT_ID(N'Documents', N'U') IS NULL CREATE TABLE Documents (DocumentType nvarchar(100) NOT NULL, " +
        "DocumentId nvarchar(300) NOT NULL, Owner nvarchar(100) NULL, Content nvarchar(max) NOT NULL, " +
        "DocumentTimestamp nvarchar(50) NOT NULL, UpdatedUtcTime datetime2 NOT NULL, PRIMARY KEY (DocumentType, DocumentId))";

    /// <summary>
    /// SQL Server has no ON CONFLICT; the key-range lock keeps a concurrent insert of the same key out.
    /// </summary>
    public override string InsertDocument =>
        "INSERT INTO Documents (DocumentType, DocumentId, Owner, Content, DocumentTimestamp, UpdatedUtcTime) " +
        "SELECT @type, @id, @owner, @content, @timestamp, @updated WHERE NOT EXISTS " +
        "(SELECT 1 FROM Documents WITH (UPDLOCK, HOLDLOCK) WHERE DocumentType = @type AND DocumentId = @id)";

    protected override string KeyType => "nvarchar(100)";

    protected override string TextType => "nvarchar(max)";

    protected override string DateTimeType => "datetime2";

    protected override string BoolType => "bit";

    /// <summary>
    /// This uses the same existence check as the Documents table, so creation can repeat safely.
    /// </summary>
    protected override string CreateTable(string name, string columns) => $"IF OBJECT_ID(N'{name}', N'U') IS NULL CREATE TABLE {name} ({columns})";
}
