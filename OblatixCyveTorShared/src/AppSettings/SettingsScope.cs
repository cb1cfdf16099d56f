namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// One layer of settings: the global one, or a user's ("User", id) laid over it.
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");

    public string Key => Id.Length == 0 ? Type : Type + "/" + Id;
}
