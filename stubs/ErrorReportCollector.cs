namespace Stubs;

/// <summary>
/// Stands in for the error-report collector. POST /error-reports keeps the report it is sent and
/// answers its number; GET /error-reports lists the reports kept, in the order received.
/// </summary>
public static class ErrorReportCollector
{
    public record Report(int Number, DateTimeOffset Received, string? ContentType, string Content);

    private static readonly List<Report> Reports = [];

    public static void Map(WebApplication app)
    {
        app.MapPost("/error-reports", async (HttpRequest request) =>
        {
            var content = await new StreamReader(request.Body).ReadToEndAsync();
            lock (Reports)
            {
                var report = new Report(Reports.Count + 1, DateTimeOffset.Now, request.ContentType, content);
                Reports.Add(report);
                return Results.Created($"/error-reports/{report.Number}", new { report.Number });
            }
        });
        app.MapGet("/error-reports", () =>
        {
            lock (Reports)
            {
                return Reports.ToArray();
            }
        });
    }
}
