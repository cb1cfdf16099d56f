namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// The version of the device API an action belongs to.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class ApiVersionAttribute(int version) : Attribute
{
    public int Version { get; } = version;
}
