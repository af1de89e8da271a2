/*
 * Moves the data files that an older layout left in the exe folder into the appdata folder, and
 * checks at startup whether an older instance still holds its old lock there.
 * CheckNoOlderInstanceRunning reads that old lock's JSON (Hostname, CreatedUtc, ProcessId) to
 * decide whether to warn the user. MigrateRootFilesToAppData moves the files, sends config backups
 * to the backup folder and appends json-recovery.log to error.log. A file whose target already
 * exists is never overwritten; it is parked in a dated backup sub-folder. A false result from
 * either public method means the app must not go on.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FirstInfoView
{
    /// <summary>
    /// Moves the data files that older versions kept next to the exe
    /// (config.json, data.log, contacts.CSV, data.json, the config backups and
    /// json-recovery.log) into the "appdata" folder.
    /// </summary>
    internal static class AppDataMigration
    {
        private const string LegacyJsonRecoveryLogName = "json-recovery.log";
        private const string ConfigBackupPrefix = "config.json.backup.";
        private const string LegacyLockFileName = "app.lock";

        /// <summary>
        /// Matched case-insensitively against the top-level file names of the exe folder. Config
        /// backups and json-recovery.log are matched separately in FindFilesToMove.
        /// </summary>
        private static readonly string[] MovedFileNames = ["config.json", "data.log", "contacts.CSV", "data.json"];

        /// <summary>
        /// Moves the old data files from the exe folder into "appdata".
        /// Returns <c>false</c> when this failed; the app must then not start.
        /// </summary>
        public static bool MigrateRootFilesToAppData()
        {
            string installDir = AppPaths.InstallDir;
            string dataDir = AppPaths.DataDir;
            List<string> filesToMove;

            // If the exe folder cannot be listed, there is no way to know what is left to move, so
            // the start is stopped.
            try
            {
                filesToMove = FindFilesToMove(installDir);
            }
            catch (Exception ex)
            {
                ShowError("The application folder could not be read: " + ex.Message);
                return false;
            }

            // The old lock is deleted only after every file was handled, and never when the move
            // fails.
            string legacyLockPath = Path.Combine(installDir, LegacyLockFileName);

            // Nothing is left to move, which is the usual case after the first run. Failures in
            // this branch are only logged and do not stop the start.
            if (filesToMove.Count == 0)
            {
                TryDeleteFile(legacyLockPath);
                EnsureDataDir(dataDir);
                return true;
            }

            var skipped = new List<string>();

            try
            {
                // Any exception from here on aborts the loop. Files already moved stay in appdata,
                // the rest stay next to the exe, and FindFilesToMove finds them again on the next
                // start.
                Directory.CreateDirectory(dataDir);

                foreach (string sourcePath in filesToMove)
                {
                    string fileName = Path.GetFileName(sourcePath);

                    // json-recovery.log is not moved but appended to error.log. MergeIntoErrorLog
                    // catches its own errors, so this step never stops the loop.
                    if (string.Equals(fileName, LegacyJsonRecoveryLogName, StringComparison.OrdinalIgnoreCase))
                    {
                        MergeIntoErrorLog(sourcePath);
                        continue;
                    }

                    // Example: config.json.backup.1 goes to appdata\backup, while data.log goes
                    // straight into appdata.
                    string targetDir = fileName.StartsWith(ConfigBackupPrefix, StringComparison.OrdinalIgnoreCase)
                        ? AppPaths.BackupDir
                        : dataDir;

                    Directory.CreateDirectory(targetDir);

                    string targetPath = Path.Combine(targetDir, fileName);

                    // The file already in appdata wins. The older copy is remembered and parked
                    // after the loop instead of overwriting it.
                    if (File.Exists(targetPath))
                    {
                        skipped.Add(sourcePath);
                    }
                    else
                    {
                        File.Move(sourcePath, targetPath);
                    }
                }

                TryDeleteFile(legacyLockPath);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                return false;
            }

            // Parking runs outside the try. A file that cannot be parked is only logged and stays
            // next to the exe, and the start still goes on.
            if (skipped.Count > 0)
            {
                ParkSkippedFiles(skipped);
            }

            return true;
        }

        /// <summary>
        /// Files that already existed in "appdata" are moved into a dated
        /// sub-folder of the backup folder, so the exe folder is left clean and
        /// nothing is lost.
        /// </summary>
        private static void ParkSkippedFiles(List<string> skipped)
        {
            // All files skipped in one run share a single folder whose name carries the current
            // local time, so copies parked in separate runs do not collide.
            string parkDir = Path.Combine(AppPaths.BackupDir, $"legacy-{DateTime.Now:yyyyMMdd_HHmmss}");

            foreach (string sourcePath in skipped)
            {
                try
                {
                    // Creating the folder again for later files does nothing. The folder only
                    // appears once the first file is actually parked.
                    Directory.CreateDirectory(parkDir);
                    File.Move(sourcePath, Path.Combine(parkDir, Path.GetFileName(sourcePath)));

                    // A successful park is still recorded through ErrorLog.Write, wrapped in an
                    // IOException, so the user can later find the unused copy.
                    ErrorLog.Write("Moving data files to appdata",
                        new IOException($"\"{Path.GetFileName(sourcePath)}\" already existed in the appdata folder; the old copy next to the exe was kept in \"{parkDir}\" and is not used."));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only IO and access errors are caught per file, and the loop then goes on
                    // with the next file.
                    ErrorLog.Write("Keeping old copy of \"" + sourcePath + "\"", ex);
                }
            }
        }

        /// <summary>
        /// Appends the old json-recovery.log to error.log and deletes it.
        /// </summary>
        private static void MergeIntoErrorLog(string jsonRecoveryLog)
        {
            try
            {
                string content = File.ReadAllText(jsonRecoveryLog);

                // Whitespace-only content adds nothing to error.log, not even the header lines, and
                // the empty old log is removed from the exe folder.
                if (string.IsNullOrWhiteSpace(content))
                {
                    File.Delete(jsonRecoveryLog);
                    return;
                }

                // Makes sure the folder of error.log exists before appending. AppendAllText
                // creates the file itself when it is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.ErrorLogPath)!);
                // The imported text is framed by start and end lines, and its trailing whitespace
                // is trimmed, so it stays apart from the entries around it.
                File.AppendAllText(AppPaths.ErrorLogPath,
                    "--- Imported from json-recovery.log (FirstInfoView 0.6.9 and earlier) ---" + Environment.NewLine +
                    content.TrimEnd() + Environment.NewLine +
                    $"--- End of {LegacyJsonRecoveryLogName} ---{Environment.NewLine}{Environment.NewLine}");
                // The old log is deleted only once its text stands in error.log; until then the
                // next start finds it again.
                File.Delete(jsonRecoveryLog);
            }
            catch (Exception ex)
            {
                // Any read, delete or write error is only logged. The caller goes on with the next
                // file either way.
                ErrorLog.Write("Importing json-recovery.log", ex);
            }
        }

        /// <summary>
        /// Lists only files directly in the folder, not sub-folders. The old app.lock is not
        /// included; the caller deletes it separately.
        /// </summary>
        private static List<string> FindFilesToMove(string rootDir)
        {
            var files = new List<string>();

            foreach (string path in Directory.EnumerateFiles(rootDir))
            {
                string name = Path.GetFileName(path);

                // A name such as config.json.backup.2 matches the prefix, while config.json itself
                // matches only through MovedFileNames.
                if (MovedFileNames.Any(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase)) ||
                    name.StartsWith(ConfigBackupPrefix, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, LegacyJsonRecoveryLogName, StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(path);
                }
            }

            return files;
        }

        /// <summary>
        /// Warns when an older version still seems to be running from the exe
        /// folder. Returns <c>true</c> when the update may go on.
        /// </summary>
        public static bool CheckNoOlderInstanceRunning()
        {
            string legacyLockPath = Path.Combine(AppPaths.InstallDir, LegacyLockFileName);

            // No old lock, or one judged stale, means no older instance is active, so the update
            // goes on without asking.
            if (!File.Exists(legacyLockPath) || IsLegacyLockStale(legacyLockPath))
            {
                return true;
            }

            // No is the default button, so pressing Enter keeps the app from continuing. Only Yes
            // returns true.
            return MessageBox.Show(
                "This version of FirstInfoView moves its files to new folders: the data files (config.json, data.log, contacts.CSV) go to \"appdata\" and \"logscreens\" becomes \"images\".\n\n" +
                "Another FirstInfoView (an older version) seems to be running from this folder, possibly on another computer. If it keeps running, its changes will not be visible in this version.\n\n" +
                "Close all other FirstInfoView windows first.\n\n" +
                "Continue anyway? Choose Yes only if you are sure no other FirstInfoView is running.",
                "Update FirstInfoView", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// True when the old lock file was left behind by this PC: it was
        /// written before the last restart, or its process is gone.
        /// </summary>
        private static bool IsLegacyLockStale(string legacyLock)
        {
            try
            {
                string json = File.ReadAllText(legacyLock);

                // An empty lock file names no owner and is treated as stale.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return true;
                }

                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;

                string? hostname = root.TryGetProperty("Hostname", out JsonElement hostElement) ? hostElement.GetString() : null;
                // A lock from another computer is never called stale, because its process cannot
                // be checked from here. A lock without a Hostname also ends here.
                if (!string.Equals(hostname, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Boot time is now minus the uptime in milliseconds. Example: with 2 hours of
                // uptime, a lock created 3 hours ago predates the restart and is stale.
                DateTime bootTimeUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

                if (root.TryGetProperty("CreatedUtc", out JsonElement createdElement) &&
                    createdElement.TryGetDateTime(out DateTime createdUtc) &&
                    createdUtc.ToUniversalTime() < bootTimeUtc)
                {
                    return true;
                }

                // Only a positive ProcessId is checked. An ArgumentException means no process has
                // that id. A running process with another name means the id was reused. Both count
                // as stale.
                if (root.TryGetProperty("ProcessId", out JsonElement pidElement) &&
                    pidElement.TryGetInt32(out int processId) && processId > 0)
                {
                    try
                    {
                        using var process = Process.GetProcessById(processId);
                        return !string.Equals(process.ProcessName, "FirstInfoView", StringComparison.OrdinalIgnoreCase);
                    }
                    catch (ArgumentException)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unreadable JSON and other errors are logged and fall through to false, so the
                // lock counts as active and the user is asked.
                ErrorLog.Write("Reading old app.lock", ex);
            }

            // Also reached when a same-PC lock was created after boot and has no usable ProcessId.
            return false;
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                // A missing file is not an error. Other failures are only logged, so a leftover
                // lock never stops the start.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Deleting \"" + path + "\"", ex);
            }
        }

        private static void EnsureDataDir(string dataDir)
        {
            try
            {
                // A failure here is only logged. The start goes on, and the folder is created
                // again by later writes that need it.
                Directory.CreateDirectory(dataDir);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Creating appdata folder", ex);
            }
        }

        private static void ShowError(string reason)
        {
            // Tells the user that nothing was removed, because a failed move leaves each unmoved
            // file where it was.
            MessageBox.Show(
                "FirstInfoView could not move its data files (config.json, data.log, contacts.CSV, ...) to the \"appdata\" folder.\n\n" +
                "Reason: " + reason + "\n\n" +
                "The application cannot start until this is done. Close all other FirstInfoView instances and any open data files, then start FirstInfoView again.\n\n" +
                "No data has been removed.",
                "Moving data files failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
