/*
 * Lets bridge operations run only with a valid signed license pass. EnsureReady reuses a
 * successful check for 60 seconds of TickCount64 time. Otherwise Check loads the stored pass,
 * license key and hardware id, and Verify checks the token's ECDSA signature over its base64url
 * payload before reading the JSON claims. Every failure or exception inside Check and Verify
 * becomes false, and only EnsureReady throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DRANOTRA.Core.Services;

namespace DRANOTRA.Core.MaxBridge;

// O licensing-server assina cada Pass com a chave privada do vendor (ECDSA P-256).
// A chave publica correspondente fica aqui, em hex com os caracteres em ordem invertida.
internal static class BridgeContext
{
    const string Material =
        "06F5110629630029AE0B5D469094D0B7F9C6587A6CE5F10806A1906C2EDB291A8B4C799A27C1A732A7FCA701FC548F6FC5845602B6FE9F46789466BDD015387E40002430701030D3EC8468A280601020D3EC8468A2706031039503";
    /// <summary>
    /// Added to exp, so a pass is still accepted for up to 43200 seconds after its exp.
    /// </summary>
    const long SlackSeconds = 12 * 3600;   // tolera relogio desacertado
    /// <summary>
    /// TickCount64 deadline for reusing the last success. It starts at 0, so the first call always
    /// runs Check, and it is read and written through Interlocked.
    /// </summary>
    static long _okUntilTicks;

    internal static void EnsureReady()
    {
        if (Environment.TickCount64 < Interlocked.Read(ref _okUntilTicks))
            return;
        if (!Check())
            throw new InvalidOperationException(Localization.CoreText.Get("CORE_LicencaNaoConfirmada"));
        // Set only after a success, so while verification fails every call runs Check again.
        Interlocked.Exchange(ref _okUntilTicks, Environment.TickCount64 + 60_000);
    }

    static bool Check()
    {
        // Off Windows this always returns false, so EnsureReady always throws there.
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            var settings = new SettingsService().Load();
            return Verify(settings.LicensePass ?? "", settings.LicenseKey ?? "",
                          new HardwareIdService().GetHardwareId());
        }
        catch
        {
            return false;
        }
    }

    internal static bool Verify(string token, string licenseKey, string hardwareId)
    {
        try
        {
            var dot = token.IndexOf('.');
            // The token must be exactly "payload.signature" with a non-empty payload; a leading
            // dot or a second dot rejects it.
            if (dot <= 0 || dot != token.LastIndexOf('.'))
                return false;
            var payloadB64 = token[..dot];
            var signature = Decode(token[(dot + 1)..]);
            // The IEEE P1363 form is r followed by s, 32 bytes each for P-256, which gives 64.
            if (signature.Length != 64)
                return false;

            using var ecdsa = ECDsa.Create();
            // The constant's characters are reversed and then hex-decoded into
            // SubjectPublicKeyInfo bytes.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromHexString(new string(Material.Reverse().ToArray())), out _);
            // The signature covers the ASCII bytes of the base64url payload text, not the decoded
            // JSON.
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(payloadB64), signature,
                                  HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;

            using var payload = JsonDocument.Parse(Decode(payloadB64));
            var claims = payload.RootElement;
            // A missing claim makes GetProperty throw, and the catch below turns that into false.
            if (claims.GetProperty("v").GetInt32() != 1 || claims.GetProperty("hw").GetString() != hardwareId)
                return false;

            var iat = claims.GetProperty("iat").GetInt64();
            var exp = claims.GetProperty("exp").GetInt64();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // For "paid" the key claim must equal the trimmed license key, and for "trial" exp
            // must exceed iat. Both also need now < exp + slack, so with exp=1000 the pass is
            // accepted while now < 44200.
            return claims.GetProperty("k").GetString() switch
            {
                "paid" => claims.TryGetProperty("key", out var key) && key.GetString() == licenseKey.Trim()
                          && now < exp + SlackSeconds,
                "trial" => exp > iat && now < exp + SlackSeconds,
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    internal static byte[] Decode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: a length of 10 gets (4-2)%4=2 '=' characters, and a
        // length of 12 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
