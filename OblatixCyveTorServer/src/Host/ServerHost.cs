using Autofac;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.UiRequests;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Databases;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Host;

/// <summary>
/// The server: its controllers and startup services.
/// </summary>
public static class ServerHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = HostBuilderFactory.Create(args, container =>
        {
            container.RegisterType<TranslationCache>().SingleInstance();
            SetupHost.RegisterDatabaseServices(container);
            container.RegisterModule<AdminModule>();
            container.RegisterModule<Plugins.PluginsModule>();
            container.RegisterModule<ClientSettingsModule>();
            container.RegisterModule<ReportsModule>();
            container.RegisterModule<MailingModule>();
            container.RegisterType<CategoriesStartupService>().As<IStartupService>().SingleInstance();
        });
        builder.Services.AddControllersWithViews();
        builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        // The policy needs an authenticated user, an HttpContext as the resource and multitenancy
        // turned off.
        builder.Services.AddAuthorization(options => options.AddPolicy("IsNotCloud", policy => policy.RequireAuthenticatedUser()
            .RequireAssertion(c => c.Resource is HttpContext http && !http.RequestServices.GetRequiredService<IMultitenancySettings>().Enabled)));
        builder.Services.AddApplicationInsightsTelemetry(builder.Configuration);
        // Sampling is read from ApplicationInsights:Sampling.
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("ApplicationInsights:Sampling"));

        var app = builder.Build();
        app.ConfigureAppInsights();
        // Comes first, so exceptions from everything after it are covered.
        app.Use(ExceptionStatusCodes.Handle);
        app.UseAuthentication();
        // Runs after authentication, so the user is known, and before authorization.
        app.Use(BasicAuthenticationHandler.UseUserContext);
        app.UseAuthorization();
        app.MapControllers();
        UiRequestEndpoint.Map(app);
        return app;
    }
}
