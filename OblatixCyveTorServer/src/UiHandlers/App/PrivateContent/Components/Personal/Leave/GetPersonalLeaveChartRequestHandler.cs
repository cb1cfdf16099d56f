/*
 * Builds the signed-in user's personal leave chart for one calendar year. Handle reads the user's
 * leaves and the configured work-free and additional work days for that year. It passes them to
 * GetPersonalLeaveChartResponseFactory, which builds header totals and per-date items. It then
 * appends one item for each weekend or work-free day, so those dates show even where no leave
 * exists.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave
{
    public class GetPersonalLeaveChartRequestHandler : IRequestHandler<GetPersonalLeaveChartRequest, GetPersonalLeaveChartResponse>
    {
        private readonly LeaveControllerService _leaveControllerService;
        private readonly IUserAccessor _userAccessor;
        private readonly GlobalAppSettings _appSettings;
        private readonly RangeServiceProvider _rangeServiceProvider;

        public GetPersonalLeaveChartRequestHandler(LeaveControllerService leaveControllerService, IUserAccessor userAccessor, GlobalAppSettings appSettings, RangeServiceProvider rangeServiceProvider)
        {
            _leaveControllerService = leaveControllerService;
            _userAccessor = userAccessor;
            _appSettings = appSettings;
            _rangeServiceProvider = rangeServiceProvider;
        }

        public async Task<GetPersonalLeaveChartResponse> Handle(GetPersonalLeaveChartRequest request, CancellationToken cancellationToken)
        {
            var currentUserId = _userAccessor.User.UserId;
            // Year 0 falls back to the current UTC year, and any other value is used as given; a
            // year outside 1 to 9999 makes the DateOnly constructor throw, and the range always
            // runs 1 January to 31 December inclusive.
            var from = new DateOnly(request.Year == 0 ? DateTime.UtcNow.Year : request.Year, 1, 1);
            var to = new DateOnly(request.Year == 0 ? DateTime.UtcNow.Year : request.Year, 12, 31);

            var rangeService = _rangeServiceProvider.Create();

            // Receives the resolved year, so a 0 reads this year's leaves.
            var leaves = await _leaveControllerService.GetLeavesForYearForCurrentUserAsync(from.Year, currentUserId, cancellationToken).ConfigureAwait(false);

            var settings = _appSettings.GetSnapshot();
            // Both calendars are cut to the requested year with inclusive bounds, so the factory
            // only sees dates between from and to.
            var workFreeDays = settings.GetWorkFreeDays().Where(a => from <= a.Key && a.Key <= to).ToDictionary();
            var additionalWorkDays = settings.GetAdditionalWorkDays().Where(a => from <= a.Key && a.Key <= to).ToDictionary();

            // Leaves are filtered again by user id, so only entries that belong to the current
            // user reach the factory.
            var response = GetPersonalLeaveChartResponseFactory.Create(leaves.Where(a => a.User.UserId == currentUserId).ToArray(), rangeService, from, to, workFreeDays, additionalWorkDays);
            var weekends = GetWeekendsAndWorkFreeDays(from, to);

            // The record copy replaces only Items, so plain weekends add nothing to the header
            // totals. Concat does not merge by date, so a weekend or work-free day that also has a
            // leave gets two items.
            response = response with { Items = response.Items.Concat(weekends).ToArray() };

            return response;
        }

        private LeaveChartModelItem[] GetWeekendsAndWorkFreeDays(DateOnly from, DateOnly to)
        {
            var rangeService = _rangeServiceProvider.Create();

            var weekends = rangeService.GetWeekendDays(from, to);
            var settings = _appSettings.GetSnapshot();
            var workFreeDays = settings.GetWorkFreeDays().Where(d => from <= d.Key && d.Key <= to).ToDictionary();
            var additionalWorkDays = settings.GetAdditionalWorkDays().Where(i => from <= i.Key && i.Key <= to).ToDictionary();

            // Union drops equal DateTime values, so a work-free day that is also a weekend yields
            // one item; each item has no leave types and a null approval status.
            var dates = weekends.Union(workFreeDays.Keys.Select(p => p.ToDateTime()))
                .Select(r => new LeaveChartModelItem(r.Date,
                    DayWorkTypeInfoViewModel.CreateFromModel(DayWorkTypeInfoModel.Create(r.ToDateOnly(), workFreeDays, additionalWorkDays, rangeService.IsWeekend(r))), [], null));

            return dates.ToArray();
        }
    }
}
