/*
 * Renders the setup error page inside the settings layout with the layout's own buttons hidden, so
 * the only way out is the footer link this class adds. The English translation is loaded first to
 * look up the title and the link text. Until that load finishes, both are null.
 */
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Setup.Pages.Error;

/// <summary>
/// Shows the "message" query value and an OK link back to "returnUrl", which is resolved against
/// the base URI.
/// </summary>
[Route("/error")]
public class Error : ComponentBase
{
    public Translation? Translation;

    [Parameter]
    [SupplyParameterFromQuery(Name = "message")]
    public string? Message { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public TranslationService TranslationService { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // The await lets Blazor render once before the translation arrives, so the first render
        // shows no title or OK text, and a second render fills them in.
        Translation = await TranslationService.GetTranslationWithoutInvoice("en", default);
        await base.OnInitializedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("error"));
        builder.AddComponentParameter(2, "HideAllButtons", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "p");
            // Message is added as text content, so Blazor HTML-encodes it. A missing message
            // renders an empty paragraph.
            content.AddContent(5, Message);
            content.CloseElement();
        }));
        builder.AddAttribute(6, "AdditionalFooterButtons", (RenderFragment)BuildFooterButtons);
        builder.CloseComponent();
    }

    private void BuildFooterButtons(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "a");
        builder.AddAttribute(8, "href", NavigationManager.BaseUri + ReturnUrl);
        builder.AddAttribute(9, "class", "btn btn-reports order-1");
        builder.AddContent(10, Translation?.Mapper.GetValueOrDefault("ok"));
        builder.CloseElement();
    }
}
