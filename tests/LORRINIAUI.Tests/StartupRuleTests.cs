using LORRINIA.UI.Services;

namespace LORRINIAUI.Tests;

public class AntiRansomwareSettingTests
{
    /// <summary>What the next start of the program builds: a fresh service reading the saved settings.</summary>
    private static AntiRansomwareService AfterRestart()
    {
        ConfigurationService.Instance.Load();
        return (AntiRansomwareService)Activator.CreateInstance(typeof(AntiRansomwareService), nonPublic: true)!;
    }

    [Fact]
    public void OnOffSwitch_SurvivesRestart_WhateverTheRealtimeProtectionFlag()
    {
        ConfigurationService.Instance.UpdateRealtimeProtection(true, false, new List<string>());
        AntiRansomwareService.Instance.IsEnabled = false;
        Assert.False(AfterRestart().IsEnabled);

        ConfigurationService.Instance.UpdateRealtimeProtection(false, false, new List<string>());
        AntiRansomwareService.Instance.IsEnabled = true;
        Assert.True(AfterRestart().IsEnabled);
    }
}

public class TrialStateTests
{
    private const string Key = "ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2";

    [Fact]
    public async Task ExpiredTrial_IsGraceForThreeDays_ThenFullyExpired_AndNeverLicensed()
    {
        using var server = new RefusingLicenseServer();
        var license = LicenseService.Instance;
        license.ServerUrl = server.Url;

        server.Answer(isTrial: true, DateTime.UtcNow.AddDays(-2.5));
        var reply = await license.ValidateOnlineAsync(Key);
        Assert.False(reply.Valid);
        Assert.True(license.IsInTrialGrace);
        Assert.False(license.IsTrialFullyExpired);
        Assert.Equal(1, license.TrialGraceDaysRemaining);
        Assert.False(license.IsLicensed);

        server.Answer(isTrial: true, DateTime.UtcNow.AddDays(-4));
        await license.ValidateOnlineAsync(Key);
        Assert.False(license.IsInTrialGrace);
        Assert.True(license.IsTrialFullyExpired);
        Assert.Equal(0, license.TrialGraceDaysRemaining);
        Assert.False(license.IsLicensed);
    }

    [Fact]
    public async Task RunningTrialOrExpiredPaidLicence_IsNeitherGraceNorExpiredTrial()
    {
        using var server = new RefusingLicenseServer();
        var license = LicenseService.Instance;
        license.ServerUrl = server.Url;

        server.Answer(isTrial: true, DateTime.UtcNow.AddDays(5));
        await license.ValidateOnlineAsync(Key);
        Assert.False(license.IsInTrialGrace || license.IsTrialFullyExpired);

        server.Answer(isTrial: false, DateTime.UtcNow.AddDays(-2));
        await license.ValidateOnlineAsync(Key);
        Assert.False(license.IsInTrialGrace || license.IsTrialFullyExpired);
        Assert.False(license.IsLicensed);
    }

    [Fact]
    public async Task UnreachableServer_KeepsThePreviousState()
    {
        using var server = new RefusingLicenseServer();
        var license = LicenseService.Instance;
        license.ServerUrl = server.Url;
        server.Answer(isTrial: true, DateTime.UtcNow.AddDays(-1));
        await license.ValidateOnlineAsync(Key);

        server.Dispose();
        var reply = await license.ValidateOnlineAsync(Key);

        Assert.False(reply.Valid);
        Assert.StartsWith("No se pudo conectar al servidor de licencias", reply.Message);
        Assert.True(license.IsInTrialGrace);
    }
}
