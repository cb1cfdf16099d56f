namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;

public record AnnualLeaveModel(int Id, int Year, UserModel User, int Days, DateOnly? CarryOverExp, int? CarryOverDays);

public record UserModel(int Id, string Username, string DisplayName);

/// <summary>
/// Allowances for several users for one year; they share the carry-over expiration date.
/// </summary>
public record SaveAnnualLeaveModel(SaveAnnualLeaveUserModel[] Users, int Year, DateOnly? CarryOverExpDate);

public record SaveAnnualLeaveUserModel(int UserId, int NumberOfDays, int? CarryOverDays);

public record GetRemainingAnnualLeavePreviousYearModel(int CurrentYear, int[] UserIds);

public record GetUserRemainingAnnualLeaveForYearModel(int Year, int UserId, int Days);
