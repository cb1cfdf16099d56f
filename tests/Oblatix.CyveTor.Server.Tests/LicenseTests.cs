using Microsoft.Extensions.DependencyInjection;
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

        Assert.Null(services.GetRequiredService<LicenseDataProvider>().GetValidLicenseOrNull("Example Ltd", "ABCD-1234"));
        await services.GetRequiredService<LicenseWriter>().ReplaceLicenseKeysAsync(LicenseKeys.Create("Example Ltd", "ABCD-1234"), default);
        Assert.Null(reader.Read());

        await services.GetRequiredService<ILicenseUpdater>().UpdateLicenseAsync(LicenseInfo.Trial);
        Assert.Equal(LicenseTypeEnum.Trial, reader.Read()!.Info.LicenseType);
        Assert.Null(reader.GetUserLicense());
        Assert.Null(services.GetRequiredService<ILicenseHandler>().GetActiveLicense());
    }
}
