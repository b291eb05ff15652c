/*
 * Keeps the current licence status in memory and derives it from passes returned by a validation
 * service, each decoded by LicensePassVerifier against this machine's hardware id. Startup goes
 * through CheckOnStartupAsync. It either trusts a stored paid pass, renews it through RenewAsync,
 * or, when no key is saved, falls back to CheckTrialAsync. ActivateAsync, TryRenewAsync and
 * StartTrialAsync each generate a fresh nonce and accept only a pass echoing it. They then persist
 * the raw pass through the settings service and replace _current. Trial expiry lives separately in
 * _trialDeadlineTicks, which Current and TrialTimeLeft read on each access.
 */
using System;
using System.Threading.Tasks;
using DRANOTRA.Core.Interfaces;
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Services
{
    // ===========================================================================
    // Licence service — paid keys and trials. Every answer from the server carries
    // a signed pass bound to this machine's hardware id and to the nonce sent with
    // the request; only a pass that checks out is stored and trusted.
    // ===========================================================================
    public class LicenseService : ILicenseService
    {
        private readonly ISettingsService _settingsService;
        private readonly ILicenseValidationService _validationService;
        private readonly IHardwareIdService _hardwareIdService;

        // Trial deadline on the monotonic clock, so moving the system clock can't stretch it.
        private long _trialDeadlineTicks;

        private static string UncheckedAnswer => CoreText.Get("CORE_RespostaNaoConferida");

        /// <summary>
        /// Starts as NotActivated until one of the async checks replaces it; status changes swap in
        /// a new object rather than editing this one.
        /// </summary>
        private LicenseStatusInfo _current = new LicenseStatusInfo { Status = LicenseStatus.NotActivated };

        public LicenseService(ISettingsService settingsService, ILicenseValidationService validationService, IHardwareIdService hardwareIdService)
        {
            _settingsService = settingsService;
            _validationService = validationService;
            _hardwareIdService = hardwareIdService;
        }

        public LicenseStatusInfo Current
        {
            get
            {
                // Expiry is applied lazily. Reading Current after the deadline turns Trial into
                // TrialExpired and keeps the earlier TrialEndsAt, so no timer is needed.
                if (_current.Status == LicenseStatus.Trial && TrialTimeLeft <= TimeSpan.Zero)
                    _current = Info(LicenseStatus.TrialExpired, false, _current.TrialEndsAt);
                return _current;
            }
        }

        public TimeSpan TrialTimeLeft
        {
            get
            {
                if (_current.Status != LicenseStatus.Trial) return TimeSpan.Zero;
                // TickCount64 counts milliseconds since boot. For example, a deadline set
                // 3,600,000 ms ahead and read 600,000 ms later gives 50 minutes. The result is
                // clamped at zero so an overdue trial never returns a negative span.
                return TimeSpan.FromMilliseconds(Math.Max(0L, _trialDeadlineTicks - Environment.TickCount64));
            }
        }

        public string GetHardwareId() => _hardwareIdService.GetHardwareId();

        // With a key: a stored pass that is still in its active window answers at once;
        // otherwise the server is asked. Without a key the trial state is checked.
        public async Task<LicenseStatusInfo> CheckOnStartupAsync()
        {
            var settings = _settingsService.Load();
            var hw = GetHardwareId();
            // A null or blank key becomes empty, which sends control to the trial branch below.
            var key = settings.LicenseKey?.Trim() ?? "";
            var stored = LicensePassVerifier.Read(settings.LicensePass, hw);

            if (key.Length > 0)
            {
                // A stored pass counts only if it is a paid pass for exactly the saved key; a
                // trial pass or a pass for another key is ignored.
                var paid = stored != null && stored.Kind == "paid" && stored.LicenseKey == key ? stored : null;
                if (paid != null)
                {
                    _current = PaidInfo(paid);
                    // An Active pass skips the network entirely; a pass in grace or expired falls
                    // through to the server.
                    if (_current.Status == LicenseStatus.Active) return _current;
                }

                var (outcome, renewed) = await RenewAsync(key, hw);
                // If the server can't be reached or its pass fails the checks, a stored pass in
                // grace keeps its status, while an expired or missing one becomes NeedsInternet. A
                // rejection yields Expired, after RenewAsync has already cleared the saved pass.
                _current = outcome switch
                {
                    RenewOutcome.Renewed => PaidInfo(renewed!, true),
                    RenewOutcome.Offline => paid != null && _current.Status != LicenseStatus.Expired
                        ? _current
                        : Info(LicenseStatus.NeedsInternet),
                    _ => Info(LicenseStatus.Expired),
                };
                return _current;
            }

            return _current = await CheckTrialAsync(hw, stored);
        }

        private async Task<LicenseStatusInfo> CheckTrialAsync(string hardwareId, LicensePass? stored)
        {
            var nonce = LicensePassVerifier.NewNonce();
            var result = await _validationService.CheckTrialAsync(hardwareId, nonce);
            if (!result.Offline)
            {
                // "none" means the server holds no trial for this machine, so the saved pass is
                // wiped.
                if (result.Status == "none")
                {
                    SavePass("");
                    return Info(LicenseStatus.NotActivated);
                }
                var pass = ReadFreshPass(result.Pass, hardwareId, nonce, "trial");
                if (pass != null)
                {
                    SavePass(result.Pass);
                    return ApplyTrialPass(pass);
                }
            }
            // Reached when offline or when the answer's pass failed the checks. A previously
            // stored trial pass yields NeedsInternet marked as trial; otherwise the result is
            // NotActivated.
            return stored != null && stored.Kind == "trial"
                ? Info(LicenseStatus.NeedsInternet, true)
                : Info(LicenseStatus.NotActivated);
        }

        public async Task<LicenseValidationResult> ActivateAsync(string licenseKey)
        {
            licenseKey = licenseKey.Trim();
            var hardwareId = GetHardwareId();
            var nonce = LicensePassVerifier.NewNonce();
            var result = await _validationService.ValidateAsync(licenseKey, hardwareId, nonce);
            // A rejection is returned unchanged and leaves settings and _current untouched.
            if (!result.IsValid) return result;

            var pass = ReadFreshPass(result.Pass, hardwareId, nonce, "paid");
            // The key inside the pass must equal the trimmed key sent; a valid pass for a
            // different key is refused with UncheckedAnswer.
            if (pass == null || pass.LicenseKey != licenseKey)
            {
                result.IsValid = false;
                result.Message = UncheckedAnswer;
                return result;
            }

            var settings = _settingsService.Load();
            settings.LicenseKey = licenseKey;
            settings.LicensePass = result.Pass;
            // LastValidatedAt comes from the pass's IssuedAt rather than the local clock, the same
            // point PaidInfo measures the active window from.
            settings.LicenseLastValidatedAt = pass.IssuedAt;
            _settingsService.Save(settings);
            _current = PaidInfo(pass, true);
            return result;
        }

        public Task<bool> DeactivateDeviceAsync(string licenseKey, string hardwareId)
            => _validationService.DeactivateAsync(licenseKey, hardwareId);

        public async Task<bool> TryRenewAsync()
        {
            var key = _settingsService.Load().LicenseKey?.Trim() ?? "";
            if (key.Length == 0) return false;
            var (outcome, pass) = await RenewAsync(key, GetHardwareId());
            // Offline and rejected both return false; only a rejection has already cleared the
            // saved pass.
            if (outcome != RenewOutcome.Renewed) return false;
            _current = PaidInfo(pass!, true);
            return true;
        }

        public Task<TrialResult> RequestTrialCodeAsync(string email)
            => _validationService.RequestTrialCodeAsync(email.Trim(), GetHardwareId(), DeviceId());

        public async Task<TrialResult> StartTrialAsync(string email, string code)
        {
            var hardwareId = GetHardwareId();
            var nonce = LicensePassVerifier.NewNonce();
            var result = await _validationService.StartTrialAsync(email.Trim(), code.Trim(), hardwareId, DeviceId(), nonce);
            if (!result.Ok) return result;

            var pass = ReadFreshPass(result.Pass, hardwareId, nonce, "trial");
            if (pass == null)
            {
                result.Ok = false;
                result.Message = UncheckedAnswer;
                return result;
            }
            SavePass(result.Pass);
            _current = ApplyTrialPass(pass);
            return result;
        }

        // Offline also covers an answer whose pass doesn't check out: nothing is overwritten then.
        private async Task<(RenewOutcome, LicensePass?)> RenewAsync(string licenseKey, string hardwareId)
        {
            var nonce = LicensePassVerifier.NewNonce();
            var result = await _validationService.RevalidateAsync(licenseKey, hardwareId, nonce);
            // Offline leaves the saved pass as it was, so startup can still fall back on it.
            if (result.Offline) return (RenewOutcome.Offline, null);
            if (!result.IsValid)
            {
                // A refusal wipes the saved pass but keeps LicenseKey, so the next startup asks
                // the server again.
                SavePass("");
                return (RenewOutcome.Rejected, null);
            }

            var pass = ReadFreshPass(result.Pass, hardwareId, nonce, "paid");
            if (pass == null || pass.LicenseKey != licenseKey) return (RenewOutcome.Offline, null);

            var settings = _settingsService.Load();
            settings.LicensePass = result.Pass;
            settings.LicenseLastValidatedAt = pass.IssuedAt;
            _settingsService.Save(settings);
            return (RenewOutcome.Renewed, pass);
        }

        // A pass answering this very request: right kind and the nonce we just sent.
        private static LicensePass? ReadFreshPass(string pass, string hardwareId, string nonce, string kind)
        {
            var decoded = LicensePassVerifier.Read(pass, hardwareId);
            // A null from Read, a kind mismatch, or any nonce other than the one just generated
            // rejects the pass. A pass issued for an earlier request carries another nonce and is
            // refused.
            if (decoded == null || decoded.Kind != kind || decoded.Nonce != nonce) return null;
            return decoded;
        }

        private LicenseStatusInfo PaidInfo(LicensePass pass, bool justIssued = false)
        {
            var now = DateTime.UtcNow;
            LicenseStatus status;
            // A pass just received from the server is Active regardless of the clock. Otherwise,
            // take IssuedAt on day 0 and ExpiresAt on day 30. Day 3 is Active, day 10 is
            // GracePeriod, and day 30 or later is Expired. A clock more than 12 hours behind
            // IssuedAt is also Expired.
            if (justIssued)
                status = LicenseStatus.Active;
            else if (now < pass.IssuedAt - ClockTolerance || now >= pass.ExpiresAt)
                status = LicenseStatus.Expired;
            else
                status = now - pass.IssuedAt <= ActiveWindow ? LicenseStatus.Active : LicenseStatus.GracePeriod;

            var info = Info(status);
            info.LastValidatedAt = pass.IssuedAt;
            return info;
        }

        private LicenseStatusInfo ApplyTrialPass(LicensePass pass)
        {
            // The remaining time is the pass's own IssuedAt-to-ExpiresAt span, so the local wall
            // clock plays no part. For example, a pass issued 10:00 and expiring 12:00 gives a
            // two-hour deadline counted from this call.
            var left = pass.ExpiresAt - pass.IssuedAt;
            if (left <= TimeSpan.Zero)
                return Info(LicenseStatus.TrialExpired, false, DateTime.UtcNow);
            _trialDeadlineTicks = Environment.TickCount64 + (long)left.TotalMilliseconds;
            // TrialEndsAt is for display; expiry itself is decided by the tick deadline set just
            // above.
            return Info(LicenseStatus.Trial, false, DateTime.UtcNow + left);
        }

        private LicenseStatusInfo Info(LicenseStatus status, bool isTrial = false, DateTime? trialEndsAt = null)
        {
            var info = new LicenseStatusInfo
            {
                Status = status,
                HardwareId = GetHardwareId(),
                TrialEndsAt = trialEndsAt,
            };
            // Trial and TrialExpired always count as trial; isTrial marks other states, such as
            // NeedsInternet during a trial.
            info.IsTrial = isTrial || status == LicenseStatus.Trial || status == LicenseStatus.TrialExpired;
            return info;
        }

        private void SavePass(string pass)
        {
            var settings = _settingsService.Load();
            // Skipping an unchanged pass avoids rewriting settings on every check.
            if (settings.LicensePass == pass) return;
            settings.LicensePass = pass;
            _settingsService.Save(settings);
        }

        private static string DeviceId()
        {
            // Off Windows an empty device id is sent to the server.
            if (!OperatingSystem.IsWindows()) return "";
            return DeviceIdService.GetDeviceId();
        }

        /// <summary>
        /// Within seven days of IssuedAt a paid pass needs no network at startup; after that it is
        /// GracePeriod until ExpiresAt.
        /// </summary>
        private static readonly TimeSpan ActiveWindow = TimeSpan.FromDays(7);
        /// <summary>
        /// Lets the local clock run up to 12 hours behind the issue time before a pass is judged
        /// Expired.
        /// </summary>
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(12);

        private enum RenewOutcome
        {
            Renewed = 0,
            Offline = 1,
            Rejected = 2,
        }
    }
}
