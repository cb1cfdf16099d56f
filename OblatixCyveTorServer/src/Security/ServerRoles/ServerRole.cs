using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public record ServerRole(int Id, string TranslationKey, Operation[] Operations)
{
    public static readonly ServerRole Administrator = new(1, "administrator", Enum.GetValues<Operation>());

    public static readonly ServerRole[] All = [Administrator];

    public static ServerRole Get(int roleId) => All.SingleOrDefault(r => r.Id == roleId) ?? throw new NotFoundException($"Server role {roleId} not found.");
}

/// <summary>
/// A role held on a resource: the server as a whole, or one of its parts.
/// </summary>
public record ServerRoleAssignment(int RoleId, ResourceKey Resource);
