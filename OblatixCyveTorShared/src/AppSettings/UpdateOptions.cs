namespace Oblatix.CyveTor.Shared.AppSettings;

[Flags]
public enum UpdateOptions
{
    None = 0,

    /// <summary>
    /// A null value removes the key instead of storing null.
    /// </summary>
    RemoveIfNull = 1,

    /// <summary>
    /// An object value is merged into the stored object instead of replacing it.
    /// </summary>
    Partial = 2,
}
