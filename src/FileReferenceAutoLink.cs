/*
 * Keeps bracketed file references in a rich text box from showing as links. Attach removes the
 * file scheme from the box's native URL detection whenever its handle exists, and schedules Apply
 * after each burst of edits. Apply finds every match of FileReferenceLinkHelper.ReferenceRegex and
 * clears link and link-protected formatting on it, saving and restoring selection, scroll position
 * and redraw around the change. The thread-static IsApplying flag marks that pass so TextChanged
 * handlers, here and anywhere else that reads it, can ignore the edits it causes.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FirstInfoView
{
    /// <summary>
    /// Windows Forms rich text boxes detect schemeless Windows paths as file links.
    /// FirstInfoView only uses the compact <c>[file:path]</c> format, so the file scheme
    /// is removed from native URL auto-detection and existing references are explicitly
    /// rendered as plain text.
    /// </summary>
    internal static class FileReferenceAutoLink
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag; it is true only from the start of Apply's
        /// formatting pass until its finally block.
        /// </summary>
        [ThreadStatic]
        private static bool _isApplying;

        public static bool IsApplying
        {
            get { return _isApplying; }
        }

        public static void Attach(RichTextBox box)
        {
            // There is one timer per box, disposed with the box; each TextChanged restarts it, so
            // Apply runs once, 250 ms after the last change.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Apply(box);
            };

            box.TextChanged += (_, _) =>
            {
                // Changes made during Apply are ignored here so that Apply does not schedule
                // itself again.
                if (_isApplying || box.IsDisposed)
                {
                    return;
                }
                timer.Stop();
                timer.Start();
            };
            // A recreated handle starts with default native settings, so detection is limited
            // again and references are checked again.
            box.HandleCreated += (_, _) =>
            {
                DisableFileSchemeDetection(box);
                timer.Start();
            };
            box.Disposed += (_, _) => timer.Dispose();
            // HandleCreated does not fire for a handle that already exists, so the same setup runs
            // now.
            if (box.IsHandleCreated)
            {
                DisableFileSchemeDetection(box);
                timer.Start();
            }
        }

        private static void DisableFileSchemeDetection(RichTextBox box)
        {
            if (box.IsDisposed || !box.IsHandleCreated || !box.DetectUrls)
            {
                return;
            }

            try
            {
                // Passing AURL_ENABLEURL with an explicit scheme list enables detection for only
                // those schemes, leaving out file:. A nonzero result is a failure, which is logged
                // but not thrown.
                IntPtr result = Native.SendMessage(
                    box.Handle,
                    Native.EM_AUTOURLDETECT,
                    new IntPtr(Native.AURL_ENABLEURL),
                    Native.URLSchemesWithoutFile);
                if (result != IntPtr.Zero)
                {
                    ErrorLog.Write(
                        "Limiting URL detection",
                        new InvalidOperationException($"EM_AUTOURLDETECT returned 0x{result.ToInt64():X}"));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Limiting URL detection", ex);
            }
        }

        public static void Apply(RichTextBox box)
        {
            if (box.IsDisposed || !box.IsHandleCreated || !box.DetectUrls)
            {
                return;
            }

            string text = box.Text;
            // A cheap case-insensitive substring check skips the regex for text with no reference.
            if (text.IndexOf("[file:", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            MatchCollection matches = FileReferenceLinkHelper.ReferenceRegex.Matches(text);
            if (matches.Count == 0)
            {
                return;
            }

            // Selection and scroll position are saved because selecting each match below moves
            // both.
            IntPtr handle = box.Handle;
            int selectionStart = box.SelectionStart;
            int selectionLength = box.SelectionLength;
            Native.POINT scroll = new Native.POINT();
            bool wasVisible = Native.IsWindowVisible(handle);

            _isApplying = true;
            try
            {
                Native.SendMessage(handle, Native.EM_GETSCROLLPOS, IntPtr.Zero, ref scroll);
                if (wasVisible)
                {
                    // Redraw is switched off during the pass so the selection jumps are not shown;
                    // this happens only for a visible window, and redraw is switched back on in
                    // finally.
                    Native.SendMessage(handle, Native.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                }
                foreach (Match match in matches)
                {
                    box.Select(match.Index, match.Length);
                    Native.CHARFORMAT2 current = NewFormat(0, 0);
                    Native.SendMessage(handle, Native.EM_GETCHARFORMAT, new IntPtr(Native.SCF_SELECTION), ref current);
                    // The mask lacks CFM_LINK when link state varies across the selection, and
                    // CFE_LINK is set when the whole selection is a link. In either case the
                    // format is rewritten; otherwise the match is already plain and left alone.
                    if ((current.dwMask & Native.CFM_LINK) == 0 || (current.dwEffects & Native.CFE_LINK) != 0)
                    {
                        // Masking link and link-protected with no effects clears both on the
                        // selection.
                        Native.CHARFORMAT2 format = NewFormat(
                            Native.CFM_LINK | Native.CFM_LINKPROTECTED,
                            0);
                        Native.SendMessage(handle, Native.EM_SETCHARFORMAT, new IntPtr(Native.SCF_SELECTION), ref format);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Removing link formatting from [file:] references", ex);
            }
            finally
            {
                // Restoring runs even after a failure, and its own errors are logged separately so
                // IsApplying is always reset.
                try
                {
                    box.Select(selectionStart, selectionLength);
                    Native.SendMessage(handle, Native.EM_SETSCROLLPOS, IntPtr.Zero, ref scroll);
                    if (wasVisible)
                    {
                        Native.SendMessage(handle, Native.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                        box.Invalidate();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Restoring editor state after link formatting", ex);
                }
                _isApplying = false;
            }
        }

        /// <summary>
        /// cbSize must equal the struct's marshalled size for the control to accept it; the face
        /// name is set to an empty string so it marshals as a fixed 32-character buffer.
        /// </summary>
        private static Native.CHARFORMAT2 NewFormat(uint mask, uint effects)
        {
            return new Native.CHARFORMAT2
            {
                cbSize = Marshal.SizeOf<Native.CHARFORMAT2>(),
                dwMask = mask,
                dwEffects = effects,
                szFaceName = string.Empty
            };
        }

        private static class Native
        {
            public const int WM_USER = 0x0400;
            public const int WM_SETREDRAW = 0x000B;
            public const int EM_GETCHARFORMAT = WM_USER + 58;
            public const int EM_SETCHARFORMAT = WM_USER + 68;
            public const int EM_AUTOURLDETECT = WM_USER + 91;
            public const int EM_GETSCROLLPOS = WM_USER + 221;
            public const int EM_SETSCROLLPOS = WM_USER + 222;
            public const int AURL_ENABLEURL = 1;
            public const int SCF_SELECTION = 0x0001;
            public const uint CFM_LINK = 0x00000020;
            public const uint CFE_LINK = 0x00000020;
            public const uint CFM_LINKPROTECTED = 0x00800000;
            public const string URLSchemesWithoutFile =
                "callto:ftp:gopher:http:https:mailto:news:notes:nntp:onenote:outlook:prospero:tel:telnet:wais:webcal:";

            /// <summary>
            /// The sequential Unicode layout mirrors the native CHARFORMAT2W structure field for
            /// field.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CHARFORMAT2
            {
                public int cbSize;
                public uint dwMask;
                public uint dwEffects;
                public int yHeight;
                public int yOffset;
                public int crTextColor;
                public byte bCharSet;
                public byte bPitchAndFamily;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string szFaceName;
                public short wWeight;
                public short sSpacing;
                public int crBackColor;
                public int lcid;
                public int dwReserved;
                public short sStyle;
                public short wKerning;
                public byte bUnderlineType;
                public byte bAnimation;
                public byte bRevAuthor;
                public byte bReserved1;
            }

            public struct POINT
            {
                public int X;
                public int Y;
            }

            [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CHARFORMAT2 lParam);

            [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref POINT lParam);

            [DllImport("user32.dll", EntryPoint = "SendMessageW")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

            [DllImport("user32.dll")]
            public static extern bool IsWindowVisible(IntPtr hWnd);
        }
    }
}
