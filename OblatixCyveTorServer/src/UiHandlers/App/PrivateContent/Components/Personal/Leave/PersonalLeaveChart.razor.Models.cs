/*
 * Immutable records for a leave chart with one entry per date: the day's work type, each leave
 * type with the usernames on that leave, and an optional approval status.
 */
using System;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public record LeaveChartModelItem(
    DateTime Date,
    DayWorkTypeInfoViewModel DayType,
    PersonalLeaveChartLeaveTypeWithUsernames[] LeaveTypesWithUsers,
    LeaveApprovalStatusModel? LeaveApproved
);

public record PersonalLeaveChartLeaveTypeWithUsernames(
    LeaveChartLeaveTypeModel Type,
    string[] Usernames,
    int? LeaveId = null
);

public record LeaveChartLeaveTypeModel(
    int Id,
    string Name,
    string Color,
    string SpecialType,
    bool IsEditable
);
