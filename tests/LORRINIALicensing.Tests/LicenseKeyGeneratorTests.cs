/*
 * Checks the licence key generator end to end: a generated key has the expected grouped shape,
 * validates only under the secret that made it, and still validates after dashes are dropped and
 * letters lowercased.
 */
using LORRINIA.Licensing;

namespace LORRINIALicensing.Tests;

public class LicenseKeyGeneratorTests
{
    // The test's own secret: keys made here are never valid for the program's licence server.
    private const string Secret = "secreto-de-prueba";

    [Fact]
    public void GeneratedKey_IsValidOnlyUnderItsSecret_WhateverItsCaseAndDashes()
    {
        var key = LicenseKeyGenerator.Generate(Secret);
        var typed = key.Replace("-", "").ToLowerInvariant();

        // Five groups of five characters, from an alphabet that leaves out I, O, 0 and 1, joined
        // by four dashes.
        Assert.Matches("^([A-HJ-NP-Z2-9]{5}-){4}[A-HJ-NP-Z2-9]{5}$", key);
        Assert.True(LicenseKeyGenerator.IsFormatValid(key, Secret));
        Assert.False(LicenseKeyGenerator.IsFormatValid(key, "otro-secreto"));
        Assert.True(LicenseKeyGenerator.IsFormatValid(typed, Secret));
        Assert.Equal(key, LicenseKeyGenerator.Normalize(typed));
        Assert.False(LicenseKeyGenerator.IsFormatValid("", Secret));
    }
}
