/*
 * Loads a settings file as an editable JSON tree and writes it back indented, so a caller can
 * change one key while every other key stays. The load result tells the caller whether writing is
 * allowed: null means stop, and an empty object means start fresh. Invalid content is replaced
 * only after a timestamped copy of it has been placed in the backup directory.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirstInfoView
{
    // Safe read-modify-write of config.json: comments/indentation do not survive
    // (the files are plain JSON, written indented without comments), but structure and
    // unknown keys do, unlike deserializing into a fixed class and writing it back.
    internal static class ConfigJsonFile
    {
        // Tolerates comments and trailing commas
        private static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        };

        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        // null: could not be read at all (file locked) - caller should not write.
        // Missing or empty file: empty object. Invalid JSON: empty object, but a copy
        // of the corrupt original is kept first so the settings are not lost silently.
        public static JsonObject LoadForUpdate(string path)
        {
            string json;
            try
            {
                if (!File.Exists(path)) return new JsonObject();
                // Sharing ReadWrite and Delete lets the file be read while another handle has it
                // open for writing or deletion.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    json = reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ErrorLog.Write("Reading " + Path.GetFileName(path) + " for update (not written)", ex);
                return null;
            }

            if (string.IsNullOrWhiteSpace(json))
                return new JsonObject();

            try
            {
                // A valid top level that is not an object, such as [1,2] or null, fails this type
                // test and is handled like a parse error.
                if (JsonNode.Parse(json, documentOptions: ReadOptions) is JsonObject parsed)
                    return parsed;
            }
            catch (JsonException)
            {
                // handled below together with non-object top-level values
            }
            // When the copy cannot be kept, null tells the caller not to write, so the unreadable
            // original is not overwritten.
            return KeepCorruptCopy(path) ? new JsonObject() : null;
        }

        public static void Write(string path, JsonObject root)
        {
            SafeFile.WriteAllText(path, root.ToJsonString(WriteOptions));
        }

        private static bool KeepCorruptCopy(string path)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.BackupDir);
                string copy = Path.Combine(
                    AppPaths.BackupDir,
                    Path.GetFileName(path) + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                // The name is the file name plus .corrupt- and a local timestamp to the second, so
                // two failures in one second give the same name. In that case the first copy is
                // kept and the result is still true.
                if (!File.Exists(copy)) File.Copy(path, copy);
                ErrorLog.Write(Path.GetFileName(path) + " contained invalid JSON; a copy was kept as " + Path.GetFileName(copy), null);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Keeping a copy of corrupt " + Path.GetFileName(path) + " (not written)", ex);
                return false;
            }
        }
    }
}
