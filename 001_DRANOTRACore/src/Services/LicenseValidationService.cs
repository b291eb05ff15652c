using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DRANOTRA.Core.Interfaces;
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// Client of the licensing server: every call is a JSON POST carrying its fields and the
    /// server language. A server that can't be reached, or doesn't answer in time, gives an
    /// Offline answer rather than an exception.
    /// </summary>
    public class LicenseValidationService : ILicenseValidationService
    {
        /// <summary>Placeholder for the vendor's server; DRANOTRA_LICENSE_URL overrides it.</summary>
        private const string DefaultServerUrl = "https://license.example/api/";

        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly Uri _serverUrl;

        public LicenseValidationService()
        {
            var url = Environment.GetEnvironmentVariable("DRANOTRA_LICENSE_URL") ?? DefaultServerUrl;
            _serverUrl = new Uri(url.EndsWith('/') ? url : url + "/");
        }

        private static string OfflineMessage => CoreText.Get("CORE_ServidorLicencaInacessivel");

        public async Task<LicenseValidationResult> ValidateAsync(string licenseKey, string hardwareId, string nonce)
            => await PostAsync<LicenseValidationResult>("validate", new { licenseKey, hardwareId, nonce })
               ?? new LicenseValidationResult { Offline = true, Message = OfflineMessage };

        public async Task<LicenseValidationResult> RevalidateAsync(string licenseKey, string hardwareId, string nonce)
            => await PostAsync<LicenseValidationResult>("revalidate", new { licenseKey, hardwareId, nonce })
               ?? new LicenseValidationResult { Offline = true, Message = OfflineMessage };

        // The server answers a deactivation with { "ok": true|false }, the Ok field of TrialResult.
        public async Task<bool> DeactivateAsync(string licenseKey, string hardwareId)
            => (await PostAsync<TrialResult>("deactivate", new { licenseKey, hardwareId }))?.Ok == true;

        public async Task<TrialResult> RequestTrialCodeAsync(string email, string hardwareId, string deviceId)
            => await PostAsync<TrialResult>("trial/request-code", new { email, hardwareId, deviceId })
               ?? new TrialResult { Offline = true, Message = OfflineMessage };

        public async Task<TrialResult> StartTrialAsync(string email, string code, string hardwareId, string deviceId, string nonce)
            => await PostAsync<TrialResult>("trial/start", new { email, code, hardwareId, deviceId, nonce })
               ?? new TrialResult { Offline = true, Message = OfflineMessage };

        public async Task<TrialResult> CheckTrialAsync(string hardwareId, string nonce)
            => await PostAsync<TrialResult>("trial/check", new { hardwareId, nonce })
               ?? new TrialResult { Offline = true, Message = OfflineMessage };

        /// <summary>
        /// Null when the server can't be reached, times out, answers a server error (5xx) or an
        /// unreadable body. A refusal sent with a 4xx status and a readable body is the server's answer.
        /// </summary>
        private async Task<T?> PostAsync<T>(string path, object fields) where T : class
        {
            var body = JsonSerializer.SerializeToNode(fields, JsonOptions)!.AsObject();
            body["language"] = CoreText.ServerLanguage;
            try
            {
                using var response = await HttpClient.PostAsJsonAsync(new Uri(_serverUrl, path), body, JsonOptions);
                if ((int)response.StatusCode >= 500) return null;
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                return null;
            }
        }
    }
}
