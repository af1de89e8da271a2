/*
 * Keeps one process-wide flag for whether timeline capture is on, and tells subscribers through a
 * static event only when that flag actually changes. Icon requests read the flag to choose between
 * two embedded .ico resources, building a new Icon from the assembly on each call. Both loaders
 * return null rather than throwing, so callers of GetCurrentIcon must handle null.
 */
using System;
using System.Windows.Forms;

namespace FirstInfoView
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Structs default to sequential layout, so the field order Left, Top, Right, Bottom is the
        /// memory order that native code reads; reordering the fields changes the values it sees.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    /// <summary>
    /// アイコン操作ツール。
    /// タイムラインキャプチャー中は以下の2枚を切り替えて使う：
    ///   favicon.ico (通常アイコン) → favicon_REC.ico (記録中アイコン)
    /// </summary>
    public static class IconHelper
    {
        private static bool _isTimelineCaptureEnabled = false;

        /// <summary>
        /// タイムラインキャプチャー中かどうか
        /// -  true  : キャプチャー中（favicon_REC.ico に切り替わる）
        /// -  false : 非キャプチャー中（favicon.ico のまま）
        /// </summary>
        public static bool IsTimelineCaptureEnabled => _isTimelineCaptureEnabled;

        /// <summary>
        /// キャプチャー状態が変わったときに発行されるイベント
        /// </summary>
        public static event EventHandler<bool>? TimelineCaptureStatusChanged;

        /// <summary>
        /// キャプチャー開始/停止 を切り替えてイベント発行
        /// </summary>
        public static void SetTimelineCaptureEnabled(bool enabled)
        {
            // Calls that repeat the current value are ignored, so calling with true twice raises
            // the event only once.
            if (_isTimelineCaptureEnabled != enabled)
            {
                _isTimelineCaptureEnabled = enabled;
                // The field is set before the handlers run synchronously, so a handler reading
                // IsTimelineCaptureEnabled sees the new value; the sender is null because the
                // class is static.
                TimelineCaptureStatusChanged?.Invoke(null, enabled);
            }
        }

        /// <summary>
        /// 通常アイコン (favicon.ico) を Icon でロード
        /// </summary>
        public static System.Drawing.Icon LoadApplicationIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "FirstInfoView.favicon.ico";
                // A missing resource gives a null stream, which falls through to the null return,
                // and any exception while loading is swallowed the same way.
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null) return new System.Drawing.Icon(stream);
            }
            catch
            {
                /* Assembly 埋め込みがない場合は null */
            }
            return null;
        }

        /// <summary>
        /// キャプチャー記録中アイコン (favicon_REC.ico) を Icon でロード
        /// </summary>
        public static System.Drawing.Icon LoadRecordingIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "FirstInfoView.favicon_REC.ico";
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null) return new System.Drawing.Icon(stream);
            }
            catch { /* Assembly 埋め込みがない場合は null */ }
            return null;
        }

        /// <summary>
        /// キャプチャー状態に応じたアイコンを返す
        /// </summary>
        public static System.Drawing.Icon GetCurrentIcon()
        {
            // Each call loads a new Icon, so calling this repeatedly creates a separate object
            // every time.
            return _isTimelineCaptureEnabled ? LoadRecordingIcon() : LoadApplicationIcon();
        }
    }
}
