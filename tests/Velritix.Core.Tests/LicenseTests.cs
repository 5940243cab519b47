/*
 * Checks the licence paths that end before any network call: an unlicensed state, blank and short
 * codes, a key signed with a foreign P-256 key, and removal. The tests share the licence location
 * from AppPaths, so those that depend on it first remove or write the files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velritix.Core.Licensing;
using Velritix.Core.Models;
using Xunit;

namespace Velritix.Core.Tests;

/// <summary>No test here reaches the licence server: every input stops before the network.</summary>
public class LicenseTests
{
    [Fact]
    public void WithoutLicenceFileTheProgramIsLocked()
    {
        var service = new BrisadexLicenseService();
        // Clears any licence another test may have left at the shared location.
        service.RemoveLicense();
        var status = service.GetCurrentStatus();

        Assert.False(status.IsActivated);
        Assert.False(status.IsValid);
        Assert.Equal(LicenseEdition.Unlicensed, status.Edition);
        Assert.Equal(BrisadexLicenseService.GetMachineId(), status.MachineId);
    }

    [Fact]
    public async Task EmptyAndShortCodesAreRefusedOffline()
    {
        var service = new BrisadexLicenseService();
        Assert.Contains("geçerli bir lisans kodu", (await service.ActivateSmartAsync("  ")).StatusText);

        var shortCode = await service.ActivateSmartAsync("AB-12");
        Assert.False(shortCode.IsActivated);
        Assert.Contains("biçimi geçersiz", shortCode.StatusText);
    }

    [Fact]
    public async Task KeySignedByAnotherKeyIsRefusedForItsSignature()
    {
        var service = new BrisadexLicenseService();
        service.RemoveLicense();
        // A new P-256 key of the test's own, whose signature the service must not accept.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = new LicensePayload { Edition = "Lifetime", Owner = "Sahte", MachineId = BrisadexLicenseService.GetMachineId() };
        // A payload whose Base64 cannot be decoded once shifted by a few characters, so the key
        // reaches the signature check only when the whole "VELRITIX-" prefix is cut.
        while (JsonSerializer.Serialize(payload).Length % 3 != 0) payload.Owner += "x";
        string key = BrisadexLicenseService.SignLicensePayload(payload, forger.ExportECPrivateKeyPem());

        var status = await service.ActivateSmartAsync(key);

        Assert.False(status.IsActivated);
        Assert.Contains("imzası doğrulanamadı", status.StatusText);
        // Refusal leaves no licence file behind.
        Assert.False(File.Exists(AppPaths.LicensePath));
    }

    [Fact]
    public void RemoveLicenseDeletesBothFiles()
    {
        var service = new BrisadexLicenseService();
        string codeFile = Path.Combine(Path.GetDirectoryName(AppPaths.LicensePath)!, "license_code.dat");
        // A malformed key goes in the licence file and a code in the file beside it: the code is
        // read back, while the key does not make the status valid.
        File.WriteAllText(AppPaths.LicensePath, "VELRITIX-bozuk.anahtar", Encoding.UTF8);
        File.WriteAllText(codeFile, "VELRITIX-AAAA-BBBB", Encoding.UTF8);
        Assert.Equal("VELRITIX-AAAA-BBBB", service.GetStoredActivationCode());
        Assert.False(service.GetCurrentStatus().IsValid);

        service.RemoveLicense();

        Assert.False(File.Exists(AppPaths.LicensePath));
        // After removal the stored code reads as an empty string, not null.
        Assert.Equal(string.Empty, service.GetStoredActivationCode());
    }
}
