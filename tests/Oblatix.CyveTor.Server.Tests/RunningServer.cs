using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatix.CyveTor.Server.Tests;

/// <summary>
/// The real program, started in-process by its own command line on a free port and a fresh data
/// folder.
/// </summary>
public sealed class RunningServer : IAsyncDisposable
{
    private RunningServer(WebApplication app, string dataFolder)
    {
        App = app;
        DataFolder = dataFolder;
        Client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
    }

    public WebApplication App { get; }

    public string DataFolder { get; }

    public HttpClient Client { get; }

    public static async Task<RunningServer> StartAsync(string command = "start", string? dataFolder = null)
    {
        dataFolder ??= Directory.CreateTempSubdirectory("cyvetor-test-").FullName;
        var app = Program.BuildApp([command, "--urls", "http://127.0.0.1:0", "--CyveTor:DataFolder=" + dataFolder])!;
        await app.StartAsync();
        return new RunningServer(app, dataFolder);
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
