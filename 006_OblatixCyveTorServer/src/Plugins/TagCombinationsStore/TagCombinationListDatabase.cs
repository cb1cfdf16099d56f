namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The tag combination lists. Only what the user service calls is here; until the lists are stored
/// there are none.
/// </summary>
public class TagCombinationListDatabase
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
