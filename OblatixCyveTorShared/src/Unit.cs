namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The response of a request that answers nothing.
/// </summary>
public readonly record struct Unit
{
    public static readonly Unit Value = default;
}
