/*
 * Holds fixed, lowercase, hyphenated string names for administrative commands, so any code that
 * matches or builds a command uses one shared spelling for each.
 */
namespace CafeControl.Shared;

public static class AdminCommands
{
    public const string StartSession = "start-session";
    public const string StopSession = "stop-session";
    public const string Lock = "lock";
    public const string Unlock = "unlock";
    public const string Shutdown = "shutdown";
    public const string Restart = "restart";
    public const string ShowMessage = "show-message";
    public const string Configure = "configure";
}
