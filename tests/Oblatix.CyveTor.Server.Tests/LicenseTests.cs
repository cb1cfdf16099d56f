using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class LicenseTests
{
    [Fact]
    public async Task NoKeyIsValidAndATrialGrantsNoUsers()
    {
        await using var server = await RunningServer.StartAsync();
        var services = server.App.Services;
        var reader = services.GetRequiredService<LicenseReader>();

        // This name and key are not a valid license here.
        Assert.Null(services.GetRequiredService<LicenseDataProvider>().GetValidLicenseOrNull("Example Ltd", "ABCD-1234"));
        await services.GetRequiredService<LicenseWriter>().ReplaceLicenseKeysAsync(LicenseKeys.Create("Example Ltd", "ABCD-1234"), default);
        // Storing the keys does not make them valid, so the reader still finds no license.
        Assert.Null(reader.Read());

        await services.GetRequiredService<ILicenseUpdater>().UpdateLicenseAsync(LicenseInfo.Trial);
        Assert.Equal(LicenseTypeEnum.Trial, reader.Read()!.Info.LicenseType);
        // A trial license gives neither a user license nor an active license.
        Assert.Null(reader.GetUserLicense());
        Assert.Null(services.GetRequiredService<ILicenseHandler>().GetActiveLicense());
    }

    [Fact]
    public async Task LicenseApiFindsEveryKeyInvalidAndNeedsEditSettings()
    {
        await using (var userServer = await RunningServer.StartAsync())
        {
            await userServer.AddUserAsync("ann@example.com");
            var user = userServer.SignIn("ann@example.com", "user-pw");
            // A plain user gets no error message from the check, but is refused when setting a
            // license.
            Assert.Null((await user.GetFromJsonAsync<LicenseCheckView>("ui-api/license/check?licenseName=Example&licenseKey=ABCD"))!.ErrorMessage);
            Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
        }

        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        // No content is returned while no license is set.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);
        // The same key that gave a plain user no message is reported as Invalid to the
        // administrator.
        Assert.Equal("Invalid", (await admin.GetFromJsonAsync<LicenseCheckView>("ui-api/license/check?licenseName=Example&licenseKey=ABCD"))!.ErrorMessage);

        (await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        Assert.Equal("trial", (await admin.GetFromJsonAsync<Dictionary<string, object>>("ui-api/license"))!["licenseType"].ToString());
    }

    [Fact]
    public async Task ClientLicenseIsWrittenIntoTheClientSettings()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();

        (await admin.PostAsJsonAsync("ui-api/clientSettings/license", new { licenseKey = "ABCD" })).EnsureSuccessStatusCode();

        var settings = server.App.Services.GetRequiredService<GlobalAppSettings>().GetSnapshotForGlobalScope().GetClientSettings();
        // Posting only a key is enough for Licensing to be set in the global client settings.
        Assert.NotNull(settings.DeserializeGlobal().Licensing);
    }

    private record LicenseCheckView(string? ErrorMessage);
}
