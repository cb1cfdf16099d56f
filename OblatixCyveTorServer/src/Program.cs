using Oblatix.CyveTor.Server.Host;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// CyveTorServer setup: the setup wizard. CyveTorServer start (the default): the server.
/// </summary>
public static class Program
{
    public const string Usage = "Usage: CyveTorServer setup|start [--urls URL] [--CyveTor:DataFolder=DIR]";

    public static async Task<int> Main(string[] args)
    {
        var app = BuildApp(args);
        if (app == null)
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }

        await app.RunAsync().ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// The host of the command that the first argument names, or null for an unknown command.
    /// </summary>
    public static WebApplication? BuildApp(string[] args)
    {
        var command = args.Length > 0 && !args[0].StartsWith('-') ? args[0] : "start";
        var options = command == args.FirstOrDefault() ? args[1..] : args;
        return command switch
        {
            "setup" => SetupHost.Build(options),
            "start" => ServerHost.Build(options),
            _ => null,
        };
    }
}
