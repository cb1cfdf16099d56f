/*
 * Builds the settings scopes for one user: the global scope first, then a "User" scope keyed by
 * the id as text, so 42 gives "42".
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.AppSettings
{
    public static class SettingsScopesFactory
    {
        public static SettingsScope[] Create(int userId)
        {
            return new SettingsScope[]
            {
                SettingsScope.Global,
                new SettingsScope("User", userId.ToString()),
            };
        }
    }
}
