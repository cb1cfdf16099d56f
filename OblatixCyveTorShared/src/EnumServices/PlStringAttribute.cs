namespace Oblatix.CyveTor.Shared.EnumServices;

/// <summary>
/// Marks a text that is shown to the user: a translation key or a text for the client.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class PlStringAttribute : Attribute
{
}
