using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// An activity of a timeline as the Reports database keeps it: its local start and end, and the
/// type, key and name of its group (for a tag, the tag combination) copied onto it.
/// </summary>
public class ActivityReportActivity
{
    /// <summary>
    /// Rows are keyed by PublishKey and ActivityId together.
    /// </summary>
    public string PublishKey { get; set; } = "";

    /// <summary>
    /// SaveAsync writes its ownerId argument for every row, not this property.
    /// </summary>
    public int OwnerId { get; set; }

    public int ActivityId { get; set; }

    /// <summary>
    /// Stored and read back as local times with Kind Unspecified.
    /// </summary>
    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    /// <summary>
    /// GetActivitiesAsync sets GroupId and Group from the same column. SaveAsync writes group
    /// columns only from Group, so a GroupId without Group is saved as null.
    /// </summary>
    public int? GroupId { get; set; }

    /// <summary>
    /// As read, carries only id, type, key and name. EntityType keeps its default, and Color and
    /// GroupIds stay null.
    /// </summary>
    public ActivityReportGroup? Group { get; set; }

    public string? Name { get; set; }

    public string? Notes { get; set; }

    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A folder, group or group list (a tag combination: the ids of its single tags) of a timeline.
/// </summary>
public class ActivityReportGroup
{
    public int GroupId { get; set; }

    public string EntityType { get; set; } = Change.Group;

    public ReportGroupType ReportGroupType { get; set; }

    public string? Key { get; set; }

    public string? Name { get; set; }

    public string? Color { get; set; }

    /// <summary>
    /// Stored as comma-joined text: [3,7] as "3,7", and [] as "", which reads back as an empty
    /// array. Null stays null.
    /// </summary>
    public int[]? GroupIds { get; set; }
}

public interface IActivityReportDatabase
{
    /// <summary>
    /// The activities of the timelines that overlap the span; a null bound leaves that side open.
    /// </summary>
    Task<ActivityReportActivity[]> GetActivitiesAsync(string[] publishKeys, DateTime? from, DateTime? to, CancellationToken cancellationToken = default);

    Task<ActivityReportGroup[]> GetGroupsAsync(string publishKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the groups and activities with their ids and deletes the activities named, in one transaction.
    /// </summary>
    Task SaveAsync(string publishKey, int ownerId, ActivityReportGroup[] groups, ActivityReportActivity[] activities, int[] deletedActivityIds,
        CancellationToken cancellationToken = default);

    Task DeleteTimelineAsync(string publishKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// The start of the first and the end of the last activity of the types, per timeline that has any.
    /// </summary>
    Task<Dictionary<string, (DateTime First, DateTime Last)>> GetActivityBoundsAsync(string[] publishKeys, ReportGroupType[] reportGroupTypes,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Each call opens its own connection to the Reports database.
/// </summary>
public class SqlActivityReportDatabase(SqlDatabases databases) : IActivityReportDatabase
{
    private SqlDatabase Database => databases.Get(DatabaseTypes.Reports);

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(string[] publishKeys, DateTime? from, DateTime? to, CancellationToken cancellationToken = default)
    {
        // An empty list would give "IN ()", which is not valid SQL.
        if (publishKeys.Length == 0)
        {
            return [];
        }

        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // One parameter per key (@key0, @key1, …), so key values never enter the SQL text.
        var keys = publishKeys.Select((key, i) => AddParameter(command, "key" + i, key)).ToArray();
        // Keeps activities that start before to and end after from. One that only touches a bound,
        // such as EndTime equal to from, is left out.
        command.CommandText = "SELECT PublishKey, OwnerId, ActivityId, StartTime, EndTime, GroupId, GroupType, GroupKey, GroupName, Name, Notes, IsActive " +
            $"FROM Activities WHERE PublishKey IN ({string.Join(", ", keys)})" +
            (to != null ? " AND StartTime < " + AddParameter(command, "to", Local(to.Value)) : "") +
            (from != null ? " AND EndTime > " + AddParameter(command, "from", Local(from.Value)) : "") +
            " ORDER BY StartTime";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var activities = new List<ActivityReportActivity>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals follow the SELECT list; reordering the columns means changing them here
            // too.
            activities.Add(new ActivityReportActivity
            {
                PublishKey = reader.GetString(0),
                OwnerId = reader.GetInt32(1),
                ActivityId = reader.GetInt32(2),
                StartTime = reader.GetDateTime(3),
                EndTime = reader.GetDateTime(4),
                GroupId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                Group = reader.IsDBNull(5) ? null : new ActivityReportGroup
                {
                    GroupId = reader.GetInt32(5),
                    ReportGroupType = (ReportGroupType)reader.GetInt32(6),
                    Key = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Name = reader.IsDBNull(8) ? null : reader.GetString(8),
                },
                Name = reader.IsDBNull(9) ? null : reader.GetString(9),
                Notes = reader.IsDBNull(10) ? null : reader.GetString(10),
                IsActive = reader.GetBoolean(11),
            });
        }

        return activities.ToArray();
    }

    public async Task<ActivityReportGroup[]> GetGroupsAsync(string publishKey, CancellationToken cancellationToken = default)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT GroupId, EntityType, GroupType, GroupKey, Name, Color, GroupIds FROM ActivityGroups WHERE PublishKey = " +
            AddParameter(command, "key", publishKey);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var groups = new List<ActivityReportGroup>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            groups.Add(new ActivityReportGroup
            {
                GroupId = reader.GetInt32(0),
                EntityType = reader.GetString(1),
                ReportGroupType = (ReportGroupType)reader.GetInt32(2),
                Key = reader.IsDBNull(3) ? null : reader.GetString(3),
                Name = reader.IsDBNull(4) ? null : reader.GetString(4),
                Color = reader.IsDBNull(5) ? null : reader.GetString(5),
                GroupIds = reader.IsDBNull(6) ? null : reader.GetString(6).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(),
            });
        }

        return groups.ToArray();
    }

    public async Task SaveAsync(string publishKey, int ownerId, ActivityReportGroup[] groups, ActivityReportActivity[] activities, int[] deletedActivityIds,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Delete-then-insert per (PublishKey, GroupId) replaces the row; groups not passed are
        // kept.
        foreach (var group in groups)
        {
            await ExecuteAsync(connection, transaction, "DELETE FROM ActivityGroups WHERE PublishKey = @key AND GroupId = @id", cancellationToken,
                ("key", publishKey), ("id", group.GroupId)).ConfigureAwait(false);
            await ExecuteAsync(connection, transaction,
                "INSERT INTO ActivityGroups (PublishKey, GroupId, EntityType, GroupType, GroupKey, Name, Color, GroupIds) " +
                "VALUES (@key, @id, @entityType, @type, @groupKey, @name, @color, @groupIds)", cancellationToken,
                ("key", publishKey), ("id", group.GroupId), ("entityType", group.EntityType), ("type", (int)group.ReportGroupType),
                ("groupKey", group.Key), ("name", group.Name), ("color", group.Color),
                ("groupIds", group.GroupIds == null ? null : string.Join(",", group.GroupIds))).ConfigureAwait(false);
        }

        // The saved activities' own ids are deleted too, so each insert below replaces any earlier
        // row. An id in both lists is deleted twice without effect.
        foreach (var activityId in deletedActivityIds.Concat(activities.Select(a => a.ActivityId)))
        {
            await ExecuteAsync(connection, transaction, "DELETE FROM Activities WHERE PublishKey = @key AND ActivityId = @id", cancellationToken,
                ("key", publishKey), ("id", activityId)).ConfigureAwait(false);
        }

        // Inserts run after all deletes, so an id both deleted and saved ends up saved.
        foreach (var activity in activities)
        {
            await ExecuteAsync(connection, transaction,
                "INSERT INTO Activities (PublishKey, OwnerId, ActivityId, StartTime, EndTime, GroupId, GroupType, GroupKey, GroupName, Name, Notes, IsActive) " +
                "VALUES (@key, @owner, @id, @start, @end, @groupId, @type, @groupKey, @groupName, @name, @notes, @active)", cancellationToken,
                ("key", publishKey), ("owner", ownerId), ("id", activity.ActivityId), ("start", Local(activity.StartTime)), ("end", Local(activity.EndTime)),
                ("groupId", activity.Group?.GroupId), ("type", (int?)activity.Group?.ReportGroupType), ("groupKey", activity.Group?.Key),
                ("groupName", activity.Group?.Name), ("name", activity.Name), ("notes", activity.Notes), ("active", activity.IsActive)).ConfigureAwait(false);
        }

        // Nothing is kept unless every statement succeeds. A transaction disposed without commit
        // is rolled back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteTimelineAsync(string publishKey, CancellationToken cancellationToken = default)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Both tables are cleared in one transaction, so a failure leaves neither half-deleted.
        await ExecuteAsync(connection, transaction, "DELETE FROM Activities WHERE PublishKey = @key", cancellationToken, ("key", publishKey)).ConfigureAwait(false);
        await ExecuteAsync(connection, transaction, "DELETE FROM ActivityGroups WHERE PublishKey = @key", cancellationToken, ("key", publishKey)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<Dictionary<string, (DateTime First, DateTime Last)>> GetActivityBoundsAsync(string[] publishKeys, ReportGroupType[] reportGroupTypes,
        CancellationToken cancellationToken = default)
    {
        var bounds = new Dictionary<string, (DateTime First, DateTime Last)>();
        // An empty list would give "IN ()". No query is made, and an empty result is returned.
        if (publishKeys.Length == 0 || reportGroupTypes.Length == 0)
        {
            return bounds;
        }

        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        var keys = publishKeys.Select((key, i) => AddParameter(command, "key" + i, key)).ToArray();
        var types = reportGroupTypes.Select((type, i) => AddParameter(command, "type" + i, (int)type)).ToArray();
        // Timelines with no activity of the types are absent from the result. Rows with a null
        // GroupType never match.
        command.CommandText = "SELECT PublishKey, MIN(StartTime), MAX(EndTime) FROM Activities " +
            $"WHERE PublishKey IN ({string.Join(", ", keys)}) AND GroupType IN ({string.Join(", ", types)}) GROUP BY PublishKey";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            bounds[reader.GetString(0)] = (reader.GetDateTime(1), reader.GetDateTime(2));
        }

        return bounds;
    }

    /// <summary>
    /// Times are stored as the local times they are, whatever kind they came with.
    /// </summary>
    private static DateTime Local(DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Unspecified);

    /// <summary>
    /// Returns the placeholder so callers can splice it into SQL. Null becomes DBNull.
    /// </summary>
    private static string AddParameter(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@" + name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
        return parameter.ParameterName;
    }

    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, string sql, CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        // A command on a connection with an open transaction must carry that transaction.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            AddParameter(command, name, value);
        }

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
