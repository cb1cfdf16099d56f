/*
 * Converts between stored timesheet email report settings and a flat TimesheetEmailReportModel,
 * and builds TimesheetEmail objects from either. CreateModel flattens the settings: enum values
 * stored as text are parsed ignoring case and passed on as integers, and the schedule time is
 * serialized in minutes form. CreateSettings goes the other way. It casts the integers back to
 * enums and writes their names in camel case, fills in a missing id, makes the name unique against
 * existing names, and stamps the current UTC time. The two CreateEmail overloads both split the
 * comma-separated column list and build the same TimesheetParameters shape.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public static class TimesheetEmailReportParsingExtensions
{
    public static TimesheetEmailReportModel CreateModel(
        this TimesheetEmailReportSettings settings)
    {
        var id = settings.Id;
        var name = settings.Name;
        // SingleOrDefault throws if more than one data source carries a team id. If DataSources is
        // null, both teamId and membersIds are null.
        var teamId = settings.Timesheet.DataSources?.SingleOrDefault(a => a.TeamId != null)?.TeamId;
        // Each member id joins user and environment as "userId;environmentId", so user 42 in
        // environment 7 gives "42;7".
        var membersIds = settings.Timesheet.DataSources?.Select(a => $"{a.UserId};{a.EnvironmentId}").ToArray();
        var groupBy = settings.Timesheet.GroupBy;
        var totalBy = Enum.Parse<TotalType>(settings.Timesheet.TotalBy, ignoreCase: true);
        var includeNotes = settings.Timesheet.IncludeNotes;
        // Rounding counts as enabled exactly when a rounding section exists. Without one, the
        // fields below fall back to false, accuracy 0 and type "nearest".
        var enableRounding = settings.Timesheet.Rounding != null;
        var neverRoundToZero = settings.Timesheet.Rounding?.NeverRoundToZero ?? false;
        var showNotRounded = settings.Timesheet.Rounding?.IncludeNotRounded ?? false;
        // Accuracy is cast through nullable long to nullable int, so a missing rounding section
        // yields null and then 0.
        var roundAccuracy = (int?)(long?)settings.Timesheet.Rounding?.Accuracy ?? 0;
        // Type text is parsed ignoring case; text that names no RoundingOption makes Enum.Parse
        // throw.
        var roundType = Enum.Parse<RoundingOption>(settings.Timesheet.Rounding?.Type ?? "nearest", ignoreCase: true);
        var filter = settings.Timesheet.Filter;
        var billableOnly = settings.Timesheet.OnlyBillable;
        var recipients = settings.Email.Recipients;
        var dateRangeType = settings.Timesheet.DateRangeType;
        var mailingFrequency = Enum.Parse<ScheduleFrequency>(settings.Schedule.Frequency, ignoreCase: true);
        var month = settings.Schedule.Month;
        var day = settings.Schedule.Day;
        var daysOfWeek = settings.Schedule.DaysOfWeek;
        // The time of day is serialized in minutes form; CreateSettings reverses this with
        // TimeOnlyMinutesJson.Deserialize.
        var at = TimeOnlyMinutesJson.Serialize((TimeOnlySeconds)settings.Schedule.TimeOfDay);
        var attachmentType = settings.Email.AttachmentType;

        return new TimesheetEmailReportModel(
            id,
            name,
            teamId,
            membersIds,
            groupBy,
            (int)totalBy,
            includeNotes,
            enableRounding,
            neverRoundToZero,
            showNotRounded,
            roundAccuracy,
            (int)roundType,
            filter,
            billableOnly,
            recipients,
            dateRangeType,
            (int)mailingFrequency,
            month,
            day,
            daysOfWeek,
            at,
            attachmentType);
    }

    public static TimesheetEmailReportSettings CreateSettings(
        this TimesheetEmailReportModel model,
        IReadOnlySet<string> existingNames,
        IUserAccessor userAccessor)
    {
        // A model without an id gets a fresh GUID string; a given id is kept unchanged.
        var id = model.Id ?? Guid.NewGuid().ToString();
        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(model.TeamId, model.UserIds, userAccessor);
        // Enum names are stored in camel case, which the ignore-case parsing in CreateModel and
        // CreateEmail reads back.
        var rounding = !model.EnableRounding
            ? null
            : new TimesheetRoundingSettings(
                new TimeSpanSeconds(model.RoundAccuracyInSeconds),
                ((RoundingOption)model.RoundType).ToString().ToCamelCase(),
                model.NeverRoundToZero,
                model.IncludeNotRounded);

        var timesheet = new TimesheetEmailReportTimesheetSettings(
            dataSources,
            model.DateRange,
            model.ShowColumns,
            ((TotalType)model.TotalBy).ToString().ToCamelCase(),
            model.IncludeNotes,
            rounding,
            model.Filter,
            model.OnlyBillable);

        var email = new TimesheetEmailReportEmailSettings(model.Recipients, model.AttachmentType);

        var schedule = new ScheduleSettings(
            ((ScheduleFrequency)model.MailingFrequency).ToString().ToCamelCase(),
            model.Month,
            model.Day,
            model.DaysOfWeek,
            TimeOnlyMinutesJson.Deserialize(model.At));

        return new TimesheetEmailReportSettings(
            id,
            existingNames.Contains(model.Name) ? GetUniqueName(model.Name, existingNames) : model.Name,
            timesheet,
            email,
            schedule,
            (DateTimeSeconds)DateTime.UtcNow);
    }

    private static string GetUniqueName(this string name, IReadOnlySet<string> existingNames)
    {
        // Range is lazy, so candidates are tried in turn: name, then "name (1)", "name (2)" and so
        // on, stopping at the first one not taken. For example, with {"Weekly", "Weekly (1)"}
        // taken, "Weekly" becomes "Weekly (2)".
        return Enumerable.Range(0, int.MaxValue).Select(a => a == 0 ? name : $"{name} ({a})").First(a => !existingNames.Contains(a));
    }

    public static TimesheetEmail CreateEmail(this TimesheetEmailReportSettings settings, ITranslation translation)
    {
        // Column names are parsed ignoring case, as on the form path, so the names it stored
        // parse here too.
        var columnTypes = settings.Timesheet.GroupBy.Split(',', StringSplitOptions.TrimEntries).Select(a => Enum.Parse<ColumnType>(a, ignoreCase: true)).ToArray();
        // Split trims each entry, but an empty entry, such as one after a trailing comma, still
        // makes Enum.Parse throw.
        var columns = ColumnOptions.GetColumns(translation, columnTypes);
        var attachmentType = Enum.Parse<ExportType>(settings.Email.AttachmentType, ignoreCase: true);
        var dateRangeType = Enum.Parse<TimesheetDateRangeType>(settings.Timesheet.DateRangeType, ignoreCase: true);
        var totalBy = Enum.Parse<TotalType>(settings.Timesheet.TotalBy, ignoreCase: true);
        // With no rounding section, roundType keeps the enum default and is not used, because the
        // rounding argument below is null.
        var roundType = settings.Timesheet.Rounding == null ? default : Enum.Parse<RoundingOption>(settings.Timesheet.Rounding.Type, ignoreCase: true);

        var parameters = new TimesheetParameters(
            settings.Timesheet.DataSources,
            dateRangeType,
            columns,
            totalBy,
            settings.Timesheet.IncludeNotes,
            settings.Timesheet.Rounding == null
                ? null
                : new TimesheetRounding(
                    settings.Timesheet.Rounding.Accuracy,
                    roundType,
                    settings.Timesheet.Rounding.NeverRoundToZero,
                    settings.Timesheet.Rounding.IncludeNotRounded),
            settings.Timesheet.Filter,
            settings.Timesheet.OnlyBillable);

        var email = new TimesheetEmailReportEmail(settings.Email.Recipients, attachmentType);

        return new TimesheetEmail(settings.Name, parameters, email);
    }

    public static TimesheetEmail CreateEmail(this TimesheetEmailReportModel model, ITranslation translation, IUserAccessor userAccessor)
    {
        // Data sources are rebuilt from team id and user ids through the same helper
        // CreateSettings uses.
        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(model.TeamId, model.UserIds, userAccessor);
        var columnTypes = model.ShowColumns.Split(',', StringSplitOptions.TrimEntries).Select(a => Enum.Parse<ColumnType>(a, ignoreCase: true)).ToArray();
        var columns = ColumnOptions.GetColumns(translation, columnTypes);
        var attachmentType = Enum.Parse<ExportType>(model.AttachmentType, ignoreCase: true);
        var dateRangeType = Enum.Parse<TimesheetDateRangeType>(model.DateRange, ignoreCase: true);
        // The model carries total and rounding types as integers, so they are cast directly; no
        // text parsing happens on this path.
        var totalBy = (TotalType)model.TotalBy;
        var roundingOption = (RoundingOption)model.RoundType;

        var parameters = new TimesheetParameters(
            dataSources,
            dateRangeType,
            columns,
            totalBy,
            model.IncludeNotes,
            !model.EnableRounding ? null : new TimesheetRounding(new TimeSpanSeconds(model.RoundAccuracyInSeconds), roundingOption, model.NeverRoundToZero, model.IncludeNotRounded),
            model.Filter,
            model.OnlyBillable);

        var email = new TimesheetEmailReportEmail(model.Recipients, attachmentType);

        return new TimesheetEmail(
            string.IsNullOrEmpty(model.Name) ? translation.Translate("defaultSubject") : model.Name,
            parameters,
            email);
    }
}
