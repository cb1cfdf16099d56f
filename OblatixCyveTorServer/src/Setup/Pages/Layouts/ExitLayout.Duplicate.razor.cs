/*
 * Layout that renders the routed page body exactly as given, adding no surrounding markup, header
 * or footer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts
{
    public class ExitLayout : LayoutComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.AddContent(0, Body);
        }
    }
}
