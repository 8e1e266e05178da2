/*
 * Holds the settings that AdminStore saves inside its JSON file. The initializers supply values
 * for a fresh store and for any property absent from a loaded file. Grace minutes, auto-shutdown
 * minutes and licensed devices start at zero. The license fields start empty with no dates, and
 * the status starts as not checked. AdminUserName and AdminPassword feed AdminStore's fallback
 * administrator when they are not blank.
 */
using CafeControl.Shared;

namespace CafeControl.Admin;

public sealed class AppSettings
{
    public decimal HourlyRate { get; set; } = 5;
    public int BillingGraceMinutes { get; set; } = 0;
    public bool RequirePaymentBeforeUnlock { get; set; } = true;
    public int AutoShutdownAfterMinutes { get; set; } = 0;
    public int LicensedDevices { get; set; } = 0;
    public DateTimeOffset? LastLicenseCheckAt { get; set; }
    public DateTimeOffset? LicenseExpiresAt { get; set; }
    public DateTimeOffset? LicenseValidUntil { get; set; }
    public string AdminUserName { get; set; } = "admin";
    public string PairingKey { get; set; } = Protocol.DefaultPairingKey;
    public string AdminPassword { get; set; } = Protocol.DefaultAdminPassword;
    public string Language { get; set; } = "ar";
    public string AppName { get; set; } = "cafe control - التحكم بالكافي";
    public string ClientMessage { get; set; } = "Please contact the counter";
    public string SupportWhatsApp { get; set; } = "+10000000000";
    public string SupportWebsite { get; set; } = "https://vendor.example/cafe";
    public string LicenseEndpoint { get; set; } = "https://vendor.example/cafe/license.php";
    public string LicenseKey { get; set; } = "";
    public string LicenseCustomer { get; set; } = "";
    public string LicenseStatus { get; set; } = "Not checked";
    public string SignedLicensePayload { get; set; } = "";
    public string SignedLicenseSignature { get; set; } = "";
    public string LicensePeriodId { get; set; } = "";
}
