/*
 * Holds a process-wide on/off flag for date and time details, sets it from a parsed settings root
 * and raises an event whenever it changes. A boolean key matched without regard to case sets the
 * flag. A missing or non-boolean key, or a root that cannot be enumerated, turns the flag on and
 * writes the key back to the file as true.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirstInfoView
{
    // Runtime privacy switch for date/time information in the GUI.
    // Automatically added to the config.json files if it is missing (default: true/on).
    internal static class TimeInfoPrivacy
    {
        private static readonly object Sync = new object();
        private static bool _isTimeInfoEnabled = true;

        public static bool IsTimeInfoEnabled
        {
            get { lock (Sync) return _isTimeInfoEnabled; }
            private set
            {
                bool changed;
                lock (Sync)
                {
                    if (_isTimeInfoEnabled == value) return;
                    _isTimeInfoEnabled = value;
                    changed = true;
                }
                // The event is raised after the lock is released, so handlers never run while Sync
                // is held. The sender is null because the class is static.
                if (changed) TimeInfoEnabledChanged?.Invoke(null, value);
            }
        }

        public static event EventHandler<bool> TimeInfoEnabledChanged;

        public static void UpdateFromJson(JsonElement root, string dataPath)
        {
            try
            {
                // Example: {"timeinfo": false} turns the flag off and leaves the file untouched,
                // while {"TimeInfo": "no"} counts as missing and is rewritten as true.
                if (TryGetBooleanPropertyIgnoreCase(root, "TimeInfo", out bool value))
                {
                    IsTimeInfoEnabled = value;
                    return;
                }

                // If the key is missing: enable it and add it to the file
                IsTimeInfoEnabled = true;
                EnsureTimeInfoKeyInJson(dataPath, true);
            }
            catch
            {
                // EnumerateObject throws when the root is not a JSON object, which lands here and
                // takes the same turn-on-and-write path.
                IsTimeInfoEnabled = true;
                EnsureTimeInfoKeyInJson(dataPath, true);
            }
        }

        private static bool TryGetBooleanPropertyIgnoreCase(
            JsonElement root, string propertyName, out bool value)
        {
            value = false;

            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (property.Value.ValueKind == JsonValueKind.True)
                {
                    value = true;
                    return true;
                }

                if (property.Value.ValueKind == JsonValueKind.False)
                {
                    value = false;
                    return true;
                }

                // Only the first name match counts, and a non-boolean value there ends the search
                // without checking later duplicates.
                return false;
            }

            return false;
        }

        private static void EnsureTimeInfoKeyInJson(string dataPath, bool value)
        {
            // A read-only instance may not write to config.json.
            if (AppSessionLock.IsReadOnly) return;

            try
            {
                JsonObject root = ConfigJsonFile.LoadForUpdate(dataPath);
                // A null result means the file could not be read, or its corrupt content could not
                // be copied, so nothing is written.
                if (root == null) return;
                root["TimeInfo"] = value;
                ConfigJsonFile.Write(dataPath, root);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ErrorLog.Write("Adding 'TimeInfo' to config.json", ex);
            }
        }
    }
}
