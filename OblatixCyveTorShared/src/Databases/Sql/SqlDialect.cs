using System.Data.Common;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// What differs between the providers: the connection, the column types and how a document is
/// inserted only when its key is free. Parameters are written @name for all three.
/// </summary>
public abstract class SqlDialect
{
    public static SqlDialect ForProvider(string provider) => provider switch
    {
        "SQLite" => new SqliteDialect(),
        "PostgreSql" => new PostgreSqlDialect(),
        "MsSql" => new MsSqlDialect(),
        _ => throw new NotSupportedException($"Unsupported database provider: {provider}"),
    };

    public abstract DbConnection CreateConnection(string connectionString);

    /// <summary>
    /// The connection string used when the settings file holds none, or null when one is required.
    /// </summary>
    public virtual string? GetDefaultConnectionString(string dataFolder, DatabaseTypes databaseType) => null;

    /// <summary>
    /// Creates the Core database's Documents table unless it exists.
    /// </summary>
    public abstract string CreateDocumentsTable { get; }

    /// <summary>
    /// Inserts a document, or nothing (0 rows) when its type and id are taken.
    /// </summary>
    public virtual string InsertDocument =>
        "INSERT INTO Documents (DocumentType, DocumentId, Owner, Content, DocumentTimestamp, UpdatedUtcTime) " +
        "VALUES (@type, @id, @owner, @content, @timestamp, @updated) ON CONFLICT DO NOTHING";

    /// <summary>
    /// Creates the Reports database's tables unless they exist: the timelines' activities and the
    /// groups (folders, groups, group lists) they belong to.
    /// </summary>
    public string[] CreateReportsTables =>
    [
        CreateTable("Activities", $"PublishKey {KeyType} NOT NULL, OwnerId int NOT NULL, ActivityId int NOT NULL, " +
            $"StartTime {DateTimeType} NOT NULL, EndTime {DateTimeType} NOT NULL, GroupId int NULL, GroupType int NULL, " +
            $"GroupKey {TextType} NULL, GroupName {TextType} NULL, Name {TextType} NULL, Notes {TextType} NULL, " +
            $"IsActive {BoolType} NOT NULL, PRIMARY KEY (PublishKey, ActivityId)"),
        CreateTable("ActivityGroups", $"PublishKey {KeyType} NOT NULL, GroupId int NOT NULL, EntityType {KeyType} NOT NULL, " +
            $"GroupType int NOT NULL, GroupKey {TextType} NULL, Name {TextType} NULL, Color {KeyType} NULL, " +
            $"GroupIds {TextType} NULL, PRIMARY KEY (PublishKey, GroupId)"),
    ];

    protected virtual string KeyType => "varchar(100)";

    protected virtual string TextType => "text";

    protected virtual string DateTimeType => "timestamp";

    protected virtual string BoolType => "boolean";

    protected virtual string CreateTable(string name, string columns) => $"CREATE TABLE IF NOT EXISTS {name} ({columns})";
}
