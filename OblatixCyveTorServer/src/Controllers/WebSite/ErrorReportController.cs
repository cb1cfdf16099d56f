using System.Text;
using Oblatix.CyveTor.Server.ErrorReports;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite;

/// <summary>
/// Handles saving an error report.
/// </summary>
[Route("ui-api/errorReport")]
public class ErrorReportController : Controller
{
    private readonly IErrorReportService _errorReportService;

    /// <summary>
    /// An instance of <see cref="ErrorReportController" />.
    /// </summary>
    /// <param name="errorReportService">An instance of <see cref="IErrorReportService" />.</param>
    public ErrorReportController(IErrorReportService errorReportService)
    {
        _errorReportService = errorReportService;
    }

    /// <summary>
    /// Saves an error report.
    /// </summary>
    /// <param name="email">The feedback sender's email for the reports from the website.</param>
    /// <param name="comment">The feedback sender's comment for the reports from the website.</param>
    /// <param name="errorDetails">Error details text sent.</param>
    [Authorize]
    [HttpPost]
    [Route("")]
    public async Task Post(string email, string comment, string errorDetails)
    {
        // A null result means nothing is to be forwarded; the report is still considered handled.
        var details = _errorReportService.Save(email, comment, errorDetails);
        if (details == null)
        {
            return;
        }

        try
        {
            // Forwarding failures, including non-success status codes via EnsureSuccessStatusCode,
            // are only logged, so the client never sees an error once the report is saved.
            using var httpClient = new HttpClient();
            using var response = await httpClient.PostAsync(details.Url,
                new StringContent(details.Content, Encoding.UTF8, details.ContentType));
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }
}
