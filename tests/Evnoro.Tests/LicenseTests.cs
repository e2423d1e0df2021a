/*
 * Checks the offline behaviour of LicenseService. Without a key or a cache the check is unlicensed
 * and activation fails without writing a cache. With a cached licence only a fresh, unexpired
 * cache for this machine passes.
 */
using Evnoro.Services;

namespace Evnoro.Tests;

/// <summary>
/// The licence server is out of reach in every test (HTTPS goes to a closed port, see TestData).
/// </summary>
public class LicenseTests
{
    [Fact]
    public async Task WithoutKeyOrCacheTheProgramIsUnlicensedAndActivationFailsOffline()
    {
        // Starting with no cache file makes the result depend on the empty key alone.
        TestData.DeleteLicenseCache();

        var check = await LicenseService.CheckLicenseAsync("");
        var activation = await LicenseService.ActivateAsync("SOME-KEY");

        Assert.False(check.Ok);
        Assert.Equal("unlicensed", check.Status);
        Assert.False(activation.Ok);
        Assert.Null(LicenseService.LoadCache());
    }

    [Fact]
    public async Task OfflineCheckTrustsOnlyAFreshUnexpiredCacheOfThisMachine()
    {
        TestData.WriteLicenseCache();
        var fresh = await LicenseService.CheckLicenseAsync("");
        Assert.True(fresh.Ok);
        Assert.Equal("active", fresh.Status);

        // An expiry one day in the past gives status "expired".
        TestData.WriteLicenseCache(c => c.ExpiresAt = DateTime.UtcNow.AddDays(-1).ToString("o"));
        var expired = await LicenseService.CheckLicenseAsync("");
        Assert.False(expired.Ok);
        Assert.Equal("expired", expired.Status);

        // The cache was last verified eight days ago, which the offline check no longer accepts.
        TestData.WriteLicenseCache(c => c.LastVerified = DateTime.Now.AddDays(-8));
        Assert.False((await LicenseService.CheckLicenseAsync("")).Ok);

        // A cache written for a different machine id fails even when a key is given.
        TestData.WriteLicenseCache(c => c.HwId = "another machine");
        Assert.False((await LicenseService.CheckLicenseAsync("TEST-KEY-0001")).Ok);
    }
}
