/*
 * Records unexpected exceptions in a size-capped log file and shows the user one crash dialog at a
 * time. InstallGlobalHandlers routes UI-thread and other-thread exceptions through
 * HandleUnexpected, which writes the log entry first and then shows the dialog, falling back to a
 * message box. Unobserved task exceptions are only logged. Write serialises file access with a
 * lock and never throws.
 */
using System.Text;

namespace FirstInfoView
{
    internal sealed class SimulatedCrashException : Exception
    {
        public SimulatedCrashException()
            : base("Object reference not set to an instance of a coffee mug. Please refill and try again.")
        {
        }
    }

    internal static class ErrorLog
    {
        /// <summary>
        /// The limit is 1 MiB (1,048,576 bytes); the size is checked before appending, so the file
        /// can end up one entry larger than this.
        /// </summary>
        private const long MaxLogBytes = 1024 * 1024;
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds 1 while a crash dialog is up and 0 otherwise; it is changed only through
        /// Interlocked.
        /// </summary>
        private static int _showingDialog;

        public static void InstallGlobalHandlers()
        {
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process; Windows Forms requires this call before the first window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (_, e) =>
            {
                HandleUnexpected("UI thread", e.Exception, canContinue: true);
            };

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                HandleUnexpected("Background thread", e.ExceptionObject as Exception, canContinue: false);
            };

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Write("Unobserved task", e.Exception);
                // Marking the exception observed makes it count as handled once it has been
                // logged.
                e.SetObserved();
            };
        }

        public static void Write(string context, Exception? ex)
        {
            try
            {
                StringBuilder entry = new StringBuilder();
                entry.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                     .Append(" [").Append(AppVersion.Version).Append("] ")
                     .Append(context).Append(": ")
                     .AppendLine(ex?.ToString() ?? "(no exception details)")
                     .AppendLine();

                lock (Sync)
                {
                    // This runs inside the lock so concurrent writers in this process neither
                    // interleave entries nor rotate the file twice.
                    string path = AppPaths.ErrorLogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    FileInfo existing = new FileInfo(path);
                    if (existing.Exists && existing.Length > MaxLogBytes)
                    {
                        // Rotation keeps at most one previous log: a full file replaces any
                        // earlier .old copy and a fresh file starts.
                        File.Move(path, path + ".old", overwrite: true);
                    }
                    File.AppendAllText(path, entry.ToString());
                }
            }
            catch
            {
                // Logging must never throw or change what the user sees.
            }
        }

        private static void HandleUnexpected(string context, Exception? ex, bool canContinue)
        {
            Write(context, ex);

            // Only the first of overlapping failures gets a dialog; one arriving while it is open
            // is logged and then dropped.
            if (Interlocked.Exchange(ref _showingDialog, 1) == 1)
            {
                return;
            }

            try
            {
                string detail = ex?.Message ?? "Unknown error.";
                string status = canContinue
                    ? "You can usually continue working."
                    : "The application has to close.";
                string logLine = "Details were written to:\n" + AppPaths.ErrorLogPath;
                // The copied text holds the version, time, context and the full exception with
                // stack trace, or just the message when there is no exception.
                string copyText = $"FirstInfoView {AppVersion.FullVersion}{Environment.NewLine}"
                                  + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {context}{Environment.NewLine}{Environment.NewLine}"
                                  + (ex?.ToString() ?? detail);

                try
                {
                    CrashDialog.ShowBlocking("An unexpected error occurred in FirstInfoView.", detail, status, AppPaths.ErrorLogPath, copyText, canContinue);
                }
                catch
                {
                    MessageBox.Show(
                        "An unexpected error occurred in FirstInfoView.\n\n"
                        + detail + "\n\n"
                        + status + "\n\n"
                        + logLine,
                        "FirstInfoView",
                        MessageBoxButtons.OK,
                        canContinue ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
                }
            }
            catch
            {
                // The error-reporting path must stay silent on double faults.
            }
            finally
            {
                // The flag is reset in finally so later failures can show a dialog again after
                // this one closes or fails.
                Interlocked.Exchange(ref _showingDialog, 0);
            }
        }
    }
}
