using System.Net;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class StartTests
{
    [Theory]
    [InlineData("start")]
    [InlineData("setup")]
    public async Task EachCommandStartsListensAndAnswers(string command)
    {
        await using var server = await RunningServer.StartAsync(command);

        // An unknown path answers 404 in both modes, which shows that the server is listening and
        // routing requests.
        var response = await server.Client.GetAsync("/no-such-page");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public void UnknownCommandIsRefused()
    {
        // An unrecognised command yields no app instead of starting a server.
        Assert.Null(Program.BuildApp(["serve"]));
    }
}
