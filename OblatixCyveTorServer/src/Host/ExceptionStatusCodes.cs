using System.Security;
using System.Text.Json;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Host;

/// <summary>
/// Answers the exceptions that tell what was wrong with a request with their status codes:
/// validation 400, not found 404, not authorized 403; others go on to the host.
/// </summary>
public static class ExceptionStatusCodes
{
    public static async Task Handle(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context).ConfigureAwait(false);
        }
        catch (Exception exception) when (GetStatusCode(exception) is { } statusCode && !context.Response.HasStarted)
        {
            context.Response.StatusCode = statusCode;
            await context.Response.WriteAsJsonAsync(new
            {
                exception.Message,
                (exception as OperationValidationException)?.TaskKeyForTaskTypeAlreadyRunning,
            }).ConfigureAwait(false);
        }
    }

    private static int? GetStatusCode(Exception exception) => exception switch
    {
        OperationNotAuthorizedException or SecurityException => StatusCodes.Status403Forbidden,
        NotFoundException => StatusCodes.Status404NotFound,
        OperationValidationException or ArgumentException or JsonException => StatusCodes.Status400BadRequest,
        _ => null,
    };
}
