using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// The program's log for code that has no logger of its own; the host sets <see cref="Factory" />.
/// </summary>
public static class ApplicationLog
{
    private static ILogger _logger = NullLogger.Instance;

    public static ILoggerFactory Factory
    {
        set => _logger = value.CreateLogger("CyveTor");
    }

    public static void WriteInfo(string message) => _logger.LogInformation("{Message}", message);

    public static void WriteInfo(string format, params object?[] args) => WriteInfo(string.Format(format, args));

    public static void WriteError(string message) => _logger.LogError("{Message}", message);

    public static void WriteError(Exception exception) => _logger.LogError(exception, "{Message}", exception.Message);
}
