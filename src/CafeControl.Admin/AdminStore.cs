/*
 * Keeps all admin data in memory and persists it as one indented JSON file under the roaming
 * application-data folder. Load reads the main file, falls back to the backup copy when the main
 * file cannot be parsed, and replaces each null list with an empty one. Save writes a temporary
 * file, copies the current file to the backup, and then moves the temporary file over the main
 * one. Both Load and Save first ensure that an active, named employee exists.
 */
using System.Text.Json;
using CafeControl.Shared;

namespace CafeControl.Admin;

public sealed class AdminStore
{
    private readonly string _path;
    private readonly string _backupPath;
    private readonly string _tempPath;
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public AppSettings Settings { get; private set; } = new();
    public List<SessionRecord> Sessions { get; private set; } = [];
    public List<ActivityRecord> Activities { get; private set; } = [];
    public List<EmployeeRecord> Employees { get; private set; } = [];
    public List<DeviceRateRecord> DeviceRates { get; private set; } = [];
    public List<DevicePowerRecord> DevicePower { get; private set; } = [];
    public List<MemberRecord> Members { get; private set; } = [];
    public List<MemberPaymentRecord> MemberPayments { get; private set; } = [];

    public AdminStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CafeControl");
        // CreateDirectory does nothing when the folder already exists, so the constructor can run
        // on every start.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "admin-store.json");
        _backupPath = Path.Combine(dir, "admin-store.backup.json");
        _tempPath = Path.Combine(dir, "admin-store.tmp");
    }

    public void Load()
    {
        // When there is no main file, the backup is not tried and the in-memory defaults are
        // written as a fresh file.
        if (!File.Exists(_path))
        {
            Save();
            return;
        }

        // When neither file parses, the in-memory defaults are saved over the main file.
        var stored = TryLoadFile(_path) ?? TryLoadFile(_backupPath);
        if (stored is null)
        {
            Save();
            return;
        }

        Settings = stored.Settings ?? new AppSettings();
        Sessions = stored.Sessions ?? [];
        Activities = stored.Activities ?? [];
        Employees = stored.Employees ?? [];
        DeviceRates = stored.DeviceRates ?? [];
        DevicePower = stored.DevicePower ?? [];
        Members = stored.Members ?? [];
        MemberPayments = stored.MemberPayments ?? [];
        // A blank app name, or either of two older default names, is replaced by the current
        // default, and the comparison ignores case.
        if (string.IsNullOrWhiteSpace(Settings.AppName) || string.Equals(Settings.AppName, "cafe كافي", StringComparison.OrdinalIgnoreCase) || string.Equals(Settings.AppName, "Cafe Control", StringComparison.OrdinalIgnoreCase))
        {
            Settings.AppName = "cafe control - التحكم بالكافي";
        }

        EnsureDefaultEmployee();
        // Plain-text passwords, as older files hold them, are hashed and saved at once.
        var plain = Employees.Where(e => !e.Password.StartsWith("pbkdf2$", StringComparison.Ordinal)).ToList();
        plain.ForEach(e => e.Password = EmployeeRecord.HashPassword(e.Password));
        if (plain.Count > 0)
        {
            Save();
        }
    }

    public void Save()
    {
        EnsureDefaultEmployee();
        // The record bundles every list, so a new stored collection needs a StoreFile parameter
        // and a line here and in Load.
        var json = JsonSerializer.Serialize(new StoreFile(Settings, Sessions, Activities, Employees, DeviceRates, DevicePower, Members, MemberPayments), _options);
        File.WriteAllText(_tempPath, json);
        if (File.Exists(_path))
        {
            File.Copy(_path, _backupPath, true);
        }

        // The move overwrites the main file in one step, and it runs only after the backup copy
        // has been taken.
        File.Move(_tempPath, _path, true);
    }

    public string ExportBackup()
    {
        // Saving first makes the export match memory. Because the name only goes down to the
        // second, two exports in the same second overwrite each other.
        Save();
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var backupPath = Path.Combine(dir, $"CafeControl-Backup-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.Copy(_path, backupPath, true);
        return backupPath;
    }

    private StoreFile? TryLoadFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Any read or parse exception counts as no file, and a JSON literal null also yields
            // null.
            return JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(path), _options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This runs only when no employee is both active and named. It clears the list, which drops
    /// inactive accounts, and adds one administrator with every permission. That account takes its
    /// credentials from settings, or from the fallbacks when those are blank, and keeps the password
    /// hashed.
    /// </summary>
    private void EnsureDefaultEmployee()
    {
        if (Employees.Any(e => e.Active && !string.IsNullOrWhiteSpace(e.UserName)))
        {
            return;
        }

        Employees.Clear();
        Employees.Add(new EmployeeRecord
        {
            UserName = string.IsNullOrWhiteSpace(Settings.AdminUserName) ? "admin" : Settings.AdminUserName,
            Password = EmployeeRecord.HashPassword(string.IsNullOrWhiteSpace(Settings.AdminPassword) ? Protocol.DefaultAdminPassword : Settings.AdminPassword),
            DisplayName = "Administrator",
            IsAdmin = true,
            CanStartSessions = true,
            CanStopSessions = true,
            CanLockUnlock = true,
            CanSendMessages = true,
            CanShutdownRestart = true,
            CanViewSessions = true,
            CanViewReports = true,
            CanExportReports = true,
            CanChangeRate = true,
            CanManageSettings = true,
            CanManageEmployees = true,
            CanManageLicense = true,
            Active = true
        });
    }

    /// <summary>
    /// The last four lists default to null so that files written without them still deserialize,
    /// and Load then substitutes empty lists.
    /// </summary>
    private sealed record StoreFile(AppSettings Settings, List<SessionRecord> Sessions, List<ActivityRecord> Activities, List<EmployeeRecord> Employees, List<DeviceRateRecord>? DeviceRates = null, List<DevicePowerRecord>? DevicePower = null, List<MemberRecord>? Members = null, List<MemberPaymentRecord>? MemberPayments = null);
}
