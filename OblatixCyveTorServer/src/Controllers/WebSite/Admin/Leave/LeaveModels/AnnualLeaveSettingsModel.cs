/*
 * Immutable record carrying a single Enabled flag for annual-leave settings.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.LeaveModels;

public record AnnualLeaveSettingsModel(bool Enabled);
