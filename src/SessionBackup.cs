/*
 * Keeps one timestamped copy per file per session in a backup folder. The constructor fixes the
 * session stamp, BackupOnce copies a file the first time this instance sees it, and Prune then
 * deletes older session copies of that file. Calls are serialised by a lock, so concurrent saves
 * copy a file at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FirstInfoView {
    /// <summary>
    /// Session backups in a backup folder: notes.txt.2026-07-04_160133.bak. One copy per file is saved
    /// per session, and older session backups of that file are removed.
    /// </summary>
    internal sealed class SessionBackup {
        public const int KeepSessions = 1;
        private const string StampFormat = "yyyy-MM-dd_HHmmss";

        private readonly string _backupDir;
        private readonly string _stamp;
        /// <summary>
        /// Keyed by file name alone, ignoring folder and case.
        /// </summary>
        private readonly HashSet<string> _done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();

        public SessionBackup(string backupDir, DateTime sessionStart) {
            _backupDir = backupDir;
            _stamp = sessionStart.ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Copies the file once per session. Returns the backup path, or null when nothing was written.</summary>
        public string BackupOnce(string fullPath) {
            string fileName = Path.GetFileName(fullPath);
            lock (_sync) {
                // The name is recorded before the existence check, so a file that is missing on
                // its first call is not backed up later in the same session.
                if(!_done.Add(fileName)) return null;
                if(!File.Exists(fullPath)) return null;
                Directory.CreateDirectory(_backupDir);
                // The stamp is fixed per instance, so this name never changes within a session; an
                // existing copy is overwritten.
                string backup = Path.Combine(_backupDir, fileName + "." + _stamp + ".bak");
                File.Copy(fullPath, backup, true);
                // With KeepSessions at 1, only the copy whose stamp sorts last survives, normally
                // this session's.
                Prune(_backupDir, fileName, KeepSessions);
                return backup;
            }
        }

        /// <summary>Deletes all but the newest session backups of the file, e.g. "Notes.txt.2026-08-03_020000.bak".</summary>
        public static void Prune(string backupDir, string fileName, int keep) {
            if(!Directory.Exists(backupDir)) return;
            // The wildcard also matches names like notes.txt.old.bak, so each name is checked
            // strictly. The stamp is fixed-width and runs from year down to second, so descending
            // ordinal order puts the newest first.
            var backups = Directory.GetFiles(backupDir, fileName + ".*.bak")
                .Where(path => IsSessionBackupOf(Path.GetFileName(path), fileName))
                .OrderByDescending(path => Path.GetFileName(path), StringComparer.Ordinal);
            foreach(string path in backups.Skip(keep)) {
                try {
                    // Setting Normal clears read-only so the delete can proceed; files that still
                    // cannot be removed are skipped.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }

        public static bool IsSessionBackupOf(string backupName, string fileName) {
            string prefix = fileName + ".";
            if(!backupName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            if(!backupName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) return false;
            // Example: for notes.txt the name must be 10 + 17 + 4 = 31 characters long, and its
            // middle 17 must parse with the stamp format.
            if(backupName.Length != prefix.Length + StampFormat.Length + ".bak".Length) return false;
            return DateTime.TryParseExact(backupName.Substring(prefix.Length, StampFormat.Length), StampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }
    }
}
