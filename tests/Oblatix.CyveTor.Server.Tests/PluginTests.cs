using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class PluginTests
{
    [Fact]
    public async Task SchedulersStartAndStopWithTheServerPastAFailingOne()
    {
        var app = Program.BuildApp(["start", "--urls", "http://127.0.0.1:0", "--CyveTor:DataFolder=" + Directory.CreateTempSubdirectory("cyvetor-test-").FullName])!;
        var registry = app.Services.GetRequiredService<PluginSchedulerRegistry>();
        var (failing, working) = (new Scheduler(fail: true), new Scheduler(fail: false));
        registry.Register("a", failing);
        registry.Register("b", working);

        await app.StartAsync();
        Assert.Equal(["start"], working.Calls);
        await app.StopAsync();
        await app.DisposeAsync();

        Assert.Equal(["start", "stop"], working.Calls);
        Assert.Equal(["start", "stop"], failing.Calls);
    }

    private sealed class Scheduler(bool fail) : IPluginScheduler
    {
        public List<string> Calls { get; } = [];

        public void Start() => Run("start");

        public void Stop() => Run("stop");

        private void Run(string call)
        {
            Calls.Add(call);
            if (fail)
            {
                throw new InvalidOperationException(call);
            }
        }
    }
}
