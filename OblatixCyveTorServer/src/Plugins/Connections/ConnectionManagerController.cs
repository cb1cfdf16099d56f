using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// The plug-ins' connections for "My connections", the connection types, the administrator's
/// "Connections configuration" and the onboarding help.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/connections")]
public class ConnectionManagerController(ConnectionRegistry connectionRegistry) : ControllerBase
{
    [HttpGet("my")]
    public Task<Connection[]> GetMyConnections() => connectionRegistry.GetMyConnections();

    [HttpGet("types")]
    public Task<ConnectionType[]> GetConnectionTypes() => connectionRegistry.GetConnectionTypes();

    [HttpGet("configuration")]
    public Task<Connection[]> GetConnectionsConfiguration() => connectionRegistry.GetConnectionsConfiguration();

    [HttpGet("help")]
    public Task<HelpConnection[]> GetConnectionsForHelp() => connectionRegistry.GetConnectionsForHelp();
}
