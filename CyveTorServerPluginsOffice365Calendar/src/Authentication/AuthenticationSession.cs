/*
 * Holds what an in-progress sign-in needs between the authorize redirect and the callback.
 */
using CyveTor.Server.Plugins.Office365Calendar.Settings;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication
{
    public record AuthenticationSession(
        Configuration Configuration,
        bool IsTest,
        string? CodeVerifier = null);
}
