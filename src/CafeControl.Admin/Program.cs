/*
 * Starts the admin. It loads the store and shows the sign-in dialog, and only after a successful
 * sign-in does it start the client server and run the main window. The server is disposed when the
 * window closes.
 */
namespace CafeControl.Admin;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var store = new AdminStore();
        store.Load();
        using var login = new LoginForm(store.Employees, new UiText(store.Settings.Language), store.Settings.AppName);
        if (login.ShowDialog() != DialogResult.OK || login.Employee is null)
        {
            return;
        }

        using var server = new ClientServer(store);
        server.Start();
        Application.Run(new MainForm(store, login.Employee, server));
    }
}
