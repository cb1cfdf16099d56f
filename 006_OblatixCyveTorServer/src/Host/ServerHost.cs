using Autofac;
using Oblatix.CyveTor.Server.Databases;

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
            container.RegisterModule<StorageModule>();
        });
        builder.Services.AddControllers();

        var app = builder.Build();
        app.MapControllers();
        return app;
    }
}
