using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The tracking client's deployment file (CyveTorTrackerSettings.json).
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto? Paths { get; set; }

    public ClientSettingsServerDto? Server { get; set; }
}

public class ClientSettingsPathsDto
{
    public string? DataDir { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Username { get; set; }

    public string? AccessToken { get; set; }

    public string? Password { get; set; }
}

public static class DeploymentContentExtensions
{
    private const string Key = "deploymentContent";

    /// <summary>
    /// An empty file until one is saved.
    /// </summary>
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto>(Key) ?? new DeploymentFileDto();

    /// <summary>
    /// Replaces the whole stored file, so fields left out of the content are gone after the update.
    /// </summary>
    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto content) => updater.Update(Key, content);
}
