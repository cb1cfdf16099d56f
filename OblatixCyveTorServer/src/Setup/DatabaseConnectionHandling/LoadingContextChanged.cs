namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// The text shown under the loading indicator of the setup pages of one browser session; null hides it.
/// </summary>
public record LoadingContextChanged(string? LoadingText);
