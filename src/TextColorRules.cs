/*
 * Decides for each piece of note text whether its colour is kept, switched to automatic, or set to
 * the dark-mode default, using fixed near-black and near-white thresholds applied to every RGB
 * channel.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FirstInfoView {
    /// <summary>Who is allowed to write/rewrite the colors of note text (decided in one place).</summary>
    internal static class NoteTextColorRules {
        /// <summary>Text color used in dark mode for Auto and near-black text.</summary>
        public static Color DarkDefault { get { return Color.White; } }

        private const int NearBlackMax = 48;
        private const int NearWhiteMin = 220;

        public static bool IsNearBlack(Color c) { return c.R <= NearBlackMax && c.G <= NearBlackMax && c.B <= NearBlackMax; }
        public static bool IsNearWhite(Color c) { return c.R >= NearWhiteMin && c.G >= NearWhiteMin && c.B >= NearWhiteMin; }

        /// <summary>Writing/updating at display time (paint or mode switch).</summary>
        public static NoteColorAction ForDisplay(bool isAuto, Color color, bool darkMode) {
            // In dark mode, automatic or near-black text becomes white, e.g. (30, 30, 30) gives
            // SetDarkDefault. In light mode, explicit near-white text such as (240, 240, 240)
            // becomes automatic, and every other colour is kept.
            if(darkMode) return (isAuto || IsNearBlack(color)) ? NoteColorAction.SetDarkDefault : NoteColorAction.Keep;
            return (!isAuto && IsNearWhite(color)) ? NoteColorAction.SetAuto : NoteColorAction.Keep;
        }

        /// <summary>Writing/updating into RTF while storing (save).</summary>
        public static NoteColorAction ForStorage(bool isAuto, Color color) {
            // Saving applies the light-mode rule whatever the current mode, so near-white text is
            // stored as automatic.
            return (!isAuto && IsNearWhite(color)) ? NoteColorAction.SetAuto : NoteColorAction.Keep;
        }

        /// <summary>True when the RTF text already carries a shade that the light mode may flip to Auto.</summary>
        public static bool RtfHasNearWhiteColor(string rtf) {
            if(string.IsNullOrEmpty(rtf)) return false;
            // Scans the RTF colour entries; one near-white entry is enough, whether or not any
            // text uses it.
            foreach(Match m in Regex.Matches(rtf, @"\\red(\d{1,3})\\green(\d{1,3})\\blue(\d{1,3})")) {
                // The pattern accepts values up to 999, so each component is clamped to 255 before
                // the colour is built.
                var c = Color.FromArgb(System.Math.Min(255, int.Parse(m.Groups[1].Value)),
                    System.Math.Min(255, int.Parse(m.Groups[2].Value)),
                    System.Math.Min(255, int.Parse(m.Groups[3].Value)));
                if(IsNearWhite(c)) return true;
            }
            return false;
        }
    }

    internal sealed class ColorPreservingRichTextBox : RichTextBox {
    }
}
