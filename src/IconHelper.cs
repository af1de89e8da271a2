/*
 * Keeps one process-wide flag for whether timeline capture is on, and tells subscribers through a
 * static event only when that flag actually changes. Icon requests read the flag to choose between
 * two embedded .ico resources, building a new Icon from the assembly on each call. Both loaders
 * return null rather than throwing, so callers of GetCurrentIcon must handle null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace FirstInfoView
{
    public static class IconHelper
    {
        private static bool _isTimelineCaptureEnabled = false;
        
        public static event EventHandler<bool>? TimelineCaptureStatusChanged;
        
        public static bool IsTimelineCaptureEnabled => _isTimelineCaptureEnabled;
        
        public static void SetTimelineCaptureEnabled(bool enabled)
        {
            if (_isTimelineCaptureEnabled != enabled)
            {
                _isTimelineCaptureEnabled = enabled;
                TimelineCaptureStatusChanged?.Invoke(null, enabled);
            }
        }
        
        public static Icon LoadApplicationIcon()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string resourceName = "FirstInfoView.favicon.ico";

                using Stream stream = asm.GetManifestResourceStream(resourceName);
                if (stream != null)
                    return new Icon(stream);
            }
            catch
            {
                // Ignore errors; fall back to default below
            }
            return null;
        }
        
        public static Icon LoadRecordingIcon()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string resourceName = "FirstInfoView.favicon_REC.ico";

                using Stream stream = asm.GetManifestResourceStream(resourceName);
                if (stream != null)
                    return new Icon(stream);
            }
            catch
            {
                // Ignore errors; fall back to default below
            }
            return null;
        }

        public static Icon GetCurrentIcon()
        {
            return _isTimelineCaptureEnabled ? LoadRecordingIcon() : LoadApplicationIcon();
        }
    }
}
