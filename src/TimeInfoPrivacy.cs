/*
 * Keeps a process-wide on/off switch for the time tools, set from the parsed settings root by
 * UpdateFromJson. A boolean TimeInfo property of any letter case decides the value. A missing key,
 * a non-boolean value, or any exception during the check turns the switch on and writes TimeInfo:
 * true into the settings file. TimeInfoEnabledChanged is raised only when the stored value
 * actually flips.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirstInfoView
{
    /// <summary>
    /// Privacy guard for time information features.
    /// If settings.json contains a boolean "TimeInfo" property, it decides whether the features are enabled.
    /// If "TimeInfo" is missing, the features are enabled and the key is written to the file.
    /// </summary>
    internal static class TimeInfoPrivacy
    {
        /// <summary>
        /// Guards _isTimeInfoEnabled so reads and the compare-and-set in the setter are atomic
        /// across threads.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Starts true, so the time tools count as enabled before any settings have been read.
        /// </summary>
        private static bool _isTimeInfoEnabled = true;

        /// <summary>
        /// Gets whether time information features (Stopwatch, Timer, Lap) are enabled.
        /// </summary>
        public static bool IsTimeInfoEnabled
        {
            get { lock (Sync) return _isTimeInfoEnabled; }
            private set
            {
                // Records whether this call flipped the value, so the event can be raised after
                // the lock is released and handlers never run while holding Sync.
                bool changed;
                lock (Sync)
                {
                    if (_isTimeInfoEnabled == value) { changed = false; }
                    else { _isTimeInfoEnabled = value; changed = true; }
                }
                if (changed)
                    TimeInfoEnabledChanged?.Invoke(null, value);
            }
        }

        /// <summary>
        /// Raised when the enabled state changes.
        /// </summary>
        public static event EventHandler<bool>? TimeInfoEnabledChanged;

        /// <summary>
        /// Updates the privacy state from settings.json root.
        /// Writes "TimeInfo": true to the settings file if the key is missing (initialization).
        /// </summary>
        /// <param name="root">Root JsonElement of settings.json</param>
        /// <param name="dataPath">Path to settings.json (data.json)</param>
        public static void UpdateFromJson(JsonElement root, string dataPath)
        {
            try
            {
                // Returns false both when no key matches and when the matching key holds a string,
                // number or null, so both cases take the initialising branch.
                if (TryGetBooleanPropertyIgnoreCase(root, "TimeInfo", out var value))
                {
                    IsTimeInfoEnabled = value;
                }
                else
                {
                    // Key is missing: initialize to true by default
                    IsTimeInfoEnabled = true;
                    // Both branches end with the switch on; only this branch and the catch touch
                    // the file.
                    EnsureTimeInfoKeyInJson(dataPath, true);
                }
            }
            catch
            {
                // Reached when root is not a JSON object or when the write in the try throws; the
                // write is tried again here, and an exception from it is not caught and leaves the
                // method.
                IsTimeInfoEnabled = true;
                EnsureTimeInfoKeyInJson(dataPath, true);
            }
        }

        /// <summary>
        /// Tries to retrieve a boolean property from JSON case-insensitively.
        /// </summary>
        private static bool TryGetBooleanPropertyIgnoreCase(JsonElement root, string propertyName, out bool value)
        {
            value = false;
            // EnumerateObject throws when root is not an object, which sends UpdateFromJson to its
            // catch.
            foreach (var p in root.EnumerateObject())
            {
                if (!string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (p.Value.ValueKind == JsonValueKind.True)
                {
                    value = true;
                    return true;
                }
                if (p.Value.ValueKind == JsonValueKind.False)
                {
                    value = false;
                    return true;
                }
                // The first case-insensitive match decides, so a later differently cased boolean
                // key is never examined.
                return false; // exists but not bool
            }
            return false; // key not found
        }

        /// <summary>
        /// Adds or updates the "TimeInfo" key in settings.json.
        /// </summary>
        private static void EnsureTimeInfoKeyInJson(string dataPath, bool value)
        {
            // Existing top-level properties survive only when the file parses as a JSON object.
            var obj = LoadOrCreateJsonRoot(dataPath);

            // Set or update TimeInfo key
            obj["TimeInfo"] = value;

            var serializeOptions = new JsonSerializerOptions { WriteIndented = true };
            // Rewrites the whole file as indented JSON; write failures propagate to the caller.
            File.WriteAllText(dataPath, obj.ToJsonString(serializeOptions));
        }

        /// <summary>
        /// Loads the root object from JSON file, creating a new one if it doesn't exist or is invalid.
        /// </summary>
        private static JsonObject LoadOrCreateJsonRoot(string dataPath)
        {
            // A missing file yields an empty object, so the later write creates the file.
            if (!File.Exists(dataPath))
                return new JsonObject();

            try
            {
                var text = File.ReadAllText(dataPath);
                if (string.IsNullOrWhiteSpace(text))
                    return new JsonObject();

                // A valid file whose root is an array or scalar also yields an empty object, so
                // its content is replaced on write.
                return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch
            {
                // Unreadable or malformed files fall back to an empty object, so the rewritten
                // file holds only TimeInfo.
                return new JsonObject();
            }
        }
    }
}
