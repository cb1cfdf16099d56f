using System.Text;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// Section of the deployment file with the server the client publishes to.
/// </summary>
public class SettingsServer
{
    public string? Url { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public int? SyncInterval { get; set; }

    public bool? PublishScreenshots { get; set; }

    public ApproveTagsType? ApproveTagsType { get; set; }

    public SettingsServerTimelineDto[]? Timelines { get; set; }

    /// <summary>
    /// The form's option name ("suggest", "enforce").
    /// </summary>
    public static ApproveTagsType ApprovedTagTypeMapper(string option) => Enum.Parse<ApproveTagsType>(option, true);

    public static CyveTorSettingsServer CreateCyveTorSettingsServerFromJsonServer(SettingsServer? server) =>
        new()
        {
            Url = server?.Url,
            Username = server?.Username,
            Password = server?.Password,
            PublishScreenshots = server?.PublishScreenshots,
            ApproveTagsType = server?.ApproveTagsType,
            Timelines = server?.Timelines,
        };
}

public static class DeploymentFileExtensions
{
    private const string Key = "deploymentFile";

    public static JsonDeploymentFile? GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JsonDeploymentFile>(Key);

    public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile deploymentFile) => updater.Update(Key, deploymentFile);

    /// <summary>
    /// The client and database passwords as the client file holds them: Base64 of the UTF-8 text,
    /// encoded, not encrypted.
    /// </summary>
    public static void EncodePasswords(this JsonDeploymentFile deploymentFile) =>
        ChangePasswords(deploymentFile, p => Convert.ToBase64String(Encoding.UTF8.GetBytes(p)));

    /// <summary>
    /// Decodes the stored passwords, or with <paramref name="clear" /> drops them, so that none goes
    /// back to the browser.
    /// </summary>
    public static void ResetEncodedPasswords(this JsonDeploymentFile deploymentFile, bool clear) =>
        ChangePasswords(deploymentFile, p => clear ? null : Encoding.UTF8.GetString(Convert.FromBase64String(p)));

    private static void ChangePasswords(JsonDeploymentFile deploymentFile, Func<string, string?> change)
    {
        if (deploymentFile.Server?.Password != null)
        {
            deploymentFile.Server.Password = change(deploymentFile.Server.Password);
        }

        if (deploymentFile.Database?.Password != null)
        {
            deploymentFile.Database.Password = change(deploymentFile.Database.Password);
        }
    }
}
