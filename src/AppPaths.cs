/*
 * Derives every file and folder path of the app from the executable's folder, and moves
 * screenshots out of an older image folder into the current one. Data files resolve to DataDir.
 * Their backups resolve to BackupDir. Notes, templates and images are sibling folders of the exe.
 * MigrateLegacyImagesFolder has to finish before anything writes to data.log, and a false result
 * stops the launch. CreateUniqueImageName looks at ImagesDir on disk, so its answer depends on
 * which images already exist there.
 */
namespace FirstInfoView
{
    /// <summary>
    /// Central definition of the folder layout.
    ///
    /// The exe folder holds only the application files, readme.txt and the
    /// folders below. Everything else (config.json, data.log, contacts.CSV,
    /// error.log, app.lock, and the config backups) lives in "appdata";
    /// generated JSON files live in "notes" and "templates".
    /// </summary>
    internal static class AppPaths
    {
        /// <summary>
        /// Folder that holds all image files. The earlier name of this folder,
        /// "logscreens", no longer fits because it is also used for contacts,
        /// profiles, tickets and other screens.
        /// </summary>
        private const string ImagesFolderName = "images";

        /// <summary>
        /// The old image folder. It is only used once, to move its contents
        /// into <see cref="ImagesFolderName"/>.
        /// </summary>
        private const string LegacyLogscreensFolderName = "logscreens";

        /// <summary>
        /// Written into a legacy folder after its contents were copied. The
        /// folder stays as a backup and is never migrated twice.
        /// </summary>
        private const string MigratedMarkerFileName = "MIGRATED_TO_IMAGES.txt";

        /// <summary>
        /// Every path below is computed from this folder on each access; none of them is stored.
        /// </summary>
        private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Folder holding the application data files (config.json, data.log, contacts.CSV, error.log, app.lock).</summary>
        internal static string DataDir => Path.Combine(BaseDir, "appdata");

        /// <summary>Application settings.</summary>
        internal static string ConfigPath => Path.Combine(DataDir, "config.json");

        /// <summary>Screenshot history log.</summary>
        internal static string LogPath => Path.Combine(DataDir, "data.log");

        /// <summary>Old screenshot history log (used only for legacy migration), now stored in appdata.</summary>
        internal static string LegacyDataPath => Path.Combine(DataDir, "data.json");

        /// <summary>Editable contact list.</summary>
        internal static string ContactsCsvPath => Path.Combine(DataDir, "contacts.CSV");

        /// <summary>Persistent record of errors from background work; shown again at next start if needed.</summary>
        internal static string ErrorLogPath => Path.Combine(DataDir, "error.log");

        /// <summary>Lock used to keep a second instance read-only.</summary>
        internal static string LockPath => Path.Combine(DataDir, "app.lock");

        /// <summary>Sub-folder of <see cref="DataDir"/> holding backup copies of the data files.</summary>
        internal static string BackupDir => Path.Combine(DataDir, "backup");

        /// <summary>
        /// Path of the backup copy of a file that sits directly in
        /// <see cref="DataDir"/>: the file name with ".bak" appended, inside
        /// <see cref="BackupDir"/>. Returns <c>null</c> for any other file,
        /// which is never backed up.
        /// </summary>
        internal static string? GetBackupPath(string fullPath)
        {
            // Only the immediate parent folder counts. A file in BackupDir or any other sub-folder
            // of DataDir gives null, and so does a bare file name whose directory part is empty.
            string? parentDir = Path.GetDirectoryName(fullPath);
            // Trailing separators are trimmed on both sides and case is ignored, so a DataDir path
            // written with a final backslash or in other casing still matches.
            if (parentDir == null ||
                !string.Equals(Path.TrimEndingDirectorySeparator(parentDir), Path.TrimEndingDirectorySeparator(DataDir), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // For example DataDir\config.json maps to BackupDir\config.json.bak. The backup folder
            // itself is not created here.
            return Path.Combine(BackupDir, Path.GetFileName(fullPath) + ".bak");
        }

        // The main folder with all files installed by the setup
        internal static string InstallDir => BaseDir;

        // Generated JSON files saved by the Notes Editor
        internal static string NotesDir => Path.Combine(BaseDir, "notes");

        // Saved What's New templates
        internal static string TemplatesDir => Path.Combine(BaseDir, "templates");

        // All captured screenshots.
        internal static string ImagesDir => Path.Combine(BaseDir, ImagesFolderName);

        // Old folder, kept only as a backup until its contents were moved.
        private static string LegacyLogscreensDir => Path.Combine(BaseDir, LegacyLogscreensFolderName);

        /// <summary>
        /// File name for a screenshot taken with the given timestamp
        /// (without extension).
        ///
        /// Two captures can have the same timestamp: each one add-on takes a
        /// screenshot of its own and the full screen shot runs at the same
        /// time, and all three are taken within the same second. When the
        /// name is already in use, the timestamp is moved one second to the
        /// future until a free name is found, so the log file name and the
        /// image file name always match.
        /// </summary>
        internal static string CreateUniqueImageName(DateTime timestamp, string extension = ".png")
        {
            // The candidate moves forward in whole seconds while the caller's timestamp stays as
            // it was, for the fallback name.
            DateTime candidate = timestamp;

            // 3600 tries cover one hour of seconds after the timestamp. If all of them are taken,
            // the name becomes the original timestamp plus the first 8 hex digits of a new GUID.
            for (int attempt = 0; attempt < 3600; attempt++)
            {
                string name = candidate.ToString("yyyy-MM-dd_HHmmss");
                // Only the file with this extension is checked, so the same name with another
                // extension counts as free. Example: if ..._140307.png exists, the next try is
                // ..._140308, and the first free name is returned without its extension.
                if (!File.Exists(Path.Combine(ImagesDir, name + extension)))
                {
                    return name;
                }
                candidate = candidate.AddSeconds(1);
            }

            // Over an hour of screenshots in the very same second; a random
            // suffix is the last resort and the name stays unique either way.
            return timestamp.ToString("yyyy-MM-dd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8];
        }

        /// <summary>
        /// Moves the contents of the old "logscreens" folder into "images".
        ///
        /// Files are copied, not renamed, so an old installation that is still
        /// running, or a file that is still open, cannot block the move. Files
        /// that already exist in "images" are never overwritten.
        ///
        /// Returns <c>false</c> if something really went wrong; the caller must
        /// then not start the app or update data.log, so that nothing can be
        /// saved into data.log before the screenshots moved along.
        /// </summary>
        internal static bool MigrateLegacyImagesFolder()
        {
            string legacyDir = LegacyLogscreensDir;
            string imagesDir = ImagesDir;

            // A marker means a copy already finished. A missing legacy folder means there is
            // nothing to move, or a whole-folder rename already happened. Either way the migration
            // counts as done and the start goes on.
            if (!Directory.Exists(legacyDir) || File.Exists(Path.Combine(legacyDir, MigratedMarkerFileName)))
            {
                return true;
            }

            // When images does not exist yet, renaming the whole folder is tried first. After a
            // successful rename the legacy folder is gone, so the check above returns true on
            // every later start.
            if (!Directory.Exists(imagesDir))
            {
                try
                {
                    Directory.Move(legacyDir, imagesDir);
                    return true;
                }
                catch
                {
                    // A move can be impossible when antivirus holds a file.
                    // Copying is the fallback and leaves the old folder usable.
                }
            }

            // The copy also runs when images already exists, merging legacy files into it without
            // replacing any file there.
            try
            {
                CopyDirectoryWithoutOverwrite(legacyDir, imagesDir);

                // The marker is written only after every file was copied. An interrupted or failed
                // copy is therefore repeated on the next start, and files that already arrived are
                // skipped then.
                File.WriteAllText(Path.Combine(legacyDir, MigratedMarkerFileName),
                    $"Since version 0.7.0 FirstInfoView stores its images in the '{ImagesFolderName}' folder.\r\n" +
                    $"The contents of this folder were copied there on {DateTime.Now:yyyy-MM-dd HH:mm:ss}.\r\n" +
                    "This folder is kept as a backup and is no longer used by the app. You may delete it.\r\n");

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the copy or the marker write ends here: the user sees the
                // reason, and false tells the caller to stop.
                ShowMigrationError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies all files of this level first, then recurses into each sub-folder, using the same
        /// folder name under the target.
        /// </summary>
        private static void CopyDirectoryWithoutOverwrite(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);

            foreach (string sourcePath in Directory.EnumerateFiles(sourceDir))
            {
                string targetPath = Path.Combine(targetDir, Path.GetFileName(sourcePath));

                // An existing target file is left as it is, so a repeated run after a partial copy
                // only fills the gaps and never replaces an image.
                if (File.Exists(targetPath))
                {
                    continue;
                }

                // Copy to a temporary name first so a cut off copy (power loss,
                // full disk) is never kept under the real file name, where it
                // would then be skipped forever by the File.Exists check above.
                string tempPath = targetPath + ".migrating";

                try
                {
                    // overwrite: true replaces a .migrating leftover from an interrupted earlier
                    // run. The Move gives the file its real name only after the copy is complete.
                    File.Copy(sourcePath, tempPath, overwrite: true);
                    File.Move(tempPath, targetPath);
                }
                catch
                {
                    // The temp file is removed on a best-effort basis. The original exception is
                    // rethrown, so the migration reports the failure and no marker is written.
                    try { File.Delete(tempPath); } catch { }
                    throw;
                }
            }

            foreach (string sourcePath in Directory.EnumerateDirectories(sourceDir))
            {
                // Sub-folders get the same no-overwrite and temp-name treatment at every depth.
                CopyDirectoryWithoutOverwrite(sourcePath, Path.Combine(targetDir, Path.GetFileName(sourcePath)));
            }
        }

        private static void ShowMigrationError(string reason)
        {
            // Shown at startup, before any app window exists, so the box has no owner window.
            MessageBox.Show(
                $"FirstInfoView could not move the folder '{LegacyLogscreensFolderName}' to '{ImagesFolderName}'.\n\n" +
                $"Reason: {reason}\n\n" +
                "The application cannot start until this is done. Close all other FirstInfoView instances and any open files from that folder, then start FirstInfoView again.\n\n" +
                "No data has been removed: the 'logscreens' folder is untouched.",
                "Folder migration failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
