/*
 * Wraps DataAccessApi calls so that each one first obtains credentials from
 * ServerAuthenticationService and passes the access token along.
 */
using System;
using System.Threading.Tasks;
using CyveTor.Office365Calendar;
using CyveTor.Office365Calendar.Models;
using CyveTor.Server.Plugins.Office365Calendar.Authentication;

namespace CyveTor.Server.Plugins.Office365Calendar.DataAccess
{
    public class DataProvider
    {
        private readonly DataAccessApi _dataAccessApi;
        private readonly ServerAuthenticationService _serverAuthenticationService;

        public DataProvider(ServerAuthenticationService serverAuthenticationService, DataAccessApi dataAccessApi)
        {
            _serverAuthenticationService = serverAuthenticationService;
            _dataAccessApi = dataAccessApi;
        }
        
        /// <summary>
        /// A null result from DataAccessApi is passed through unchanged, and ActivityReader treats
        /// it as no items.
        /// </summary>
        public async Task<CalendarItem[]?> GetCalendarItems(DateTime from, DateTime to)
        {
            var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
            return await _dataAccessApi.GetCalendarItems(credentials.AccessToken, from, to).ConfigureAwait(false);
        }

        /// <summary>
        /// This authenticates again, separately from GetCalendarItems, so a caller making both
        /// calls goes through EnsureAuthenticatedAsync twice.
        /// </summary>
        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting()
        {
            var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
            return await _dataAccessApi.GetCalendarTimeZoneSetting(credentials.AccessToken).ConfigureAwait(false);
        }
    }
}
