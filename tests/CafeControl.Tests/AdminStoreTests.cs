/*
 * Tests AdminStore against a fresh home folder per test. The first load writes one default admin
 * whose password is not stored as given. A corrupt store file falls back to an earlier save, and a
 * plain-text password left in the file still matches and gets rewritten. Backups go to the Desktop
 * folder and fail when that folder is missing.
 */
using System.Text.RegularExpressions;
using CafeControl.Admin;
using Xunit;

namespace CafeControl.Tests;

public class AdminStoreTests
{
    [Fact]
    public void FirstRunWritesDefaultAdminAndUnreadableFileFallsBackToBackup()
    {
        var home = TestEnvironment.NewHome();
        var store = new AdminStore();
        store.Load();
        var file = Path.Combine(home, ".config", "CafeControl", "admin-store.json");

        Assert.True(File.Exists(file));
        var admin = Assert.Single(store.Employees);
        Assert.Equal(("admin", true, true), (admin.UserName, admin.PasswordMatches("admin123"), admin.CanManageLicense));
        // The default password must not appear in the file as written.
        Assert.DoesNotContain("\"password\": \"admin123\"", File.ReadAllText(file));

        store.Settings.HourlyRate = 7;
        store.Save();
        store.Settings.HourlyRate = 9;
        store.Save();
        // Two saves and then a broken file: the reload gives 7, the value from the save before the
        // last, not 9.
        File.WriteAllText(file, "{ broken");
        var reloaded = new AdminStore();
        reloaded.Load();

        Assert.Equal(7, reloaded.Settings.HourlyRate);

        reloaded.Save();
        // Swaps the stored password value for the plain text "plain".
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "\"password\": \"[^\"]*\"", "\"password\": \"plain\""));
        var older = new AdminStore();
        older.Load();
        Assert.True(older.Employees[0].PasswordMatches("plain"));
        // After loading, the plain value no longer appears in the file.
        Assert.DoesNotContain("\"plain\"", File.ReadAllText(file));
    }

    [Fact]
    public void ExportBackupWritesToTheDesktopFolderAndFailsWithoutIt()
    {
        var home = TestEnvironment.NewHome();
        var store = new AdminStore();
        store.Load();

        // With no Desktop folder, the export throws an IOException.
        Assert.ThrowsAny<IOException>(() => store.ExportBackup());
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        var path = store.ExportBackup();

        Assert.Equal(Path.Combine(home, "Desktop"), Path.GetDirectoryName(path));
        Assert.StartsWith("CafeControl-Backup-", Path.GetFileName(path));
        // The backup's text equals the store file's text.
        Assert.Equal(File.ReadAllText(Path.Combine(home, ".config", "CafeControl", "admin-store.json")), File.ReadAllText(path));
    }
}
