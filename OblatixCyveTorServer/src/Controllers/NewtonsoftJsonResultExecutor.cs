using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Controllers;

/// <summary>
/// Writes a <see cref="JsonResult" /> that carries Newtonsoft serializer settings with Newtonsoft;
/// every other one goes on to the program's own JSON writer.
/// </summary>
public class NewtonsoftJsonResultExecutor(IActionResultExecutor<JsonResult> inner) : IActionResultExecutor<JsonResult>
{
    public Task ExecuteAsync(ActionContext context, JsonResult result)
    {
        if (result.SerializerSettings is not JsonSerializerSettings settings)
        {
            return inner.ExecuteAsync(context, result);
        }

        var response = context.HttpContext.Response;
        response.ContentType = result.ContentType ?? response.ContentType ?? "application/json; charset=utf-8";
        response.StatusCode = result.StatusCode ?? response.StatusCode;
        return response.WriteAsync(JsonConvert.SerializeObject(result.Value, settings));
    }
}
