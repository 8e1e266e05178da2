/*
 * Handles sign-in and licensing for the admin side. EmployeeRecord holds one employee's permission
 * flags and a salted PBKDF2 password string. LoginForm searches a supplied list of records for an
 * active one whose user name and password match, then closes with OK and exposes the match through
 * Employee. LicenseManager reads and writes the license fields on AdminStore.Settings and saves
 * through the store after each change. CheckOnlineAsync posts a validate request carrying a fresh
 * nonce, verifies the RSA-signed lease that comes back and stores it; CanWorkOffline later
 * re-verifies that stored lease against this machine and its date limits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CafeControl.Admin
{
    /// <summary>
    /// Permission defaults split in two: starting and stopping sessions, lock/unlock and sending
    /// messages start true for a new record, while shutdown, viewing, reports, rates, settings,
    /// employees and license start false.
    /// </summary>
    public sealed class EmployeeRecord
    {
        public bool IsAdmin { get; set; }
        public string UserName { get; set; } = "";
        /// <summary>
        /// Holds the string produced by HashPassword, not the typed password; PasswordMatches
        /// rejects anything not in that four-part form, so a plain-text value stored here never
        /// matches.
        /// </summary>
        public string Password { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool Active { get; set; } = true;
        public bool CanStartSessions { get; set; } = true;
        public bool CanStopSessions { get; set; } = true;
        public bool CanLockUnlock { get; set; } = true;
        public bool CanSendMessages { get; set; } = true;
        public bool CanShutdownRestart { get; set; }
        public bool CanViewSessions { get; set; }
        public bool CanViewReports { get; set; }
        public bool CanExportReports { get; set; }
        public bool CanChangeRate { get; set; }
        public bool CanManageSettings { get; set; }
        public bool CanManageEmployees { get; set; }
        public bool CanManageLicense { get; set; }

        /// <summary>
        /// Passwords are kept as "pbkdf2$iterations$salt$hash" (PBKDF2 with SHA-256), never as plain
        /// text.
        /// </summary>
        public static string HashPassword(string password, byte[]? salt = null, int iterations = 100_000)
        {
            // A null salt means a new hash, so 16 fresh random bytes are drawn; PasswordMatches
            // passes the stored salt instead to reproduce an existing hash.
            salt ??= RandomNumberGenerator.GetBytes(16);
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            // With default arguments the result is "pbkdf2$100000$", then 24 base64 characters for
            // the 16-byte salt, "$", and 44 base64 characters for the 32-byte derived key.
            return $"pbkdf2${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(pbkdf2.GetBytes(32))}";
        }

        /// <summary>
        /// Re-derives the hash from the candidate password using the stored salt and iteration
        /// count, then compares the two full strings. A value that is not exactly four
        /// '$'-separated parts, has another prefix or has a non-numeric count returns false without
        /// hashing.
        /// </summary>
        public bool PasswordMatches(string password)
        {
            var parts = Password.Split('$');
            return parts.Length == 4 && parts[0] == "pbkdf2" && int.TryParse(parts[1], out var iterations)
                && HashPassword(password, Convert.FromBase64String(parts[2]), iterations) == Password;
        }
    }

    public sealed class LoginForm : Form
    {
        /// <summary>
        /// Searched on every login attempt; the form keeps the caller's list rather than a
        /// snapshot.
        /// </summary>
        private readonly IReadOnlyList<EmployeeRecord> _employees;
        private readonly UiText _t;
        private readonly string _appName;
        private readonly TextBox _user = new();
        private readonly TextBox _pass = new();
        private readonly Label _message = new();

        public LoginForm(IReadOnlyList<EmployeeRecord> employees, UiText text, string appName = "cafe control - التحكم بالكافي")
        {
            _employees = employees;
            _t = text;
            // A blank or whitespace name passed in falls back to the same default title as the
            // parameter.
            _appName = string.IsNullOrWhiteSpace(appName) ? "cafe control - التحكم بالكافي" : appName;
            Text = _t.LoginTitle;
            Width = 560;
            Height = 500;
            MinimumSize = new Size(560, 500);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(243, 246, 250);
            Font = new Font("Segoe UI", 9.5f);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            // Arabic text mirrors the whole form, and the labels below switch their alignment to
            // match.
            RightToLeft = _t.IsArabic ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = _t.IsArabic;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                RowCount = 2,
                ColumnCount = 1,
                BackColor = BackColor
            };
            // A fixed 96-pixel header row; the card row takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var hero = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(17, 24, 39),
                Padding = new Padding(18)
            };
            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 38,
                Text = _appName,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 18f),
                TextAlign = _t.IsArabic ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
            };
            var subtitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = _t.IsArabic ? "تسجيل دخول الإدارة" : "Administrator sign in",
                ForeColor = Color.FromArgb(209, 213, 219),
                Font = new Font("Segoe UI", 10f),
                TextAlign = _t.IsArabic ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
            };
            // Controls docked to Top are laid out with the last added first, so the title ends up
            // above the subtitle.
            hero.Controls.Add(subtitle);
            hero.Controls.Add(title);

            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(22),
                Margin = new Padding(0, 14, 0, 0),
                BorderStyle = BorderStyle.FixedSingle
            };

            // The six absolute rows sum to 220 pixels, which fits within this 232-pixel height.
            var fields = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 232,
                RowCount = 6,
                ColumnCount = 1,
                BackColor = Color.White
            };
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));

            // Prefills the first active employee's user name, or "admin" when none is active or
            // the list is empty.
            _user.Text = employees.FirstOrDefault(e => e.Active)?.UserName ?? "admin";
            _user.Dock = DockStyle.Fill;
            _user.BorderStyle = BorderStyle.FixedSingle;
            _user.Font = new Font("Segoe UI", 11f);
            _pass.UseSystemPasswordChar = true;
            _pass.Dock = DockStyle.Fill;
            _pass.BorderStyle = BorderStyle.FixedSingle;
            _pass.Font = new Font("Segoe UI", 11f);
            // Enter in the password box submits; SuppressKeyPress stops the key from being passed
            // on to the text box.
            _pass.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    TryLogin();
                    e.SuppressKeyPress = true;
                }
            };
            _message.Dock = DockStyle.Fill;
            _message.ForeColor = Color.FromArgb(185, 28, 28);
            _message.BackColor = Color.FromArgb(254, 242, 242);
            _message.TextAlign = ContentAlignment.MiddleCenter;
            // Hidden until the first failed attempt, so the error row stays blank at first.
            _message.Visible = false;

            var ok = new Button
            {
                Text = _t.Login,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10.5f),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 6, 0, 0)
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += (_, _) => TryLogin();
            // Enter pressed elsewhere on the form also triggers the login button.
            AcceptButton = ok;

            fields.Controls.Add(FieldLabel(_t.UserName), 0, 0);
            fields.Controls.Add(_user, 0, 1);
            fields.Controls.Add(FieldLabel(_t.Password), 0, 2);
            fields.Controls.Add(_pass, 0, 3);
            fields.Controls.Add(_message, 0, 4);
            fields.Controls.Add(ok, 0, 5);

            card.Controls.Add(fields);
            root.Controls.Add(hero, 0, 0);
            root.Controls.Add(card, 0, 1);
            Controls.Add(root);
        }

        /// <summary>
        /// Stays null until a successful match; callers should read it only after the dialog
        /// returns OK.
        /// </summary>
        public EmployeeRecord? Employee { get; private set; }

        private void TryLogin()
        {
            // User name matching ignores case, the password must hash to the stored value, and
            // inactive records are skipped. If two active records share a name, the first one in
            // list order whose password matches wins.
            var found = _employees.FirstOrDefault(e =>
                e.Active &&
                string.Equals(e.UserName, _user.Text, StringComparison.OrdinalIgnoreCase) &&
                e.PasswordMatches(_pass.Text));
            if (found != null)
            {
                Employee = found;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // On failure the form stays open and the password is selected so it can be retyped at
            // once.
            _message.Text = _t.InvalidLogin;
            _message.Visible = true;
            _pass.SelectAll();
            _pass.Focus();
        }

        private Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(55, 65, 81),
                Font = new Font("Segoe UI Semibold", 9.5f),
                TextAlign = _t.IsArabic ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
            };
        }
    }

    public sealed class LicenseManager
    {
        /// <summary>
        /// Number of days after a lease's IssuedAt during which it may still be used without a new
        /// online check.
        /// </summary>
        private const int MandatoryOnlineDays = 15;
        private const string PublicKeyPem = """
            -----BEGIN PUBLIC KEY-----
            MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwaJ2FVkx8WImCwRvIO9d
            S9Mw8GwswPBREZezdP48g0kAk+WbNAmDgxSp5Nj1lDNgTV7ACADVGjszTTuJW6iQ
            5Qix0TIyCRgmw0upvDT3OsYWc046d3Qtf+NiULfrg6OIWwOQa0ngrHX8dqpGQVzt
            10tEADgi+IgrjGQLqJ99uvkD9z/0zdHOX+RuvT5/7oFUlrakqG8La1jOAgtv+UdE
            DRqf0Hp8laSYswQoPuf/vgJXQn3CvbVjZDfiMoMypknvUtmgppsRx3veLmmyinCM
            eZCT2ragObM69cgmIF+JDO3wRd/H5BG4RcgHEXK8P4CZzPddOI2zBHZe+rcfEg+n
            XwIDAQAB
            -----END PUBLIC KEY-----
            """;
        /// <summary>
        /// One client shared by all instances; a request running past 12 seconds throws, and the
        /// callers below catch that.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        /// <summary>
        /// Web defaults make property-name matching case-insensitive; the JsonPropertyName
        /// attributes map the snake_case fields.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly AdminStore _store;

        public LicenseManager(AdminStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Recomputed on every read, so it follows the current machine and user name.
        /// </summary>
        public string MachineId => GetMachineId();
        /// <summary>
        /// Runs the full signature and date check each time it is read; Summary and the catch block
        /// in CheckOnlineAsync each read it again.
        /// </summary>
        public bool CanWorkOffline => TryReadValidStoredLease(out _);

        public string Summary
        {
            get
            {
                var s = _store.Settings;
                // Dates are shown in local time, and "-" stands for a value that was never set.
                var checkedAt = s.LastLicenseCheckAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "-";
                var until = s.LicenseValidUntil?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "-";
                var expires = s.LicenseExpiresAt?.LocalDateTime.ToString("yyyy-MM-dd") ?? "-";
                if (s.Language == "ar")
                {
                    var offlineState = CanWorkOffline ? "جاهز" : "يلزم اتصال";
                    return $"الترخيص: {TranslateStatus(s.LicenseStatus)} | الأجهزة: {s.LicensedDevices} | الفترة: {s.LicensePeriodId} | آخر فحص: {checkedAt} | صالح حتى: {until} | ينتهي: {expires} | {offlineState}";
                }

                var offline = CanWorkOffline ? "OK" : "ONLINE REQUIRED";
                return $"License: {s.LicenseStatus} | Devices: {s.LicensedDevices} | Period: {s.LicensePeriodId} | Last: {checkedAt} | Valid until: {until} | Expires: {expires} | {offline}";
            }
        }

        /// <summary>
        /// Only a response that is parsed, successful, marked ok, correctly signed and bound to
        /// this call's nonce replaces the stored lease. Every other outcome records a status
        /// string, saves, and returns false with a localized message.
        /// </summary>
        public async Task<(bool ok, string message)> CheckOnlineAsync(int activeDevices)
        {
            var settings = _store.Settings;
            if (string.IsNullOrWhiteSpace(settings.LicenseEndpoint) || string.IsNullOrWhiteSpace(settings.LicenseKey))
            {
                settings.LicenseStatus = "Missing license";
                _store.Save();
                return (false, Localize("License endpoint or key is empty."));
            }

            try
            {
                // 24 random bytes become 48 hex characters. The signed lease must echo them back,
                // so a replayed response from an earlier request fails verification.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                var form = new Dictionary<string, string>
                {
                    ["action"] = "validate",
                    ["license_key"] = settings.LicenseKey.Trim(),
                    ["machine_id"] = MachineId,
                    ["nonce"] = nonce,
                    ["app"] = "CafeControl",
                    ["version"] = "0.4.0",
                    ["active_devices"] = activeDevices.ToString()
                };
                // ConfigureAwait(true) resumes on the caller's context, so the settings changes
                // and Save calls below run there, for example on the UI thread.
                using var response = await Http.PostAsync(settings.LicenseEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(true);
                // The body is parsed before the status code is examined; a body that is not JSON
                // throws and ends up in the catch block.
                var r = await response.Content.ReadFromJsonAsync<LicenseResponse>(JsonOptions).ConfigureAwait(true);
                if (r is null)
                {
                    settings.LicenseStatus = "Invalid response";
                    _store.Save();
                    return (false, Localize("License server returned an invalid response."));
                }

                if (!response.IsSuccessStatusCode || !r.Ok)
                {
                    // The server's own message becomes both the stored status and the returned
                    // text, without localization.
                    settings.LicenseStatus = r.Message ?? "Rejected";
                    _store.Save();
                    return (false, settings.LicenseStatus);
                }

                if (!TryVerifyLease(r.Payload, r.Signature, nonce, out var lease, out var verifyError))
                {
                    settings.LicenseStatus = "Invalid signature";
                    _store.Save();
                    return (false, verifyError);
                }

                // Both the raw payload and the signature are stored, so TryReadValidStoredLease
                // can re-verify them later without the network.
                ApplyLease(r.Payload, r.Signature, lease);
                _store.Save();
                return (true, Summary);
            }
            catch (Exception ex)
            {
                // Any exception, such as a timeout, DNS error or bad JSON, falls back to the
                // stored lease: success with the summary if it is still valid offline, otherwise
                // failure with the exception text.
                settings.LicenseStatus = CanWorkOffline ? "Signed offline lease" : "Online required";
                _store.Save();
                return (CanWorkOffline, CanWorkOffline ? Summary : Localize("Online check failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Reports whether an ad opened or failed on a device. Only an explicit rejection from the
        /// server changes the stored status; a missing configuration, a null body or an exception
        /// leaves the settings untouched.
        /// </summary>
        public async Task<(bool ok, string message)> ReportAdEventAsync(string deviceId, bool opened)
        {
            var settings = _store.Settings;
            if (string.IsNullOrWhiteSpace(settings.LicenseEndpoint) || string.IsNullOrWhiteSpace(settings.LicenseKey))
            {
                return (false, Localize("License endpoint or key is empty."));
            }

            try
            {
                var form = new Dictionary<string, string>
                {
                    ["action"] = "ad_event",
                    ["license_key"] = settings.LicenseKey.Trim(),
                    ["machine_id"] = MachineId,
                    ["device_id"] = deviceId,
                    ["event"] = opened ? "opened" : "failed"
                };
                using var response = await Http.PostAsync(settings.LicenseEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(true);
                var r = await response.Content.ReadFromJsonAsync<AdEventResponse>(JsonOptions).ConfigureAwait(true);
                if (r is null)
                {
                    return (false, Localize("Invalid ad event response."));
                }

                if (!r.Ok)
                {
                    settings.LicenseStatus = r.Message ?? "Ad event rejected";
                    _store.Save();
                }

                return (r.Ok, r.Message ?? Localize("Ad event reported."));
            }
            catch (Exception ex)
            {
                return (false, Localize("Ad event report failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Translates by exact English text, so a message reworded at its call site without a
        /// matching case here is returned in English.
        /// </summary>
        private string Localize(string message)
        {
            if (_store.Settings.Language != "ar")
            {
                return message;
            }

            return message switch
            {
                "License endpoint or key is empty." => "رابط الترخيص أو مفتاح الترخيص فارغ.",
                "License server returned an invalid response." => "سيرفر الترخيص أرجع رداً غير صالح.",
                "Invalid ad event response." => "رد حالة الإعلان غير صالح.",
                "Ad event reported." => "تم إرسال حالة الإعلان.",
                _ when message.StartsWith("Online check failed:", StringComparison.Ordinal) => "فشل فحص الترخيص عبر الإنترنت: " + message["Online check failed:".Length..].Trim(),
                _ when message.StartsWith("Ad event report failed:", StringComparison.Ordinal) => "فشل إرسال حالة الإعلان: " + message["Ad event report failed:".Length..].Trim(),
                _ => message
            };
        }

        /// <summary>
        /// Used only by Summary; statuses taken from server messages have no case here and pass
        /// through unchanged.
        /// </summary>
        private static string TranslateStatus(string status)
        {
            return status switch
            {
                "Missing license" => "ترخيص غير مكتمل",
                "Invalid response" => "رد غير صالح",
                "Invalid signature" => "توقيع غير صالح",
                "Signed offline lease" => "ترخيص أوفلاين موقع",
                "Online required" => "يلزم اتصال",
                "Signed active" => "فعال وموقع",
                _ => status
            };
        }

        /// <summary>
        /// Checks run in order: both strings present, signature and rolling hash, same machine,
        /// ValidUntil not passed, the online window not passed, ExpiresAt not before today, and at
        /// least one device. The first failure returns false.
        /// </summary>
        private bool TryReadValidStoredLease(out LicenseLease lease)
        {
            lease = new LicenseLease();
            var settings = _store.Settings;
            if (string.IsNullOrWhiteSpace(settings.SignedLicensePayload) || string.IsNullOrWhiteSpace(settings.SignedLicenseSignature))
            {
                return false;
            }

            // A null nonce skips the nonce comparison, because a stored lease carries the nonce of
            // an earlier request.
            if (!TryVerifyLease(settings.SignedLicensePayload, settings.SignedLicenseSignature, null, out lease, out _))
            {
                return false;
            }

            if (lease.MachineId != MachineId)
            {
                return false;
            }

            var now = DateTimeOffset.Now;
            if (lease.ValidUntil < now)
            {
                return false;
            }

            // For example, a lease issued on day 0 with ValidUntil on day 30 stops working offline
            // after day 15, even though ValidUntil has not yet passed.
            if (lease.IssuedAt.AddDays(MandatoryOnlineDays) < now)
            {
                return false;
            }

            // now.Date is the start of the local day, so a lease whose ExpiresAt falls at any time
            // today still passes, while one that ended yesterday fails.
            if (lease.ExpiresAt.HasValue && lease.ExpiresAt.Value < now.Date)
            {
                return false;
            }

            return lease.MaxDevices > 0;
        }

        /// <summary>
        /// Verifies the RSA signature over the raw payload bytes before parsing them, then checks
        /// the nonce when one is expected, then checks the rolling hash. Any exception, such as bad
        /// base64, PEM or JSON, becomes the error text with a false result.
        /// </summary>
        private static bool TryVerifyLease(string payloadBase64, string signatureBase64, string? expectedNonce, out LicenseLease lease, out string error)
        {
            lease = new LicenseLease();
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(payloadBase64) || string.IsNullOrWhiteSpace(signatureBase64))
                {
                    error = "Missing signed license payload.";
                    return false;
                }

                var payloadBytes = Convert.FromBase64String(payloadBase64);
                var signatureBytes = Convert.FromBase64String(signatureBase64);
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                // Checks PKCS#1 v1.5 padding with SHA-256 against the embedded public key.
                if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    error = "License signature is invalid.";
                    return false;
                }

                // A payload of JSON null yields an empty lease, whose empty RollingHash then fails
                // the check below.
                lease = JsonSerializer.Deserialize<LicenseLease>(payloadBytes, JsonOptions) ?? new LicenseLease();
                if (!string.IsNullOrWhiteSpace(expectedNonce) && lease.Nonce != expectedNonce)
                {
                    error = "License nonce mismatch.";
                    return false;
                }

                // Recomputes lowercase SHA-256 hex of "licenseHash|machineId|periodId", 64
                // characters, and requires an exact match with the rolling_hash field.
                var rolling = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{lease.LicenseHash}|{lease.MachineId}|{lease.PeriodId}"))).ToLowerInvariant();
                if (!string.Equals(rolling, lease.RollingHash, StringComparison.Ordinal))
                {
                    error = "License rolling hash is invalid.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only updates the settings in memory; the caller has to call Save afterwards.
        /// </summary>
        private void ApplyLease(string payload, string signature, LicenseLease lease)
        {
            var s = _store.Settings;
            s.SignedLicensePayload = payload;
            s.SignedLicenseSignature = signature;
            s.LicenseCustomer = lease.Customer;
            // A negative device count from the server is stored as 0, which
            // TryReadValidStoredLease treats as not valid.
            s.LicensedDevices = Math.Max(0, lease.MaxDevices);
            // The last-check time comes from the lease's issue time, not the local clock.
            s.LastLicenseCheckAt = lease.IssuedAt;
            s.LicenseValidUntil = lease.ValidUntil;
            s.LicenseExpiresAt = lease.ExpiresAt;
            s.LicensePeriodId = lease.PeriodId;
            s.LicenseStatus = "Signed active";
        }

        /// <summary>
        /// Hashes the machine name, domain and user name and keeps the first 24 of the 64 uppercase
        /// hex characters. Another Windows user on the same PC therefore gets a different id, and
        /// the stored lease fails the machine check.
        /// </summary>
        private static string GetMachineId()
        {
            var raw = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.UserName}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 24);
        }

        /// <summary>
        /// Payload and Signature are base64 strings; the payload decodes to the JSON read into
        /// LicenseLease.
        /// </summary>
        private sealed class LicenseResponse
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }
            [JsonPropertyName("payload")] public string Payload { get; set; } = "";
            [JsonPropertyName("signature")] public string Signature { get; set; } = "";
        }

        private sealed class AdEventResponse
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }
        }

        /// <summary>
        /// The signed content of a lease; MaxDevices, the dates and PeriodId are copied into the
        /// settings by ApplyLease.
        /// </summary>
        private sealed class LicenseLease
        {
            [JsonPropertyName("license_hash")] public string LicenseHash { get; set; } = "";
            [JsonPropertyName("rolling_hash")] public string RollingHash { get; set; } = "";
            [JsonPropertyName("customer")] public string Customer { get; set; } = "";
            [JsonPropertyName("machine_id")] public string MachineId { get; set; } = "";
            [JsonPropertyName("max_devices")] public int MaxDevices { get; set; }
            [JsonPropertyName("issued_at")] public DateTimeOffset IssuedAt { get; set; }
            [JsonPropertyName("valid_until")] public DateTimeOffset ValidUntil { get; set; }
            [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
            [JsonPropertyName("period_id")] public string PeriodId { get; set; } = "";
            [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
        }
    }
}
