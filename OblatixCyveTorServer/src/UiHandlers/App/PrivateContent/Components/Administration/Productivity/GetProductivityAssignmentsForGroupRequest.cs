/*
 * Declares a REST-allowed query for the productivity assignments of one group, identified by the
 * same integer group type and string key pair that the assignment request uses.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AllowRest)]
public record GetProductivityAssignmentsForGroupRequest(int GroupType, string GroupKey) : IRequest<GetProductivityAssignmentsForGroupResponse>;
