using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Host;

/// <summary>
/// What both hosts share: the data folder, the settings file, the listening address, the
/// translations, the Autofac container and the program's log.
/// </summary>
public static class HostBuilderFactory
{
    public const string SettingsFileName = "settings.json";

    public static WebApplicationBuilder Create(string[] args, Action<ContainerBuilder> configureContainer)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });
        // Taken from CyveTor:DataFolder, else Data under the current directory. It is made
        // absolute so that later relative lookups do not depend on the working directory.
        var dataFolder = Path.GetFullPath(builder.Configuration["CyveTor:DataFolder"] ?? Path.Combine(Directory.GetCurrentDirectory(), "Data"));
        // Created before the settings file inside it is opened.
        Directory.CreateDirectory(dataFolder);
        // Set before the container is built, because SqlDatabases reads it.
        Paths.DataFolder = dataFolder;

        var settingsFile = new SettingsFileUpdater(Path.Combine(dataFolder, SettingsFileName));
        AuthenticationSettingsExtensions.SettingsFile = settingsFile;
        // The settings file's listen address is used only when no urls are given by configuration
        // or the command line.
        if (string.IsNullOrEmpty(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
        {
            builder.WebHost.UseUrls(new WebHostConfiguration(settingsFile.GetSnapshot()).ListenUrl);
        }

        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Host.ConfigureContainer<ContainerBuilder>(container =>
        {
            container.RegisterInstance(settingsFile);
            container.RegisterType<StartupServiceController>().AsSelf().As<IHostedService>().SingleInstance();
            container.RegisterType<TranslationService>().SingleInstance();
            container.RegisterType<LanguagesEnumerator>().SingleInstance();
            // Runs once the container is built; until then ApplicationLog keeps its previous
            // factory.
            container.RegisterBuildCallback(scope => ApplicationLog.Factory = scope.Resolve<ILoggerFactory>());
            // Caller registrations come last, so in Autofac they win over the defaults above.
            configureContainer(container);
        });
        return builder;
    }
}
