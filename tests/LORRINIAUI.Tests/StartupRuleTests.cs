/*
 * Tests two startup rules of the UI services. The anti-ransomware on/off switch is read back from
 * the saved settings independently of the realtime protection flag. LicenseService derives trial
 * grace and full expiry from a refused online validation, served by RefusingLicenseServer with a
 * chosen trial flag and expiry date.
 */
using LORRINIA.UI.Services;

namespace LORRINIAUI.Tests;

public class AntiRansomwareSettingTests
{
    /// <summary>What the next start of the program builds: a fresh service reading the saved settings.</summary>
    private static AntiRansomwareService AfterRestart()
    {
        ConfigurationService.Instance.Load();
        // nonPublic: true calls the non-public constructor, which gives a second instance beside
        // Instance that reads the settings just loaded.
        return (AntiRansomwareService)Activator.CreateInstance(typeof(AntiRansomwareService), nonPublic: true)!;
    }

    [Fact]
    public void OnOffSwitch_SurvivesRestart_WhateverTheRealtimeProtectionFlag()
    {
        // The realtime flag is set opposite to the switch each time, so the restored value must
        // come from the switch's own saved setting.
        ConfigurationService.Instance.UpdateRealtimeProtection(true, false, new List<string>());
        AntiRansomwareService.Instance.IsEnabled = false;
        Assert.False(AfterRestart().IsEnabled);

        ConfigurationService.Instance.UpdateRealtimeProtection(false, false, new List<string>());
        AntiRansomwareService.Instance.IsEnabled = true;
        Assert.True(AfterRestart().IsEnabled);
    }
}

public class TrialStateTests : IDisposable
{
    private const string Key = "ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2";
    private readonly RefusingLicenseServer _server = new();
    private readonly LicenseService _license = LicenseService.Instance;

    /// <summary>
    /// Points the shared LicenseService at this test's server, which is new for each test class
    /// instance.
    /// </summary>
    public TrialStateTests() => _license.ServerUrl = _server.Url;

    /// <summary>The server refuses the key and reports this trial flag and expiry.</summary>
    private async Task<LORRINIA.Licensing.LicenseValidateResponse> RefusedAsync(bool isTrial, double expiredDaysAgo)
    {
        _server.Answer(isTrial, DateTime.UtcNow.AddDays(-expiredDaysAgo));
        return await _license.ValidateOnlineAsync(Key);
    }

    [Fact]
    public async Task ExpiredTrial_IsGraceForThreeDays_ThenFullyExpired_AndNeverLicensed()
    {
        // Expiry 2.5 days ago, inside the three-day grace, leaves half a day, which the test
        // expects to read as 1. At 4 days the grace is over.
        var reply = await RefusedAsync(isTrial: true, expiredDaysAgo: 2.5);
        Assert.False(reply.Valid);
        Assert.True(_license.IsInTrialGrace);
        Assert.False(_license.IsTrialFullyExpired);
        Assert.Equal(1, _license.TrialGraceDaysRemaining);
        Assert.False(_license.IsLicensed);

        await RefusedAsync(isTrial: true, expiredDaysAgo: 4);
        Assert.False(_license.IsInTrialGrace);
        Assert.True(_license.IsTrialFullyExpired);
        Assert.Equal(0, _license.TrialGraceDaysRemaining);
        Assert.False(_license.IsLicensed);
    }

    [Fact]
    public async Task RunningTrialOrExpiredPaidLicence_IsNeitherGraceNorExpiredTrial()
    {
        // A negative value puts the expiry five days ahead, so the trial is still running.
        await RefusedAsync(isTrial: true, expiredDaysAgo: -5);
        Assert.False(_license.IsInTrialGrace || _license.IsTrialFullyExpired);

        await RefusedAsync(isTrial: false, expiredDaysAgo: 2);
        Assert.False(_license.IsInTrialGrace || _license.IsTrialFullyExpired);
        Assert.False(_license.IsLicensed);
    }

    [Fact]
    public async Task UnreachableServer_KeepsThePreviousState()
    {
        await RefusedAsync(isTrial: true, expiredDaysAgo: 1);

        // With the listener closed the request fails, and the grace state from the earlier refusal
        // must stay.
        _server.Dispose();
        var reply = await _license.ValidateOnlineAsync(Key);

        Assert.False(reply.Valid);
        Assert.StartsWith("No se pudo conectar al servidor de licencias", reply.Message);
        Assert.True(_license.IsInTrialGrace);
    }

    public void Dispose() => _server.Dispose();
}
