using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.Controllers.Monitors.Camera.Bluetooth;
using Oblatix.CyveTor.Server.Events.Base;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class AdminTests
{
    [Fact]
    public async Task KeyRingSurvivesARestartAndALockedKeyFile()
    {
        // All four starts share this folder, so the key ring persists between them.
        var dataFolder = Directory.CreateTempSubdirectory("cyvetor-test-").FullName;
        string secret;
        await using (var server = await RunningServer.StartAsync(dataFolder: dataFolder))
        {
            // Only a key ring reloaded from the data folder can unprotect this after the restart.
            secret = server.App.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("kept");
        }

        await using (var server = await RunningServer.StartAsync(dataFolder: dataFolder))
        {
            Assert.Equal("kept", server.App.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(secret));
        }

        // The restart reused the first key, so no second key file was written.
        Assert.Single(Directory.GetFiles(Path.Combine(dataFolder, "Auth"), "*.xml"));

        // A key file that cannot be read at a start, such as a locked one, is kept.
        using (File.Open(Directory.GetFiles(Path.Combine(dataFolder, "Auth"), "*.xml").Single(), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // Starting while the key file is locked must neither fail nor replace the file.
            await using var server = await RunningServer.StartAsync(dataFolder: dataFolder);
        }

        // Once the lock is released, the original key still unprotects the secret.
        await using (var server = await RunningServer.StartAsync(dataFolder: dataFolder))
        {
            Assert.Equal("kept", server.App.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(secret));
        }
    }

    [Fact]
    public async Task BluetoothDisconnectsBecomeOneChatMessage()
    {
        await using var server = await RunningServer.StartAsync();
        var log = new LogCapture();
        server.App.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        var dispatcher = server.App.Services.GetRequiredService<EventDispatcher>();

        // The second status list lacks both devices, so both count as disconnected.
        await dispatcher.DispatchAsync(new BluetoothNewStatusesEvent([new("Phone"), new("Watch")]));
        await dispatcher.DispatchAsync(new BluetoothNewStatusesEvent([]));

        // Both disconnects must arrive as a single chat message.
        var message = Assert.Single(log.Messages, m => m.StartsWith("Chat message"));
        Assert.Matches(@" \d\d:\d\d - 'Phone' disconnected and 'Watch' disconnected$", message);
    }

    [Fact]
    public void SamplingIsSetUpFromConfigurationAndNothingIsSentWithoutConnectionString()
    {
        // The app is built but never run, and sampling settings arrive as command-line
        // configuration keys.
        var app = Program.BuildApp(["start", "--urls", "http://127.0.0.1:0", "--CyveTor:DataFolder=" + Directory.CreateTempSubdirectory("cyvetor-test-").FullName,
            "--ApplicationInsights:Sampling:Percentage=10", "--ApplicationInsights:Sampling:ExcludedCategories:0=Oblatix"])!;

        var configuration = app.Services.GetRequiredService<TelemetryConfiguration>();
        var processors = configuration.DefaultTelemetrySink.TelemetryProcessors.Select(p => p.GetType()).ToList();
        // Standard sampling must sit directly after the extended sampling processor in the sink.
        Assert.Equal(typeof(SamplingTelemetryProcessor), processors[processors.IndexOf(typeof(ExtendedSamplingTelemetryProcessor)) + 1]);
        // Neither a connection string nor an instrumentation key is configured, so telemetry has
        // nowhere to go.
        Assert.True(string.IsNullOrEmpty(configuration.ConnectionString) && string.IsNullOrEmpty(configuration.InstrumentationKey));
    }

    /// <summary>
    /// Messages is locked because log calls can arrive from several threads at once.
    /// </summary>
    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        public List<string> Messages { get; } = [];

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (Messages)
            {
                Messages.Add(formatter(state, exception));
            }
        }

        public void Dispose()
        {
        }
    }
}
