/*
 * Renders the page body as its only content, with no surrounding markup or other output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public class ExitLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Body);
    }
}
