/*
 * Holds each admin window string in English and Arabic and picks one through T, based on a
 * language flag fixed when the object is made.
 */
namespace CafeControl.Admin;

/// <summary>
/// The admin's window texts: Arabic when the store's language is "ar", English otherwise.
/// </summary>
public sealed class UiText
{
    public UiText(string language)
    {
        // Only the exact lower-case code "ar" selects Arabic. "AR", null or any other value gives
        // English.
        IsArabic = language == "ar";
    }

    public bool IsArabic { get; }
    public string LoginTitle => T("Sign in", "تسجيل الدخول");
    /// <summary>
    /// In English the title and the button read the same; they differ only in Arabic.
    /// </summary>
    public string Login => T("Sign in", "دخول");
    public string UserName => T("User name", "اسم المستخدم");
    public string Password => T("Password", "كلمة المرور");
    public string InvalidLogin => T("Invalid user name or password.", "اسم المستخدم أو كلمة المرور غير صحيحة.");

    public string LicenseKey => T("Licence key", "مفتاح الترخيص");
    public string CheckLicense => T("Check licence", "فحص الترخيص");
    public string ExportBackup => T("Export backup", "تصدير نسخة احتياطية");
    public string BackupSaved => T("Backup saved to", "تم حفظ النسخة الاحتياطية في");
    public string Device => T("Device", "الجهاز");
    public string Address => T("Address", "العنوان");
    public string State => T("State", "الحالة");
    public string TimeLeft => T("Time left", "الوقت المتبقي");
    public string Locked => T("Locked", "مقفل");
    public string InSession => T("In session", "في جلسة");
    public string Unlocked => T("Unlocked", "مفتوح");
    public string Minutes => T("Minutes", "الدقائق");
    public string Message => T("Message", "الرسالة");
    public string StartSession => T("Start session", "بدء جلسة");
    public string StopSession => T("Stop session", "إنهاء الجلسة");
    public string Lock => T("Lock", "قفل");
    public string Unlock => T("Unlock", "فتح");
    public string SendMessage => T("Send message", "إرسال رسالة");
    public string Configure => T("Send settings", "إرسال الإعدادات");
    /// <summary>
    /// MainForm compares button labels with Shutdown and Restart to paint those two red, so these
    /// two must differ from every other command label.
    /// </summary>
    public string Shutdown => T("Shut down", "إيقاف التشغيل");
    public string Restart => T("Restart", "إعادة التشغيل");
    public string NoDeviceSelected => T("Select a device first.", "اختر جهازاً أولاً.");

    /// <summary>
    /// Chooses on every read, but the flag never changes, so one object always answers in one
    /// language.
    /// </summary>
    private string T(string english, string arabic) => IsArabic ? arabic : english;
}
