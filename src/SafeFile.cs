/*
 * Saves files so the target changes only once the new content is complete: content is written to
 * target.tmp and flushed to disk, then moved or swapped into place. An existing target is replaced
 * with File.Replace through the single backup path from GetBackupPath. Where Replace fails, copy
 * and move are used instead, and the backup is deleted again after the swap. RecoverIfMissing and
 * DeleteLeftoverBackup clean up after an interrupted save, using the presence of the target, the
 * temp file and the backup to tell which step was reached.
 */
using System;
using System.IO;
using System.Text;

namespace FirstInfoView {
    /// <summary>
    /// Writes files by filling the same-directory temp file next to the target, flushing it,
    /// then replacing the target through a single backup as the last step.
    /// A crash leaves either the original, the finished temp (auto-recovered), or both.
    /// </summary>
    internal static class SafeFile {
        public static void WriteAllText(string path, string contents) {
            // UTF-8 without a byte order mark.
            WriteAllText(path, contents, new UTF8Encoding(false));
        }

        public static void WriteAllText(string path, string contents, Encoding encoding) {
            Write(path, stream => {
                // Disposing the writer flushes its buffer into the stream; leaveOpen keeps the
                // stream open so Write can then flush it to disk and close it itself.
                using(var writer = new StreamWriter(stream, encoding, 4096, leaveOpen: true)) writer.Write(contents);
            });
        }

        public static void WriteAllLines(string path, System.Collections.Generic.IEnumerable<string> lines, Encoding encoding) {
            Write(path, stream => {
                using(var writer = new StreamWriter(stream, encoding, 4096, leaveOpen: true)) {
                    foreach(string line in lines) writer.WriteLine(line);
                }
            });
        }

        public static void WriteAllBytes(string path, byte[] bytes) {
            Write(path, stream => stream.Write(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// Maps a file path to its single backup path. When null, the path with ".bak" appended is used.
        /// </summary>
        public static Func<string, string> BackupPathResolver { get; set; }

        /// <summary>Called before an existing file is replaced.</summary>
        public static Action<string> BeforeOverwrite { get; set; }

        public static string GetBackupPath(string path) {
            string full = Path.GetFullPath(path);
            // The resolver receives the full path and may return null, in which case Write makes
            // no backup and both recovery helpers return false.
            return BackupPathResolver == null ? full + ".bak" : BackupPathResolver(full);
        }

        public static void Write(string path, Action<Stream> writeContent) {
            string target = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(target);
            if(!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The temp file sits beside the target, so the final move stays on one volume.
            string temp = target + ".tmp";
            string backupPath = GetBackupPath(target);
            string backupDirectory = backupPath != null ? Path.GetDirectoryName(backupPath) : null;
            if(!string.IsNullOrEmpty(backupDirectory)) Directory.CreateDirectory(backupDirectory);
            try {
                using(var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    writeContent(stream);
                    // Flushing to disk before the swap ensures the temp holds the full content
                    // when it replaces the target.
                    stream.Flush(flushToDisk: true);
                }
                if(!File.Exists(target)) {
                    // On a first save the temp is simply moved in, with no backup and no hook
                    // call.
                    File.Move(temp, target);
                    return;
                }
                // Hook failures are swallowed, so they cannot stop the save.
                try { BeforeOverwrite?.Invoke(target); } catch { }
                // A read-only backup left over from an earlier save would make the replace fail.
                if(backupPath != null) ClearReadOnly(backupPath);
                try {
                    // Replace moves the old target to the backup and the temp into the target,
                    // ignoring metadata errors. The backup is then deleted, so it normally
                    // survives only a crash between these steps.
                    File.Replace(temp, target, backupPath, true);
                    DeleteQuietly(backupPath);
                }
                catch(Exception ex) when(ex is PlatformNotSupportedException || ex is IOException || ex is UnauthorizedAccessException) {
                    // If the target vanished in the meantime, the temp is simply moved in.
                    if(!File.Exists(target)) {
                        File.Move(temp, target);
                        DeleteQuietly(backupPath);
                        return;
                    }
                    if(backupPath != null) {
                        // Without Replace, the old content is copied to the backup first, so an
                        // interruption during the overwriting move still leaves a copy.
                        File.Copy(target, backupPath, true);
                        ClearReadOnly(backupPath);
                    }
                    File.Move(temp, target, true);
                    DeleteQuietly(backupPath);
                }
            }
            catch {
                // The temp is deleted only while the target exists; with no target, a finished
                // temp is left for RecoverIfMissing. The original exception is rethrown either
                // way.
                if(File.Exists(target)) {
                    try { File.Delete(temp); } catch { }
                }
                throw;
            }
        }

        /// <summary>If the target is missing but the temp file was already fully written, promotes the temp file.</summary>
        /// <returns>True when a recovery happened.</returns>
        public static bool RecoverIfMissing(string path) {
            try {
                string target = Path.GetFullPath(path);
                if(File.Exists(target)) return false;
                string temp = target + ".tmp";
                string backupPath = GetBackupPath(target);
                // Recovery is attempted only when the target is gone while both the temp and the
                // backup exist.
                if(backupPath == null || !File.Exists(temp) || !File.Exists(backupPath)) {
                    return false;
                }
                // An empty temp is left in place and false is returned; any error also yields
                // false.
                if(new FileInfo(temp).Length > 0) {
                    File.Move(temp, target);
                    return true;
                }
            }
            catch {
            }
            return false;
        }

        /// <summary>
        /// Removes the backup when the target exists and no temp file is pending.
        /// </summary>
        /// <returns>True when a leftover backup was removed.</returns>
        public static bool DeleteLeftoverBackup(string path) {
            try {
                string target = Path.GetFullPath(path);
                string backupPath = GetBackupPath(target);
                // The backup is kept while the target is missing or a temp is pending, since that
                // save may still need recovering.
                if(backupPath == null || !File.Exists(target) || File.Exists(target + ".tmp") || !File.Exists(backupPath)) return false;
                ClearReadOnly(backupPath);
                File.Delete(backupPath);
                return true;
            }
            catch {
                return false;
            }
        }

        private static void DeleteQuietly(string path) {
            if(path == null) return;
            try {
                ClearReadOnly(path);
                File.Delete(path);
            }
            catch { }
        }

        private static void ClearReadOnly(string path) {
            try {
                if(File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)) {
                    // Only the read-only flag is cleared and other attributes stay; errors are
                    // ignored, so a later delete or replace fails on its own.
                    File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                }
            }
            catch { }
        }
    }
}
