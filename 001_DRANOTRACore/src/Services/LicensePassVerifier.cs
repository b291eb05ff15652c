using System.Security.Cryptography;
using System.Text.Json;
using DRANOTRA.Core.MaxBridge;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// The claims of a pass that checked out: kind ("paid" or "trial"), the key it was issued
    /// for, the nonce of the request it answers, and its issue and expiry times (UTC).
    /// </summary>
    public class LicensePass
    {
        public string Kind { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public string Nonce { get; set; } = "";
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    public static class LicensePassVerifier
    {
        /// <summary>
        /// The pass only when BridgeContext verifies its signature and claims for this hardware id;
        /// null for anything else.
        /// </summary>
        public static LicensePass? Read(string? pass, string hardwareId)
        {
            try
            {
                var token = pass ?? "";
                var dot = token.IndexOf('.');
                if (dot <= 0)
                    return null;
                using var payload = JsonDocument.Parse(BridgeContext.Decode(token[..dot]));
                var claims = payload.RootElement;
                var key = claims.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                if (!BridgeContext.Verify(token, key, hardwareId))
                    return null;

                return new LicensePass
                {
                    Kind = claims.GetProperty("k").GetString() ?? "",
                    LicenseKey = key,
                    Nonce = claims.TryGetProperty("nonce", out var n) ? n.GetString() ?? "" : "",
                    IssuedAt = DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("iat").GetInt64()).UtcDateTime,
                    ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("exp").GetInt64()).UtcDateTime
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A fresh random nonce (32 hex digits) for one request.</summary>
        public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }
}
