/*
 * Builds a display label from a role's translated permission name. When a resource name is given,
 * the label becomes "<role> - [<team word> <name>]".
 */
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

public static class ResourceRoleHelper
{
	public static string GetResourceRoleName(string resourceName, int roleId, Translation translation)
	{
		if (string.IsNullOrEmpty(resourceName))
		{
			return translation.Mapper[$"administration.permissions.{ServerRole.Get(roleId).TranslationKey}"];
		}
		return $"{translation.Mapper[$"administration.permissions.{ServerRole.Get(roleId).TranslationKey}"]} - [{translation.Mapper["administration.teams.team"]} {resourceName}]";
	}
}
