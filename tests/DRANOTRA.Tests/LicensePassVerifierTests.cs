/*
 * Checks that LicensePassVerifier.Read returns null for text that is not a pass, for an empty
 * string, and for a well-formed pass whose signature was never made by signing, even though its
 * payload names this machine's hardware id and an expiry a day ahead.
 */
using System.Text;
using DRANOTRA.Core.Services;

namespace DRANOTRA.Tests;

public class LicensePassVerifierTests
{
    [Fact]
    public void RefusesGarbageAndUnsignedPasses()
    {
        var hardwareId = new HardwareIdService().GetHardwareId();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = Base64Url(Encoding.UTF8.GetBytes(
            $"{{\"v\":1,\"hw\":\"{hardwareId}\",\"k\":\"trial\",\"iat\":{now},\"exp\":{now + 86400},\"nonce\":\"n\"}}"));
        // A pass is the Base64Url payload and the Base64Url signature joined by a dot.
        var forged = payload + "." + Base64Url(new byte[64]);

        Assert.Null(LicensePassVerifier.Read("not-a-pass", hardwareId));
        Assert.Null(LicensePassVerifier.Read("", hardwareId));
        Assert.Null(LicensePassVerifier.Read(forged, hardwareId));
    }

    /// <summary>
    /// Base64Url is standard Base64 with the padding dropped and '+' and '/' replaced by '-' and
    /// '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
