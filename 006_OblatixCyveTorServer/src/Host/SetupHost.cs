using Autofac;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Databases;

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
        });

        var app = builder.Build();
        return app;
    }
}
