/*
 * Carries productivity type names together with one report row per group.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GetProductivityAssignmentsResponse(ProductivityTypeNameModels[] ProductivityTypeNames, GroupReportModel[] Groups);
