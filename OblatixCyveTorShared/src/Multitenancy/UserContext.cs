using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Who the current request or background run acts for, and the settings scopes it reads.
/// <see cref="Current" /> flows with the async call; null outside any user's context.
/// </summary>
public record UserContext(SettingsScope[] SettingsScopes)
{
    public int? UserId { get; init; }

    private static readonly AsyncLocal<UserContext?> Ambient = new();

    public static UserContext? Current
    {
        get => Ambient.Value;
        set => Ambient.Value = value;
    }
}
