#pragma warning disable 1591

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
#nullable restore
#line 1 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;

#line default
#line hidden
#nullable disable
    using Oblatix.CyveTor.Shared.AppSettings;
    using Oblatix.CyveTor.Server.TranslationServices;
    using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
#nullable restore
#line 4 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
using Microsoft.Extensions.Logging;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/authentication")]
    public partial class Authentication : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Oblatix.CyveTor.Server.Setup.Pages.Layouts.SettingsLayout>(0);
            __builder.AddComponentParameter(1, "Title", 
#nullable restore
#line 40 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                                                    Translation?.Mapper.GetValueOrDefault("setup.authTitle")

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(2, "OnOk", (global::System.Func<global::System.Threading.Tasks.Task>)(() => OnOk()));
            __builder.AddComponentParameter(3, "AllowOnEnter", 
#nullable restore
#line 42 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                                                                              false

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(4, "IsLoading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 43 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                                                                             IsLoading

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(5, "IsLoadingChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsLoading = __value, IsLoading))));
            __builder.AddAttribute(6, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(7, "input");
                __builder2.AddAttribute(8, "type", "radio");
                __builder2.AddAttribute(9, "id", "windowsUsers");
                __builder2.AddAttribute(10, "name", "configureFirewall");
                __builder2.AddAttribute(11, "value", "Windows");
                __builder2.AddAttribute(12, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line 47 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                              OnChange

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(13, "checked", 
#nullable restore
#line 47 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                                                   IsWindows

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(14, "\r\n    ");
                __builder2.OpenElement(15, "label");
                __builder2.AddAttribute(16, "for", "windowsUsers");
                __builder2.OpenElement(17, "b");
                __builder2.AddContent(18, 
#nullable restore
#line 48 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                       Translation?.Mapper.GetValueOrDefault("setup.windowsUsers")

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(19, "\r\n    <br>\r\n    ");
                __builder2.OpenElement(20, "p");
                __builder2.AddAttribute(21, "class", "px-3");
                __builder2.AddContent(22, 
#nullable restore
#line 50 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                   Translation?.Mapper.GetValueOrDefault("setup.windowsUsersDescription")

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(23, "\r\n    <br>\r\n    ");
                __builder2.OpenElement(24, "input");
                __builder2.AddAttribute(25, "type", "radio");
                __builder2.AddAttribute(26, "id", "cyvetorUsers");
                __builder2.AddAttribute(27, "name", "configureFirewall");
                __builder2.AddAttribute(28, "value", "CyveTor");
                __builder2.AddAttribute(29, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line 52 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                              OnChange

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(30, "checked", 
#nullable restore
#line 52 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                                                    !IsWindows

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(31, "\r\n    ");
                __builder2.OpenElement(32, "label");
                __builder2.AddAttribute(33, "for", "cyvetorUsers");
                __builder2.OpenElement(34, "b");
                __builder2.AddContent(35, 
#nullable restore
#line 53 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                        Translation?.Mapper.GetValueOrDefault("setup.cyveTorServerUsers")

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(36, "\r\n    <br>\r\n    ");
                __builder2.OpenElement(37, "p");
                __builder2.AddAttribute(38, "class", "px-3");
                __builder2.AddContent(39, 
#nullable restore
#line 55 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
                   Translation?.Mapper.GetValueOrDefault("setup.cyveTorServerUsersDescription")

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
#nullable restore
#line 58 "C:\Projects\CyveTor.Server\Oblatix.CyveTor.Server.Setup\Components\ConfigPages\Authentication\Authentication.razor"
 
    public Translation? Translation = null;
    
    public bool IsWindows = false;
    
    public string? AuthenticationType = "CyveTor";
    
    public bool IsLoading = false; 

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    
    [Inject] public ILogger<Authentication> Logger { get; set; } = null!; 
    
    [Inject] public TranslationServices.TranslationService TranslationService { get; set; } = null!;
    
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!; 
    
    protected override async Task OnInitializedAsync()
    {
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;
        
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        
        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en");
            var authenticationType = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type");
            IsWindows = authenticationType == null || authenticationType == "Windows";
            AuthenticationType = IsWindows ? "Windows" : "CyveTor";
            
            await base.OnInitializedAsync();
        }
        catch(Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    private void OnChange(ChangeEventArgs a)
    {
        if (a.Value != null)
            AuthenticationType = a.Value.ToString();
    }
    
    private async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        
        try
        {
            using var updater = await SettingsFileUpdater.GetUpdaterAsync();
            updater.Update("web.authentication.type", AuthenticationType == "Windows" ? null : AuthenticationType);
            await updater.CommitAsync();
            NavigationManager.NavigateTo(Urls.Index());
        }
        catch(Exception e)
        {
            Logger.LogError(e, e.Message);
            IsLoading = false;
        }
    }
#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
