using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;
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

    private bool OwnsDataFolder { get; init; }

    /// <summary>
    /// The PostgreSQL server that .ci/run starts, as an Npgsql connection string of a user that may create databases.
    /// </summary>
    public static string PostgresConnectionString => Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRES")
        ?? throw new InvalidOperationException("CYVETOR_TEST_POSTGRES is not set: start PostgreSQL as .ci/run does");

    public static async Task<RunningServer> StartAsync(string command = "start", string? dataFolder = null)
    {
        var ownsDataFolder = dataFolder == null;
        dataFolder ??= Directory.CreateTempSubdirectory("cyvetor-test-").FullName;
        var app = Program.BuildApp([command, "--urls", "http://127.0.0.1:0", "--CyveTor:DataFolder=" + dataFolder])!;
        await app.StartAsync();
        return new RunningServer(app, dataFolder) { OwnsDataFolder = ownsDataFolder };
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        if (OwnsDataFolder)
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// A client that signs in with HTTP Basic.
    /// </summary>
    public HttpClient SignIn(string username, string secret)
    {
        var client = new HttpClient { BaseAddress = Client.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + secret)));
        return client;
    }

    public async Task<HttpClient> AddAdministratorAsync(string email = "admin@example.com", string password = "admin-pw")
    {
        await App.Services.GetRequiredService<SecurityServiceFactory>().Create("CyveTor").AddAdministratorAsync(email, password, default);
        return SignIn(email, password);
    }

    /// <summary>
    /// A user without roles, created locked and unlocked with the password and device token.
    /// </summary>
    public async Task<ServerUser> AddUserAsync(string email, string password = "user-pw", string token = "device-token")
    {
        var users = App.Services.GetRequiredService<IUserService>();
        var source = new CyveTorUser(email, null, password, token, "cookie", "lock");
        await users.CreateUserAsync(source, default);
        return (await users.UnlockUserAsync(source, default))!;
    }
}
