/*
 * Starts the client's message loop and turns any fatal exception into a logged restart. UI-thread
 * exceptions, other unhandled exceptions and anything escaping Application.Run all go to
 * RestartAfterFatalError. That method appends the error to a log under the user's application data
 * folder, launches a new copy with the same arguments and exits this one with code 1.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace CafeControl.Client;

internal static class Program
{
    /// <summary>
    /// Stays 0 until the first fatal error; Interlocked.Exchange sets it to 1, so only one handler
    /// restarts even if several fire.
    /// </summary>
    static int _restarting;

    [STAThread]
    static void Main(string[] args)
    {
        // Saved first, so a restart can reuse the arguments however early a failure happens.
        _args = args;

        try
        {
            ApplicationConfiguration.Initialize();
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process; it is set before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => RestartAfterFatalError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    RestartAfterFatalError(ex);
                else
                    RestartAfterFatalError(new InvalidOperationException("Unknown fatal client error."));
            };

            Application.Run(new ClientContext(ClientSettings.FromArgs(args)));
        }
        catch (Exception ex)
        {
            RestartAfterFatalError(ex);
        }
    }

    static void RestartAfterFatalError(Exception ex)
    {
        if (Interlocked.Exchange(ref _restarting, 1) == 1)
            return;

        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CafeControl");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "client-error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = string.Join(" ", _args.Select(QuoteArg)),
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch
        {
            // If restart itself fails, avoid infinite error recursion.
        }
        finally
        {
            // Runs whether or not logging and relaunch succeeded, so the failed process always
            // ends.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Wraps each argument in quotes and escapes quotes, doubling only the backslashes before a quote
    /// or at the end, as Windows reads them, so values with spaces or backslashes stay unchanged
    /// after the restart.
    /// </summary>
    static string QuoteArg(string value) => "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"";
    static string[] _args = Array.Empty<string>();
}
