using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Http;

namespace Oblatix.CyveTor.Server.ErrorReports;

/// <summary>
/// What to post to the error-report collector.
/// </summary>
public record ErrorReportDetails(string Url, string Content, string ContentType);

public interface IErrorReportService
{
    /// <summary>
    /// Keeps the report; null when there is no collector to forward it to.
    /// </summary>
    ErrorReportDetails? Save(string email, string comment, string errorDetails);
}

/// <summary>
/// Writes the report to the log and forwards it as JSON to the collector that the configuration
/// value ErrorReports:Url names.
/// </summary>
public class ErrorReportService(IConfiguration configuration, ILogger<ErrorReportService> logger) : IErrorReportService
{
    public ErrorReportDetails? Save(string email, string comment, string errorDetails)
    {
        logger.LogWarning("Error report from {Email}: {Comment}\n{ErrorDetails}", email, comment, errorDetails);
        var url = configuration["ErrorReports:Url"];
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        var content = new { email, comment, errorDetails, version = typeof(ErrorReportService).Assembly.GetName().Version?.ToString(), time = DateTime.UtcNow }.ToJson();
        return new ErrorReportDetails(url, content, MediaTypes.ApplicationJson);
    }
}
