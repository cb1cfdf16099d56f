using Autofac;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Databases;
using Oblatix.CyveTor.Server.Modules;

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
            container.RegisterType<TranslationService>().SingleInstance();
            container.RegisterType<LanguagesEnumerator>().SingleInstance();
            container.RegisterType<TranslationCache>().SingleInstance();
            container.RegisterModule<StorageModule>();
            container.RegisterModule<ServiceRegistrationModule>();
            container.RegisterModule<Plugins.PluginsModule>();
        });
        builder.Services.AddControllers();
        builder.Services.AddApplicationInsightsTelemetry(builder.Configuration);
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("ApplicationInsights:Sampling"));

        var app = builder.Build();
        app.ConfigureAppInsights();
        app.MapControllers();
        return app;
    }
}
