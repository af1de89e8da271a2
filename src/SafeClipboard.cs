/*
 * Wraps each system clipboard call in one retry loop, so a clipboard briefly locked by another
 * program causes a short wait instead of an exception. Every public method goes through Try, which
 * makes up to five attempts 40 ms apart. When all attempts fail, it logs the error and returns a
 * neutral fallback: false, an empty string or null.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FirstInfoView {
    /// <summary>
    /// Clipboard access with retries. Other programs may hold the system clipboard briefly,
    /// so one failed attempt must not be reported as an error.
    /// </summary>
    internal static class SafeClipboard {
        private const int Attempts = 5;
        private const int DelayMs = 40;

        public static bool ContainsText() { return Try(() => Clipboard.ContainsText(), false); }

        public static bool ContainsImage() { return Try(() => Clipboard.ContainsImage(), false); }

        public static bool ContainsFileDropList() { return Try(() => Clipboard.ContainsFileDropList(), false); }

        public static string GetText() { return Try(() => Clipboard.GetText(), string.Empty); }

        public static string GetText(TextDataFormat format) { return Try(() => Clipboard.GetText(format), string.Empty); }

        public static Image GetImage() { return Try(() => Clipboard.GetImage(), null); }

        public static StringCollection GetFileDropList() { return Try(() => Clipboard.GetFileDropList(), null); }

        public static bool SetText(string text) {
            // Null or empty text is refused before any clipboard call, returning false like a
            // failed write.
            if(string.IsNullOrEmpty(text)) return false;
            return Try(() => { Clipboard.SetText(text); return true; }, false);
        }

        public static bool SetText(string text, TextDataFormat format) {
            if(string.IsNullOrEmpty(text)) return false;
            return Try(() => { Clipboard.SetText(text, format); return true; }, false);
        }

        public static bool SetImage(Image image) {
            return Try(() => { Clipboard.SetImage(image); return true; }, false);
        }

        public static bool SetDataObject(object data) {
            // The framework's own retry, with the same count and delay, runs inside each outer
            // attempt; passing true keeps the data on the clipboard after the application exits.
            return Try(() => { Clipboard.SetDataObject(data, true, Attempts, DelayMs); return true; }, false);
        }

        private static T Try<T>(Func<T> action, T fallback) {
            for(int attempt = 1; attempt <= Attempts; attempt++) {
                try {
                    return action();
                }
                catch(ExternalException ex) {
                    // Only the last failure is logged; the worst case is four 40 ms sleeps, 160 ms
                    // in all, before the fallback is returned.
                    if(attempt == Attempts) {
                        ErrorLog.Write("Clipboard", ex);
                        return fallback;
                    }
                    Thread.Sleep(DelayMs);
                }
                catch(ThreadStateException ex) {
                    // Raised when the calling thread is not a single-threaded apartment; retrying
                    // on the same thread cannot succeed, so the method gives up at once.
                    ErrorLog.Write("Clipboard", ex);
                    return fallback;
                }
            }
            return fallback;
        }
    }
}
