namespace Stubs;

/// <summary>
/// Stands in for a web source: a JSON feed the WebSource plug-in reads. POST /websource/{feed}
/// adds groups and activities to a feed; GET /websource/{feed}?from=&amp;to= serves its groups and
/// the activities whose wall-clock times overlap the window.
/// </summary>
public static class WebSourceFeed
{
    public record Group(string GroupId, string Name, string? Color);

    public record Activity(string? GroupId, string? Name, DateTimeOffset StartTime, DateTimeOffset EndTime);

    public record Feed(Group[]? Groups, Activity[]? Activities);

    private static readonly Dictionary<string, (List<Group> Groups, List<Activity> Activities)> Feeds = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/websource/{feed}", (string feed, Feed added) =>
        {
            lock (Feeds)
            {
                if (!Feeds.TryGetValue(feed, out var held))
                {
                    Feeds[feed] = held = ([], []);
                }

                var groups = added.Groups ?? [];
                held.Groups.RemoveAll(g => groups.Any(a => a.GroupId == g.GroupId));
                held.Groups.AddRange(groups);
                held.Activities.AddRange(added.Activities ?? []);
                return Results.Ok(new { groups = held.Groups.Count, activities = held.Activities.Count });
            }
        });

        app.MapGet("/websource/{feed}", (string feed, DateTime? from, DateTime? to) =>
        {
            lock (Feeds)
            {
                if (!Feeds.TryGetValue(feed, out var held))
                {
                    return Results.NotFound();
                }

                var activities = held.Activities
                    .Where(a => (from == null || a.EndTime.DateTime > from) && (to == null || a.StartTime.DateTime < to))
                    .ToArray();
                return Results.Ok(new Feed(held.Groups.ToArray(), activities));
            }
        });
    }
}
