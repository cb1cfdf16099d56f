using Autofac;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Databases;
using Oblatix.CyveTor.Server.Modules;

namespace Oblatix.CyveTor.Server.Host;

/// <summary>
/// The setup wizard.
/// </summary>
public static class SetupHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = HostBuilderFactory.Create(args, container =>
        {
            container.RegisterType<TranslationService>().SingleInstance();
            container.RegisterType<LanguagesEnumerator>().SingleInstance();
            container.RegisterModule<StorageModule>();
            container.RegisterModule<ServiceRegistrationModule>();
        });

        var app = builder.Build();
        return app;
    }
}
