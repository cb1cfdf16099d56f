/*
 * Declares an authorized UI request that asks for the groups a picker shows, for one
 * PickerGroupType, answered by a GetGroupsForPickerResponse.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;



[UiRequest(UiRequestAccess.RequireAuthorization)]
public record GetGroupsForPickerRequest(PickerGroupType GroupType) : IRequest<GetGroupsForPickerResponse>
{
}
