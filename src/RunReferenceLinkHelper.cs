/*
 * Finds [run: ...] commands in note text, maps a character index to the command under it, and runs
 * that command through the Windows shell after an optional confirmation. A caller locates a match
 * with TryGetReferenceAt or IsCharIndexOverReference, takes its text with GetCommand and passes it
 * to TryRun. TryRun asks ShowExecuteConfirmation, which builds a modal warning dialog parented to
 * the main window and coloured for light or dark mode. It then starts the command, and retries
 * once as program plus arguments when the shell finds nothing to run. ConfirmOpenExecutable reuses
 * the same dialog for opening executable files.
 */
using System; // exception types
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static FirstInfoView.ThemeManager;

namespace FirstInfoView {
    /// <summary>Helpers for clickable note commands in the form [run: command].</summary>
    internal static class RunReferenceLinkHelper {
        // Win32 error codes for "file not found" and "path not found" (retried as program plus arguments)
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;

        // Win32 error code when the UAC prompt is cancelled (not an error - treated as a no-op)
        private const int ErrorCancelled = 1223;

        /// <summary>
        /// Matching ignores case, and the command runs up to the first closing bracket, so a
        /// command can never contain ']'. Spaces after the colon are consumed by \s*, while
        /// trailing spaces stay in the group for GetCommand to trim. The regex is compiled once and
        /// shared by every lookup.
        /// </summary>
        public static readonly Regex ReferenceRegex = new Regex(@"\[run:\s*(?<command>[^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string GetCommand(Match match) {
            // Example: "[run:  notepad a.txt ]" captures "notepad a.txt " and this returns
            // "notepad a.txt".
            return match.Groups[ "command" ].Value.Trim();
        }

        public static bool IsCharIndexOverReference(int charIndex, string text) {
            // The whole text is rescanned on every call; nothing is cached between calls.
            return IsCharIndexOverAnyMatch(charIndex, ReferenceRegex.Matches(text));
        }

        public static bool TryGetReferenceAt(int charIndex, string text, out Match match) {
            return TryGetMatchAt(charIndex, text, ReferenceRegex, out match);
        }

        private static bool IsCharIndexOverAnyMatch(int charIndex, MatchCollection matches) {
            foreach(Match m in matches) {
                // The range is half-open: a match at index 10 of length 12 covers indexes 10 to
                // 21, so index 22, just past the closing bracket, is not over it.
                if(charIndex >= m.Index && charIndex < m.Index + m.Length) return true;
            }
            return false;
        }

        private static bool TryGetMatchAt(int charIndex, string text, Regex regex, out Match match) {
            // Regex matches never overlap, so at most one can contain the index and the first hit
            // is returned; on a miss, match is set to null.
            foreach(Match m in regex.Matches(text)) {
                if(charIndex >= m.Index && charIndex < m.Index + m.Length) {
                    match = m;
                    return true;
                }
            }
            match = null;
            return false;
        }

        /// <summary>Picks dialog colors from the note owner.</summary>
        private static bool IsDarkMode(IWin32Window owner) {
            // Checked in order: the main form's own flag, then any form already painted with the
            // dark form background, then the first open main form; with none of these, light
            // colours are used.
            if(owner is Form1 f) return f.IsDarkMode;
            if(owner is Form form && form.BackColor == DarkFormBack) return true;
            Form1 main = Application.OpenForms.OfType<Form1>().FirstOrDefault();
            return main != null && main.IsDarkMode;
         }

        /// <summary>Parents confirmation dialogs to the main window so they stay above it.</summary>
        private static IWin32Window ResolveDialogOwner(IWin32Window owner) {
            // A main-form owner is kept; otherwise the first open main form is preferred over the
            // given owner, which is used only when no main form is open.
            return owner as Form1 ?? (IWin32Window) Application.OpenForms.OfType<Form1>().FirstOrDefault() ?? owner;
        }

        private static bool ConfirmRun(string command, IWin32Window owner, bool runAsAdmin = false) {
            // Only the subtitle differs when elevation is requested, so the user sees before
            // confirming that the command will run as administrator.
            return ShowExecuteConfirmation("Run", "Run: ", command,
                runAsAdmin ? "This will execute a command as administrator on this machine."
                           : "This will execute a command on this machine.", owner);
        }

        /// <summary>Confirms before opening an executable file named directly (by path or via a note link).</summary>
        internal static bool ConfirmOpenExecutable(string path, IWin32Window owner) {
            return ShowExecuteConfirmation("Open", "Open: ", path, "This file can run programs on this machine.", owner);
        }

        private static bool ShowExecuteConfirmation(string caption, string prefix, string target, string subtitle,
            IWin32Window owner) {
            var parent = ResolveDialogOwner(owner);
            var dark = IsDarkMode(owner);
            var warningImage = SystemIcons.Warning.ToBitmap();
            Color formBack = dark ? ThemeManager.DarkFormBack : SystemColors.Control;
            Color txtColor = dark ? ThemeManager.DarkText : SystemColors.ControlText;
            Color hintColor = dark ? Color.FromArgb(168, 168, 168) : SystemColors.GrayText;
            using(Font messageBoxFont = SystemFonts.MessageBoxFont) {
                // Falls back to the default control font if no message box font is available; the
                // derived fonts are half a point larger for the message and half a point smaller
                // for the hint.
                Font baseFont = messageBoxFont ?? Control.DefaultFont;
                Font titleFont = new Font(baseFont.FontFamily, baseFont.Size + 0.5f);
                Font boldTitleFont = new Font(titleFont, FontStyle.Bold);
                Font subtitleFont = new Font(baseFont.FontFamily, baseFont.Size - 0.5f);

                using(Form form = new Form {
                    Text = caption, StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                    TopMost = AppTopMost.Enabled, ShowInTaskbar = false, ClientSize = new Size(420, 150)
                }) {
                    // The bitmap and derived fonts are released when the using block disposes the
                    // form, so they outlive every control that draws with them.
                    form.Disposed += (_, __) => { warningImage.Dispose(); subtitleFont.Dispose(); boldTitleFont.Dispose(); titleFont.Dispose(); };

                    var layout = new TableLayoutPanel {
                        Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                        Padding = Padding.Empty
                    };
                    // The message row takes the remaining height and the button row sizes to its
                    // buttons.
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    var content = new TableLayoutPanel {
                        Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                        Padding = new Padding(16, 16, 16, 8)
                    };
                    // The icon column fits the 32-pixel icon and the text column takes the rest.
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    var icon = new PictureBox {
                        Image = warningImage, SizeMode = PictureBoxSizeMode.CenterImage,
                        Size = new Size(32, 32), Margin = new Padding(0, 0, 12, 0), BackColor = formBack
                    };
                    // Long commands wrap instead of forcing an oversized dialog; the command is made bold via a selection
                    var messagePanel = new TableLayoutPanel {
                        Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = formBack
                    };
                    messagePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    messagePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    var messageText = new RichTextBox {
                        ReadOnly = true, BorderStyle = BorderStyle.None, Multiline = true,
                        WordWrap = true, ScrollBars = RichTextBoxScrollBars.None, BackColor = formBack,
                        ForeColor = txtColor, Font = titleFont, TabStop = false,
                        MaximumSize = new Size(320, 0), DetectUrls = false
                    };
                    string quoted = "\"" + target + "\"";
                    // The width is fixed at the 320-pixel maximum before the text is set, so line
                    // breaks and the positions measured below match the final layout.
                    messageText.Width = messageText.MaximumSize.Width;
                    messageText.Text = prefix + quoted;
                    // Only the quoted target is bolded; Select(0, 0) then clears the selection so
                    // nothing appears highlighted.
                    messageText.Select(prefix.Length, quoted.Length);
                    messageText.SelectionFont = boldTitleFont;
                    messageText.Select(0, 0);
                    int lineHeight = boldTitleFont.Height;
                    // The height is the top of the last character's line plus one bold line.
                    // Example with a 17-pixel line: three wrapped lines put the last character at
                    // Y 34, giving 51. The cap is 8 lines, 136 pixels; beyond it a vertical scroll
                    // bar appears and the height stays at the cap.
                    int contentHeight = messageText.GetPositionFromCharIndex(Math.Max(0, messageText.TextLength - 1)).Y + lineHeight;
                    int maxHeight = lineHeight * 8;
                    if(contentHeight > maxHeight) {
                        messageText.ScrollBars = RichTextBoxScrollBars.Vertical;
                        contentHeight = maxHeight;
                    }
                    messageText.Height = contentHeight + 4;
                    // The base layout fits two lines of text, so grow the form by any extra height
                    int panelNeeds = Math.Max(0, messageText.Height - (2 * lineHeight + 4));
                    form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + panelNeeds);
                    var subtitleLabel = new Label {
                        Text = subtitle, AutoSize = true, MaximumSize = new Size(320, 0),
                        Margin = new Padding(0, 6, 0, 0), ForeColor = hintColor, BackColor = formBack,
                        Font = subtitleFont
                    };
                    messagePanel.Controls.Add(messageText, 0, 0);
                    messagePanel.Controls.Add(subtitleLabel, 0, 1);
                    content.Controls.Add(icon, 0, 0);
                    content.Controls.Add(messagePanel, 1, 0);
                    var buttons = new FlowLayoutPanel {
                        FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true,
                        Padding = new Padding(0, 0, 12, 10), WrapContents = false
                    };
                    Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
                    Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                    // With right-to-left flow the first button added sits rightmost, so Cancel
                    // appears to the right of OK.
                    buttons.Controls.Add(btnCancel); buttons.Controls.Add(btnOk);
                    // Enter and Escape both choose Cancel, so confirming requires pressing OK
                    // itself.
                    form.AcceptButton = btnCancel; form.CancelButton = btnCancel;
                    btnCancel.TabIndex = 0; btnOk.TabIndex = 1;
                    layout.Controls.Add(content, 0, 0);
                    layout.Controls.Add(buttons, 0, 1);
                    form.Controls.Add(layout);
                    // In dark mode the message controls also get the dark background and text
                    // colours directly, on top of the form-wide dark styling.
                    if(dark) {
                        ApplyDarkToForm(form);
                        icon.BackColor = ThemeManager.DarkFormBack;
                        messagePanel.BackColor = ThemeManager.DarkFormBack;
                        messageText.BackColor = ThemeManager.DarkFormBack;
                        messageText.ForeColor = ThemeManager.DarkText;
                        subtitleLabel.BackColor = ThemeManager.DarkFormBack;
                        // Apply the normal dark button style
                        ApplyDarkToControl(btnOk);
                        ApplyDarkToControl(btnCancel);
                        // Match the title bar to the dark app theme
                        EnsureImmersiveDarkTitleBar(form);
                    }
                    // Focus is set once the form is shown, so Cancel is the focused button when
                    // the dialog opens.
                    form.Shown += (_, __) => btnCancel.Focus();
                    // Closing with the title bar button yields Cancel, so anything but OK returns
                    // false.
                    return form.ShowDialog(parent) == DialogResult.OK;
                }
            }
        }

        /// <summary>Confirms (optionally), then starts the command via the Windows shell (protocols, shortcuts, documents, folders, executables).</summary>
        public static bool TryRun(string command, IWin32Window owner, out string errorMessage, bool runAsAdmin = false,
            bool confirm = true) {
            errorMessage = null;
            // Trimming first sends whitespace-only commands to the empty case.
            command = command.Trim();
            if(string.IsNullOrEmpty(command)) {
                errorMessage = "Could not run: (empty command)";
                return false;
            }
            // Declining the confirmation returns true with errorMessage still null, the same
            // result as a successful start.
            if(confirm && !ConfirmRun(command, owner, runAsAdmin)) return true;
            try {
                try {
                    // The whole command is first given to the shell as the file name with no
                    // arguments, so URLs, documents, folders and unquoted paths with spaces open
                    // as typed.
                    Start(command, string.Empty, runAsAdmin);
                }
                catch(System.ComponentModel.Win32Exception ex) when(ex.NativeErrorCode is ErrorFileNotFound or ErrorPathNotFound) {
                    // Shell found nothing to run; retry with the command split into program and arguments
                    RunCommandLine.Split(command, out string exe, out string args);
                    // With no arguments after splitting, the not-found exception is rethrown
                    // unchanged and reaches the outer catch below, which reports it.
                    if(args.Length == 0) throw;
                    Start(exe, args, runAsAdmin);
                }
                return true;
            }
            catch(System.ComponentModel.Win32Exception ex) when(ex.NativeErrorCode == ErrorCancelled) {
                // The UAC prompt was cancelled - that is not an error
                return true;
            }
            catch(Exception ex) {
                // Any other failure, including a not-found error from the retry, becomes a message
                // with the command and the system's reason, and the method returns false.
                errorMessage = "Could not run: " + command + " — " + ex.Message;
                return false;
            }
        }

        private static void Start(string fileName, string arguments, bool runAsAdmin) {
            // Shell execute resolves file associations and protocols. The runas verb asks Windows
            // for elevation, and a declined UAC prompt raises the cancelled error handled in
            // TryRun.
            var psi = new ProcessStartInfo {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                // Always set the verb explicitly; elevation only when requested
                Verb = runAsAdmin ? "runas" : string.Empty,
            };
            // Process.Start may return null when the shell hands the target to an existing
            // process; using accepts null, and disposing only releases the handle without waiting
            // for or stopping the process.
            using(Process.Start(psi)) { /* fire and forget */ }
        }
    }
}
