using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Renders the mail views shipped with the program (src/Views) to HTML.
/// </summary>
public class RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceScopeFactory scopeFactory)
{
    private const string ViewFolder = "/OblatixCyveTorServer/src/Views/";

    public string RenderViewToString(string viewName, object model)
    {
        // Each render gets its own service scope, disposed when the render ends, so services the
        // view resolves do not outlive the call.
        using var scope = scopeFactory.CreateScope();
        var actionContext = new ActionContext(new DefaultHttpContext { RequestServices = scope.ServiceProvider }, new RouteData(), new ActionDescriptor());
        // The view is looked up by full path, so viewName must be a plain file name such as
        // MailTemplate.
        var result = viewEngine.GetView(null, ViewFolder + viewName + ".cshtml", isMainPage: true);
        if (!result.Success)
        {
            throw new InvalidOperationException($"The mail view '{viewName}' was not found.");
        }

        using var writer = new StringWriter();
        var viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
        var viewContext = new ViewContext(actionContext, result.View, viewData, new TempDataDictionary(actionContext.HttpContext, tempDataProvider), writer, new HtmlHelperOptions());
        // Blocks until the view has written everything into the writer.
        result.View.RenderAsync(viewContext).GetAwaiter().GetResult();
        return writer.ToString();
    }
}
