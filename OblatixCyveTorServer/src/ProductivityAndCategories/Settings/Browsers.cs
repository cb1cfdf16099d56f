/*
 * Recognises browser applications from an application key by comparing its leading part, ignoring
 * case, against a fixed set of browser process names.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

/// <summary>
/// This is a support class for browser detection.
/// </summary>
public static class Browsers
{
    /// <summary>
    /// Each base name is stored three ways, bare and with ".exe" and ".app" suffixes, so "chrome",
    /// "Chrome.exe" and "CHROME.app" all match.
    /// </summary>
    private static readonly IReadOnlySet<string> BrowserProcesses = new[]
    {
        "arc",
        "brave",
        "com.brave.browser",
        "chrome",
        "com.android.chrome",
        "firefox",
        "org.mozilla.firefox",
        "google chrome",
        "iexplore",
        "microsoft edge",
        "microsoftedge",
        "msedge",
        "com.microsoft.emmx",
        "opera",
        "com.opera.browser",
        "com.opera.gx",
        "safari",
        "vivaldi",
        "com.vivaldi.browser",
        "waterfox",
        "net.waterfox.android.release",
    }
    .SelectMany(p => new[] { p, $"{p}.exe", $"{p}.app" })
    .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool IsBrowser(string applicationKey) => BrowserProcesses.Contains(GetProcess(applicationKey));

    /// <summary>
    /// The key is split on ";" and only the first piece is compared.
    /// </summary>
    private static string GetProcess(string applicationKey) => applicationKey.SplitFirst(";").Item1;
}
