/*
 * Keeps a process-wide tracking switch that is on only when the settings root holds the boolean
 * true under a tracker key of any case. Anything else turns it off, including a missing key, a
 * false or non-boolean value, or an exception. Reading the settings never writes the file; only
 * ForceDisableTracker writes, storing false under the tracker key the file holds (else Tracker)
 * and then switching off. HasTrackerKey reads the file on its own to tell whether any tracker key
 * exists, whatever its value.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirstInfoView
{
    /// <summary>
    /// Privacy guard for tracking/analytics features.
    /// If settings.json contains a "tracker" property (any case) set to true, all tracking features are enabled.
    /// Otherwise tracking features are disabled.
    /// </summary>
    internal static class TrackerPrivacy
    {
        private static readonly object Sync = new();
        /// <summary>
        /// Defaults to false, so tracking stays off until settings turn it on.
        /// </summary>
        private static bool _isTrackerEnabled;

        /// <summary>
        /// Gets whether the data.json contains a "tracker" key (case-insensitive).
        /// </summary>
        public static bool HasTrackerKey(string dataPath)
        {
            try
            {
                // A missing file, blank text, malformed JSON or a non-object root all end in false
                // through the checks or the catch.
                if (!File.Exists(dataPath)) return false;
                
                string text = File.ReadAllText(dataPath);
                if (string.IsNullOrWhiteSpace(text)) return false;

                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                
                // Check for "tracker" key (case-insensitive)
                foreach (var p in root.EnumerateObject())
                {
                    // Any value counts, so a key holding null or a string still returns true.
                    if (p.Name.Equals("tracker", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets whether tracking features are currently enabled.
        /// </summary>
        public static bool IsTrackerEnabled
        {
            get { lock (Sync) return _isTrackerEnabled; }
            private set
            {
                bool changed;
                lock (Sync)
                {
                    if (_isTrackerEnabled == value) { changed = false; }
                    else { _isTrackerEnabled = value; changed = true; }
                }
                // The event is raised outside the lock, and only when this call flipped the value.
                if (changed)
                    TrackerEnabledChanged?.Invoke(null, value);
            }
        }

        /// <summary>
        /// Raised when the enabled state changes.
        /// </summary>
        public static event EventHandler<bool>? TrackerEnabledChanged;

        /// <summary>
        /// Updates the privacy state from settings.json root.
        /// </summary>
        public static void UpdateFromJson(JsonElement root)
        {
            try
            {
                // An explicit false and a non-boolean value both lead to the else branch.
                if (TryGetBooleanPropertyIgnoreCase(root, "tracker", out var value) && value)
                {
                    IsTrackerEnabled = true;
                }
                else
                {
                    IsTrackerEnabled = false;
                }
            }
            catch
            {
                // Reached when root is not a JSON object, because EnumerateObject throws.
                IsTrackerEnabled = false;
            }
        }

        /// <summary>
        /// Tries to retrieve a boolean property from JSON case-insensitively.
        /// </summary>
        private static bool TryGetBooleanPropertyIgnoreCase(JsonElement root, string propertyName, out bool value)
        {
            value = false;
            foreach (var p in root.EnumerateObject())
            {
                // The first case-insensitive match decides; later duplicates are never examined.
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
                // A matching key holding a non-boolean value stops the search here.
                return false; // exists but not bool
            }
            return false; // key not found
        }

        /// <summary>
        /// Forcefully disables tracking by writing "Tracker": false to settings.json.
        /// </summary>
        public static void ForceDisableTracker(string dataPath)
        {
            JsonObject obj;
            // Uses the same fallback as the time-tools loader: missing, blank, malformed or
            // non-object content becomes an empty object and is replaced on write. A read failure is
            // not caught, like a write failure, so a file that cannot be read is never replaced.
            if (!File.Exists(dataPath))
            {
                obj = new JsonObject();
            }
            else
            {
                try
                {
                    var text = File.ReadAllText(dataPath);
                    if (string.IsNullOrWhiteSpace(text))
                        obj = new JsonObject();
                    else
                        obj = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
                }
                catch (JsonException)
                {
                    obj = new JsonObject();
                }
            }
            
            // Set Tracker key to false, under the name of the first tracker key of any case that
            // the file holds, as that is the one the reader takes
            string key = obj.Select(p => p.Key).FirstOrDefault(k => k.Equals("tracker", StringComparison.OrdinalIgnoreCase)) ?? "Tracker";
            obj[key] = false;
            
            var serializeOptions = new JsonSerializerOptions { WriteIndented = true };
            // Rewrites the whole file as indented JSON; a write failure is not caught.
            File.WriteAllText(dataPath, obj.ToJsonString(serializeOptions));
            
            // Set only after a successful write, so a failed write leaves the switch unchanged.
            IsTrackerEnabled = false;
        }
    }
}
