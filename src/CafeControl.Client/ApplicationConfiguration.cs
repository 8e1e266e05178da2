namespace CafeControl.Client;

/// <summary>
/// .NET Framework has no generated ApplicationConfiguration; this sets the same defaults.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
