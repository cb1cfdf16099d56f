using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.LeaveModels;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave;

/// <summary>
/// Admin API for the annual leave allowances, beside the leave type API.
/// </summary>
[Route("ui-api/annualLeave")]
[Authorize]
public class AnnualLeaveController(AnnualLeaveControllerService annualLeaveControllerService, GlobalAppSettings globalAppSettings) : Controller
{
    [HttpGet("all")]
    public Task<AnnualLeaveModel[]> GetAll(CancellationToken cancellationToken) => annualLeaveControllerService.GetAllAsync(cancellationToken);

    [HttpGet]
    public async Task<IActionResult> Get(int id, CancellationToken cancellationToken) =>
        await annualLeaveControllerService.GetAsync(id, cancellationToken) is { } model ? Ok(model) : NotFound();

    [HttpGet("year")]
    public Task<AnnualLeaveModel[]> GetAllForYear(int year, CancellationToken cancellationToken) =>
        annualLeaveControllerService.GetAllForYearAsync(year, cancellationToken);

    [HttpPost("edit")]
    public Task Edit(int? id, int userId, int year, int numberOfDays, int? carryOverDays, DateOnly? carryOverExp, CancellationToken cancellationToken) =>
        annualLeaveControllerService.EditAsync(id, userId, year, numberOfDays, carryOverDays, carryOverExp, cancellationToken);

    [HttpPost("saveAll")]
    public Task SaveAll([FromBody] SaveAnnualLeaveModel model) => annualLeaveControllerService.SaveAllAsync(model);

    [HttpPost("remainingPreviousYear")]
    public Task<GetUserRemainingAnnualLeaveForYearModel[]> GetRemainingForPreviousYear([FromBody] GetRemainingAnnualLeavePreviousYearModel model, CancellationToken cancellationToken) =>
        annualLeaveControllerService.GetRemainingForPreviousYearAsync(model, cancellationToken);

    [HttpGet("usersWithDefined")]
    public Task<int[]> GetUsersWithDefinedAnnualLeaveForYear(int year, CancellationToken cancellationToken) =>
        annualLeaveControllerService.GetUsersWithDefinedAnnualLeaveForYear(year, cancellationToken);

    /// <summary>
    /// Reads the enabled flag from the current settings snapshot.
    /// </summary>
    [HttpGet("settings")]
    public AnnualLeaveSettingsModel GetSettings() => new(globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled());

    /// <summary>
    /// Saved through the service rather than written to the settings here.
    /// </summary>
    [HttpPost("settings")]
    public Task SaveSettings([FromBody] AnnualLeaveSettingsModel model, CancellationToken cancellationToken) =>
        annualLeaveControllerService.SaveAnnualLeaveSettingsAsync(model.Enabled, cancellationToken);
}
