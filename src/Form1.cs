/*
 * Runs the journal window's log editor, which is richTextBox1. It inserts timestamps without
 * making the view jump, saves pasted clipboard images as PNG files with [image: ...] tags, and
 * adds [note: ...] and [reminder: ...] tags. It also opens those tags, web and file links, and the
 * logscreens, notes and templates folders under the application's base directory. Tags are plain
 * text that must match file names: an image tag's name is the PNG's base name in logscreens, and a
 * note tag's timestamp is the RTF's base name in notes. Scroll handling reads the top visible line
 * with EM_GETFIRSTVISIBLELINE before an edit and scrolls with EM_LINESCROLL after it. Mouse and
 * key handlers send clicks, Ctrl+V and arrow keys into the shared helpers here.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FirstInfoView
{
    public partial class Form1 : Form
    {
        private (int firstVis, int caretLine, int linesOnScreen, bool wasCaretVisible) Snapshot(RichTextBox rtb)
        {
            // Top visible line (0-based)
            int firstVis = (int)SendMessage(rtb.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            // Caret line (0-based)
            int caretLine = rtb.GetLineFromCharIndex(rtb.SelectionStart + rtb.SelectionLength);
            // How many lines fit in the visible window (clamp to >= 1)
            int linesOnScreen = Math.Max(1, rtb.ClientSize.Height / rtb.Font.Height);
            // Was the caret visible? (i.e., its line is within the visible range)
            bool wasCaretVisible = (caretLine >= firstVis) && (caretLine <= firstVis + linesOnScreen - 1);
            // All four values describe the state before any change, so they must be taken before
            // the text is modified.
            return (firstVis, caretLine, linesOnScreen, wasCaretVisible);
        }

        private void KeepCaretRelativeOffset(RichTextBox rtb, int oldFirstVis, int oldCaretLine)
        {
            // After modifications, find the caret's new line
            int newCaretLine = rtb.GetLineFromCharIndex(rtb.SelectionStart);

            // Get the current first visible line
            int newFirstVis = (int)SendMessage(rtb.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);

            // Offset the user had (how many lines down the caret is from the top)
            int oldOffset = oldCaretLine - oldFirstVis;

            // First visible line that keeps the caret at the same offset
            int newOffset = newCaretLine - oldOffset;

            // How many lines to scroll to restore the same relative offset
            int delta = newOffset - newFirstVis;

            // EM_LINESCROLL takes a relative line count, positive down and negative up, so a zero
            // delta needs no message.
            if (delta != 0)
                SendMessage(rtb.Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)delta);
        }

        /// <summary>
        /// Uses the same visible-window math as Snapshot, but only calls ScrollToCaret when the
        /// caret is outside the window, so a caret already on screen leaves the view where it is.
        /// </summary>
        private void EnsureCaretVisibleIfNeeded(RichTextBox rtb)
        {
            int caretLine = rtb.GetLineFromCharIndex(rtb.SelectionStart);
            int firstVis = (int)SendMessage(rtb.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            int linesOnScreen = Math.Max(1, rtb.ClientSize.Height / rtb.Font.Height);
            int lastVisible = firstVis + linesOnScreen - 1;

            // Only scroll if caret is outside the visible window
            if (caretLine < firstVis || caretLine > lastVisible)
            {
                rtb.ScrollToCaret();
            }
        }

        /// <summary>
        /// Removes all image links ([image: timestamp]) from the log, in the main log and in other notes (notes/*.rtf).
        /// </summary>
        internal static void RemoveImageLinksForImageTimestamp(string timestamp)
        {
            // A blank value would build the tags "[image: ] " and "[image: ]" and strip every such
            // empty tag, so it is rejected first.
            if (string.IsNullOrWhiteSpace(timestamp))
                return;

            // Both forms are needed because PastePlainTextOrImage writes the tag followed by one
            // space. The with-space form is always replaced first so that space goes with the tag;
            // replacing the bare form first would leave the space behind.
            string placeholderWithSpace = $"[image: {timestamp}] ";
            string placeholderNoSpace = $"[image: {timestamp}]";

            // 1) In the main log window, of every open Form1 window
            foreach (Form1 frm in Application.OpenForms.OfType<Form1>())
            {
                // The method is static and reaches every open journal window, not only the one
                // that called it.
                frm.RemoveImageLinksFromMainLog(placeholderWithSpace, placeholderNoSpace);
            }

            // 2) In other notes: read from file, remove the link, write back
            try
            {
                // Notes live in "notes" under the base directory. When that folder is missing
                // there is nothing more to clean, and the main logs have already been handled
                // above.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string notesDir = Path.Combine(baseDir, "notes");
                if (!Directory.Exists(notesDir))
                    return;

                // Only top-level .rtf files are scanned; subfolders are not searched.
                foreach (string rtfPath in Directory.GetFiles(notesDir, "*.rtf"))
                {
                    // Each file has its own try, so a file that fails to load or save is skipped
                    // and the remaining files are still processed.
                    try
                    {
                        // A hidden RichTextBox turns each RTF file into text and back. The using
                        // block disposes it after every file.
                        using (var rtb = new RichTextBox())
                        {
                            rtb.LoadFile(rtfPath);
                            string content = rtb.Text;
                            // The case-insensitive check skips files that hold no tag, so only
                            // files that mention the image are rewritten.
                            if (!content.Contains(placeholderWithSpace, StringComparison.OrdinalIgnoreCase) &&
                                !content.Contains(placeholderNoSpace, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Assigning Text replaces the whole document content with the cleaned
                            // string, and SaveFile then writes it back over the same path.
                            rtb.Text = content
                                .Replace(placeholderWithSpace, string.Empty)
                                .Replace(placeholderNoSpace, string.Empty);
                            rtb.SaveFile(rtfPath);
                        }
                    }
                    catch
                    {
                        // Ignore per-file errors
                    }
                }
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Instance half of the cleanup, called for each open window. Here the Contains test and
        /// the replacement are both case-sensitive.
        /// </summary>
        private void RemoveImageLinksFromMainLog(string placeholderWithSpace, string placeholderNoSpace)
        {
            if (richTextBox1 == null || richTextBox1.IsDisposed)
                return;

            string text = richTextBox1.Text;
            // An untouched log is left alone, so its content and caret are not reset.
            if (!text.Contains(placeholderWithSpace) && !text.Contains(placeholderNoSpace))
                return;

            // The caret is restored by position and clamped, because the text got shorter.
            // Example: a caret at 120 in text that is now 100 characters long goes to 100.
            int pos = richTextBox1.SelectionStart;
            richTextBox1.Text = text
                .Replace(placeholderWithSpace, string.Empty)
                .Replace(placeholderNoSpace, string.Empty);
            richTextBox1.SelectionStart = Math.Min(pos, richTextBox1.TextLength);
            richTextBox1.SelectionLength = 0;
        }

        /// <summary>
        /// Writes a "yyyy-MM-dd  HH:mm " stamp: two spaces between date and time, one trailing
        /// space, 18 characters. It goes on the caret's line if that line is blank, otherwise at
        /// the start of the following line. Afterwards the scroll is put back so the view does not
        /// jump.
        /// </summary>
        private void InsertTimestamp()
        {
            // The window and tab1 are brought forward before the snapshot, so the measurements are
            // taken from the log that is actually shown.
            BringAppToFront();
            tabControl1.SelectedTab = tab1;

            var rtb = richTextBox1;

            // --- Snapshot BEFORE changes ---
            var (oldFirstVis, oldCaretLine, oldLinesOnScreen, wasCaretVisible) = Snapshot(rtb);

            // Selection range and where the last selected char is
            int selStart = rtb.SelectionStart;
            int selLen = rtb.SelectionLength;
            // The line of the last selected character decides where the stamp goes. Example: start
            // 5 and length 3 give character 7; with no selection the caret position itself is
            // used.
            int lastSelChar = selLen > 0 ? selStart + selLen - 1 : selStart;

            // Look at the line of the LAST selected character (fix for multi-line selections)
            int clampedLastSelChar = Math.Max(0, lastSelChar);
            // Clamping to 0 keeps GetLineFromCharIndex from getting a negative index.
            int lineIndex = rtb.GetLineFromCharIndex(clampedLastSelChar);
            int lineStartChar = rtb.GetFirstCharIndexFromLine(lineIndex);

            // Is that line empty (no selection; caret within that line)?
            string curLineText = (lineIndex >= 0 && lineIndex < rtb.Lines.Length)
                                 ? rtb.Lines[lineIndex]
                                 : string.Empty;

            // A line counts as empty only when nothing is selected, the line is whitespace-only,
            // and the caret lies between the line's start and its end.
            bool currentLineIsEmpty =
                selLen == 0 &&
                string.IsNullOrWhiteSpace(curLineText) &&
                rtb.SelectionStart >= lineStartChar &&
                rtb.SelectionStart <= lineStartChar + curLineText.Length;

            int insertPos;
            bool currentLineHasText = false;

            // A blank line is reused, so repeated stamps do not pile up empty lines.
            if (currentLineIsEmpty)
            {
                // Insert on the CURRENT line
                insertPos = lineStartChar;
            }
            else
            {
                // Insert at the START of the NEXT line
                int nextLineStart;
                string nextLineText;

                // If a following line exists, the stamp goes at its first character.
                if (lineIndex < rtb.Lines.Length - 1)
                {
                    nextLineStart = rtb.GetFirstCharIndexFromLine(lineIndex + 1);
                    nextLineText = rtb.Lines[lineIndex + 1];
                }
                else
                {
                    // End of text: ensure preceding newline, then insert at end
                    nextLineStart = rtb.TextLength;
                    // On the last line a newline is appended first when the text doesn't end with
                    // one, so the stamp starts its own line.
                    if (nextLineStart > 0 && !rtb.Text.EndsWith(Environment.NewLine))
                    {
                        rtb.SelectionStart = nextLineStart;
                        rtb.SelectedText = Environment.NewLine;
                        // SelectionStart now sits just after the appended newline, which becomes
                        // the insert position.
                        nextLineStart = rtb.SelectionStart;
                    }
                    nextLineText = string.Empty; // treat as empty/EOF
                }

                insertPos = nextLineStart;
                // A following line with text must be pushed down. An empty line or the end of the
                // text can take the stamp directly.
                currentLineHasText = !string.IsNullOrWhiteSpace(nextLineText);
            }

            // Use the local date and time
            string timestampText = DateTime.Now.ToString("yyyy-MM-dd  HH:mm") + " ";

            // --- Perform the insert ---
            // Important: collapse selection first (prevents inserting at SelectionStart=0 when a selection existed)
            rtb.SelectionStart = insertPos;
            // The caret is collapsed at insertPos before SelectedText is set, so no selected text
            // is replaced.
            rtb.SelectionLength = 0;

            if (currentLineHasText)
            {
                // Example: stamping before the line "world" gives the stamp, then a newline, then
                // "world", so "world" moves one line down. The caret goes to insertPos + 18, which
                // is before the newline, so typing continues on the stamp's line.
                rtb.SelectedText = timestampText + Environment.NewLine;
                rtb.SelectionStart = insertPos + timestampText.Length; // caret after timestamp (before the added newline)
            }
            else
            {
                rtb.SelectedText = timestampText;
                rtb.SelectionStart = insertPos + timestampText.Length; // caret after timestamp
            }

            // Keep caret/selection collapsed
            rtb.SelectionLength = 0;

            // --- Restore scroll CORRECTLY ---
            if (wasCaretVisible)
            {
                // Preserve caret at same RELATIVE offset inside the window
                KeepCaretRelativeOffset(rtb, oldFirstVis, oldCaretLine);
            }
            else
            {
                // Leave scroll as is (don't scroll to caret)
                // but ensure you're not "kicked" unless caret is truly off-screen:
                EnsureCaretVisibleIfNeeded(rtb);
            }


            // Focus goes back to the log so typing can follow the stamp at once.
            rtb.Focus();
        }

        /// <summary>
        /// Both layout helpers are rerun on every size change of the window.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            UpdateLastEditedLabelPosition();
            AlignMoreButtonToHeaderRow();
        }

        private void EnsureLogscreensDir()
        {
            // Creates the image folder on demand; CreateDirectory also creates any missing parent
            // folders.
            if (!Directory.Exists(logScreensDir))
                Directory.CreateDirectory(logScreensDir);
        }

        /// <summary>
        /// When the clipboard holds both an image and text, the image branch wins. The image branch
        /// only writes a tag when a bitmap could actually be read.
        /// </summary>
        private void PastePlainTextOrImage()
        {
            // The folder is ensured before the clipboard is checked, even for text pastes.
            EnsureLogscreensDir();

            if (Clipboard.ContainsImage())
            {
                var img = Clipboard.GetImage();
                if (img != null)
                {
                    var now = DateTime.Now;
                    // The base name has seconds precision and is also the tag's name.
                    // TryOpenLinkAtPosition rebuilds logscreens\<name>.png from the tag, so the
                    // two must stay identical.
                    string basename = now.ToString("yyyy-MM-dd_HHmmss");
                    string fileName = Path.Combine(logScreensDir, $"{basename}.png");

                    // Save image
                    using (var ms = new MemoryStream())
                    {
                        // The image is encoded as PNG into memory first, then written to disk in
                        // one call.
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        File.WriteAllBytes(fileName, ms.ToArray());
                    }

                    // Insert line
                    string placeholder = $"[image: {basename}] ";
                    // The tag goes in at the caret, and the caret ends after the tag's trailing
                    // space.
                    int pos = richTextBox1.SelectionStart;
                    richTextBox1.SelectionStart = pos;
                    richTextBox1.SelectedText = placeholder;
                    richTextBox1.SelectionStart = pos + placeholder.Length;
                    richTextBox1.Focus();
                }
            }
            else if (Clipboard.ContainsText())
            {
                // TextDataFormat.Text takes plain text only, so formatting from the source is not
                // carried into the log.
                string text = Clipboard.GetText(TextDataFormat.Text);  // Plain only
                int pos = richTextBox1.SelectionStart;
                richTextBox1.SelectionStart = pos;
                richTextBox1.SelectedText = text;
                richTextBox1.SelectionStart = pos + text.Length;
                richTextBox1.Focus();
            }
        }

        /// <summary>
        /// Key handling for the log: Ctrl+V goes through the custom paste, and the arrow keys at
        /// the first and last lines jump the caret to the ends of the text.
        /// </summary>
        private void richTextBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                // SuppressKeyPress stops the control's built-in paste, which would otherwise paste
                // a second time, possibly with formatting.
                e.SuppressKeyPress = true;
                PastePlainTextOrImage();
                return; // nothing else to do
            }

            var rtb = richTextBox1;

            if (e.KeyCode == Keys.Down)
            {
                // If caret is currently on the last line, move it to the very end
                int curLine = rtb.GetLineFromCharIndex(rtb.SelectionStart);
                // The last line is found from the final character, so a caret anywhere on that
                // line matches.
                int lastLine = rtb.GetLineFromCharIndex(rtb.TextLength - 1);

                // On the last line, Down moves the caret to the very end instead of staying in the
                // same column.
                if (curLine == lastLine)
                {
                    rtb.SelectionStart = rtb.TextLength;
                    rtb.SelectionLength = 0;
                    e.SuppressKeyPress = true; // prevent further handling
                }
            }
            else if (e.KeyCode == Keys.Up)
            {
                // If caret is currently on the first line, move it to position 0
                int curLine = rtb.GetLineFromCharIndex(rtb.SelectionStart);

                // On the first line, Up moves the caret to position 0.
                if (curLine == 0)
                {
                    rtb.SelectionStart = 0;
                    rtb.SelectionLength = 0;
                    e.SuppressKeyPress = true;
                }
            }
        }

        /// <summary>
        /// Cut only runs when there is a selection, so an empty cut doesn't touch the clipboard.
        /// </summary>
        private void miCutLog_Click(object sender, EventArgs e)
        {
            if (richTextBox1.SelectionLength > 0)
                richTextBox1.Cut();
        }

        /// <summary>
        /// The same rule as cut applies: with nothing selected, the clipboard keeps its content.
        /// </summary>
        private void miCopyLog_Click(object sender, EventArgs e)
        {
            if (richTextBox1.SelectionLength > 0)
                richTextBox1.Copy();
        }

        private void miPasteLog_Click(object sender, EventArgs e)
        {
            // Use the same logic as Ctrl+V
            PastePlainTextOrImage();
        }

        /// <summary>
        /// Passes the menu click on to the QR code helper for the current selection.
        /// </summary>
        private void shareWithQRToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowQRCodeForSelectedText();
        }

        /// <summary>
        /// A popup is built with the current font size and theme, and only its SearchOnInternetFor
        /// is used, given the log box.
        /// </summary>
        private void searchOnInternetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new ShowNotePopup(_noteEditorFontSize, _darkMode);
            popup.SearchOnInternetFor(richTextBox1);
        }



        // Open the folder with image files (logscreens)
        private void openDirToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Any failure in creating or opening the folder is shown to the user, not thrown.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string logScreensPath = Path.Combine(baseDir, "logscreens");

                // The folder is created first so the shell always has a path to open.
                if (!Directory.Exists(logScreensPath))
                    Directory.CreateDirectory(logScreensPath);

                // UseShellExecute must be true for a folder path to open in Explorer; on .NET its
                // default is false, and a directory cannot be started as a program.
                var psi = new ProcessStartInfo
                {
                    FileName = logScreensPath,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open the folder:\n{ex.Message}",
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }



        // Open the folder with note files
        private void viewNotesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Same pattern as the image folder, applied to the notes folder.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string notesPath = Path.Combine(baseDir, "notes");

                // Make sure folder exists
                if (!Directory.Exists(notesPath))
                    Directory.CreateDirectory(notesPath);

                // Open in Explorer
                var psi = new ProcessStartInfo
                {
                    FileName = notesPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open the folder:\n{ex.Message}",
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        // Open the folder with note templates
        private void TemplatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Same pattern again, for the templates folder under the base directory.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string templatesPath = Path.Combine(baseDir, "templates");

                // Make sure folder exists
                if (!Directory.Exists(templatesPath))
                    Directory.CreateDirectory(templatesPath);

                var psi = new ProcessStartInfo
                {
                    FileName = templatesPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open the templates folder:\n{ex.Message}",
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a modal dialog in code: a date/time picker plus OK, View All Reminders and
        /// Cancel. OK writes a reminder tag at the caret.
        /// </summary>
        private void ShowAddReminderDialog()
        {
            // Always-on-top follows AppTopMost.Enabled. AutoSize with GrowAndShrink sizes the
            // dialog to its controls.
            Form dlg = new Form
            {
                Text = "Add Reminder",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = AppTopMost.Enabled,
                ShowInTaskbar = false,

                // --- Auto-deduce size ---
                AutoScaleMode = AutoScaleMode.Dpi,  // DPI-aware scaling
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12)
            };

            // The finally block disposes the dialog however it closes.
            try
            {
                // Layout container that will fill the dialog
                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    AutoSize = true
                };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

                // Row 0: Date/Time Picker (auto width)
                DateTimePicker dtp = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "yyyy-MM-dd HH:mm",
                    ShowUpDown = true,
                    Dock = DockStyle.Top,
                    Value = DateTime.Now
                };
                root.Controls.Add(dtp, 0, 0);

                // Row 1: Buttons (auto/size-to-content)
                FlowLayoutPanel buttonPanel = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(0, 8, 0, 0),
                    Anchor = AnchorStyles.None,
                    WrapContents = false
                };

                Button okButton = new Button { Text = "OK", AutoSize = true };
                okButton.Click += (s, e) =>
                {
                    // Produces "[reminder: yyyy-MM-dd HH:mm] ", the date-plus-time form that
                    // reminderRegex in TryOpenLinkAtPosition accepts.
                    string dtStr = dtp.Value.ToString("yyyy-MM-dd HH:mm");
                    string reminderTag = $"[reminder: {dtStr}] ";
                    int pos = richTextBox1.SelectionStart;
                    // The tag is inserted by rebuilding Text at the caret position, and the caret
                    // is then moved past the tag.
                    richTextBox1.Text = richTextBox1.Text.Insert(pos, reminderTag);
                    richTextBox1.SelectionStart = pos + reminderTag.Length;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                Button viewRemindersButton = new Button { Text = "View All Reminders", AutoSize = true };
                viewRemindersButton.Click += (s, e) =>
                {
                    BringAppToFront();
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                    // BeginInvoke queues ShowAllReminders, so it runs after this modal dialog has
                    // closed and ShowDialog has returned.
                    BeginInvoke(new Action(() => ShowAllReminders()));
                };

                // A button with a DialogResult closes the modal dialog by itself, so Cancel needs
                // no click handler.
                Button cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

                buttonPanel.Controls.AddRange(new Control[] { okButton, viewRemindersButton, cancelButton });
                root.Controls.Add(buttonPanel, 0, 1);

                // Enter triggers OK and Escape triggers Cancel.
                dlg.AcceptButton = okButton;
                dlg.CancelButton = cancelButton;
                dlg.Controls.Add(root);

                if (_darkMode)
                {
                    var back = ThemeManager.DarkFormBack;
                    var controlBack = ThemeManager.DarkControlBack;
                    var controlBackAlt = ThemeManager.DarkControlBackAlt;
                    var text = ThemeManager.DarkText;
                    var border = ThemeManager.DarkBorder;

                    dlg.BackColor = back;
                    dlg.ForeColor = text;

                    root.BackColor = back;
                    dtp.CalendarMonthBackground = controlBack;
                    dtp.CalendarForeColor = text;
                    dtp.BackColor = controlBack;
                    dtp.ForeColor = text;
                    buttonPanel.BackColor = back;

                    foreach (Button btn in new[] { okButton, viewRemindersButton, cancelButton })
                    {
                        btn.BackColor = controlBackAlt;
                        btn.ForeColor = text;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 1;
                        btn.FlatAppearance.BorderColor = border;
                    }

                    // Dark title-bar handling waits until Shown, when the dialog's window exists.
                    dlg.Shown += (_, __) => ThemeManager.UseImmersiveDarkMode(dlg, true);
                }

                // The dialog is raised and activated once it appears, so it takes input at once.
                dlg.Shown += (s, e) =>
                {
                    dlg.BringToFront();
                    dlg.Activate();
                };

                // The form is the owner, which keeps the dialog centred on it and modal to it.
                dlg.ShowDialog(this);
            }
            finally
            {
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here.
                if (dlg != null) dlg.Dispose();
            }
        }

        /// <summary>
        /// Creates a note: a tag with a seconds-precision timestamp is written at the caret before
        /// the editor opens. The same timestamp names the note file.
        /// </summary>
        private void AddNote_Click(object sender, EventArgs e)
        {
            // Generate timestamp
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            // Produces "[note: yyyy-MM-dd_HHmmss] ", the exact shape the hover regex in
            // richTextBox1_MouseMove recognises.
            string placeholder = $"[note: {timestamp}] ";

            // Insert placeholder at current caret position
            int insertPos = richTextBox1.SelectionStart;
            // Text is rebuilt with the tag inserted, and the caret is placed after the tag's
            // trailing space.
            richTextBox1.Text = richTextBox1.Text.Insert(insertPos, placeholder);
            richTextBox1.SelectionStart = insertPos + placeholder.Length;

            // Show note editor
            ShowNotePopup(timestamp, insertPos, placeholder);
        }

        /// <summary>
        /// Shows the note editor popup for a new note.
        /// </summary>
        /// <param name="timestamp">Timestamp for the note.</param>
        /// <param name="insertPos">Position in journal where the placeholder was inserted.</param>
        /// <param name="displayTag">Placeholder string for lazy removal.</param>
        private void ShowNotePopup(string timestamp, int insertPos, string displayTag)
        {
            // Gives the popup a callback that takes this note's tag back out of the log.
            var popup = new ShowNotePopup(_noteEditorFontSize, _darkMode)
            {
                OnPlaceholderRemoval = tag =>
                {
                    // The exact tag is searched for first with an ordinal comparison.
                    string text = richTextBox1.Text;
                    int index = text.IndexOf(tag, StringComparison.Ordinal);
                    int length = index >= 0 ? tag.Length : 0;

                    // Fall back to a tolerant match on the note's timestamp
                    if (index < 0)
                    {
                        // The fallback tolerates spacing and case around the same timestamp, for
                        // example "[ Note : <timestamp> ]" still matches.
                        Match m = Regex.Match(text, @"\[\s*note\s*:\s*" + Regex.Escape(timestamp) + @"\s*\]", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            index = m.Index;
                            length = m.Length;
                        }
                    }

                    // Text is only removed when a match was found and lies inside the current
                    // text. The caret goes to where the tag was, clamped to the new length.
                    if (index >= 0 && length > 0 && index + length <= text.Length)
                    {
                        richTextBox1.Text = text.Remove(index, length);
                        richTextBox1.SelectionStart = Math.Min(index, richTextBox1.TextLength);
                    }
                }
            };
            // insertPos and displayTag are passed on to the editor together with this form.
            popup.ShowNoteEditor(timestamp, insertPos, displayTag, this);
        }

        /// <summary>
        /// Try to interpret a click position in the journal as a URL or image link,
        /// and open it if appropriate.
        /// </summary>
        private bool TryOpenLinkAtPosition(Point location)
        {
            // GetCharIndexFromPosition returns the nearest character, so clicks in empty space
            // still map to some index. That index is checked next.
            int charIndex = richTextBox1.GetCharIndexFromPosition(location);
            string currentText = richTextBox1.Text;

            // Only treat clicks that are really on this line (not in the empty area to the right)
            Point lineStartPoint = richTextBox1.GetPositionFromCharIndex(charIndex);
            int lineHeight = richTextBox1.Font.Height;
            // A click more than one font height below that character's top, or an index at the end
            // of the text, means no text was hit.
            if (location.Y > lineStartPoint.Y + lineHeight || charIndex >= currentText.Length)
            {
                return false; // we clicked below the last line / in blank space
            }

            // 1) URL links (http:// or file://)
            Regex urlRegex = new Regex(@"(https?://|file:///|file:\\\\)[^\s]+", RegexOptions.IgnoreCase);
            foreach (Match m in urlRegex.Matches(currentText))
            {
                int start = m.Index;
                int end = start + m.Length;

                // End is exclusive, so the character just after a match is not part of the link.
                if (charIndex >= start && charIndex < end)
                {
                    // Caret to start of the URL
                    richTextBox1.SelectionStart = start;
                    richTextBox1.SelectionLength = 0;

                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = m.Value,  // the detected URL/UNC path
                            UseShellExecute = true
                        };
                        // The shell opens the link with the default handler for it.
                        Process.Start(psi);
                        richTextBox1.Focus();                      // so cursor stays in the log
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Unable to open link: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    // True is returned even when opening failed, since the click did hit a link.
                    return true;
                }
            }

            // 2) Image placeholder: [image: filename]
            Regex imgRegex = new Regex(@"\[image:\s*(?<name>[^\]]+)\]", RegexOptions.IgnoreCase);
            foreach (Match m in imgRegex.Matches(currentText))
            {
                int start = m.Index;
                int end = start + m.Length;

                if (charIndex >= start && charIndex < end)
                {
                    // Caret to end of placeholder
                    richTextBox1.SelectionStart = end;
                    richTextBox1.SelectionLength = 0;

                    // The name is trimmed, for example "[image:  x ]" gives "x" and the path
                    // logscreens\x.png under the base directory.
                    string fileName = m.Groups["name"].Value.Trim();
                    string pathPart = Path.Combine("logscreens", fileName + ".png");
                    string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathPart);

                    if (File.Exists(fullPath))
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = fullPath,   // OS will use default app for PNG
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }
                    else
                    {
                        MessageBox.Show($"File not found:\n{fullPath}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    return true;
                }
            }

            // 3) Note placeholder: [note: timestamp]
            Regex noteRegex = new Regex(@"\[note:\s*(?<name>[^\]]+)\]", RegexOptions.IgnoreCase);
            foreach (Match m in noteRegex.Matches(currentText))
            {
                int start = m.Index;
                int end = start + m.Length;

                if (charIndex >= start && charIndex < end)
                {
                    // Caret to end of placeholder
                    richTextBox1.SelectionStart = end;
                    richTextBox1.SelectionLength = 0;

                    string noteFile = m.Groups["name"].Value.Trim();
                    string notePath = Path.Combine("notes", noteFile + ".rtf");
                    string fullNotePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, notePath);

                    // Open note in a note window
                    if (File.Exists(fullNotePath))
                    {
                        var popup = new ShowNotePopup(_noteEditorFontSize, _darkMode);
                        // The match start and the full tag text are passed to the editor, like
                        // insertPos and displayTag for a new note.
                        popup.ShowNoteEditor(noteFile, start, m.Value, this);
                    }
                    else
                    {
                        MessageBox.Show($"Note file not found:\n{fullNotePath}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    return true;
                }
            }

            // 4) Reminder placeholder: [reminder: YYYY-MM-DD HH:mm (optional padding)](optional override) message
            Regex reminderRegex = new Regex(
                @"\[reminder:\s*(?<dt>\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2})?)\s*(?:;\s*[^\]]+)?\s*\](?<msg>.*?)(?=\r?\n|$)",
                RegexOptions.IgnoreCase | RegexOptions.Multiline
            );

            foreach (Match m in reminderRegex.Matches(currentText))
            {
                int start = m.Index;
                int end = start + m.Length;

                // True if clicked anywhere on the reminder line
                if (charIndex >= start && charIndex < end)
                {
                    // Keep dt tight for parsing
                    string dateOnly = m.Groups["dt"].Value.Trim();
                    // Runs of whitespace inside the date become one space, so "yyyy-MM-dd   HH:mm"
                    // becomes 16 characters.
                    dateOnly = Regex.Replace(dateOnly, @"\s+", " ");

                    // Validate:
                    // - if only 10 chars -> formatted as yyyy-MM-dd;
                    // - else -> formatted as yyyy-MM-dd HH:MM.
                    try
                    {
                        // Ten characters means date only, anything else must be date plus time.
                        // Digits that form no real date, such as month 13, throw FormatException.
                        if (dateOnly.Length == 10)
                            DateTime.ParseExact(dateOnly, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        else
                            DateTime.ParseExact(dateOnly, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        // An invalid date skips this match, and the search moves on to the next
                        // reminder.
                        continue;
                    }

                    string messageText = m.Groups["msg"].Value.Trim();
                    messageText = Regex.Replace(messageText, @"\s+", " ");


                    // Check the log entry's own time (…[reminder: …])
                    // We look BEFORE the bracket: ^(YYYY-MM-DD\s+HH:MM(\s|\[|$))

                    int lineStart = currentText.LastIndexOfAny(new[] { '\r', '\n' }, start);
                    if (lineStart < 0) lineStart = 0; else lineStart++;

                    // The prefix is the text on the line before the tag.
                    string prefix = currentText.Substring(lineStart, start - lineStart); 
                    // The prefix matches when the line starts with a date and time followed by a
                    // space, a bracket or the end. That is the form InsertTimestamp writes, since
                    // \s+ covers its two spaces.
                    var tsMatch = Regex.Match(prefix, @"^(\d{4}-\d{2}-\d{2})\s+(\d{2}:\d{2})(?:\s|\[|$)");
                    if (tsMatch.Success)
                    {
                        string d = tsMatch.Groups[1].Value;
                        string t = tsMatch.Groups[2].Value;
                        try
                        {
                            DateTime.ParseExact(d + " " + t, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (FormatException) { /* timestamp invalid, ignore quietly */ }
                    }
                }
            }

            // False means no URL, image or note link was hit. A reminder-tag hit also reaches this
            // point, because that branch has no return.
            return false;
        }

        /// <summary>
        /// ModifierKeys must equal Control exactly, so Ctrl+Shift+click or Alt+Ctrl+click is
        /// ignored.
        /// </summary>
        private void richTextBox1_MouseClick(object sender, MouseEventArgs e)
        {
            // Only react to left-click (you may remove this check if you want middle-click, etc.)
            if (e.Button != MouseButtons.Left)
                return;
            // Only when CTRL is pressed
            if (ModifierKeys != Keys.Control)
                return;

            // Let shared logic do URL / image handling
            TryOpenLinkAtPosition(e.Location);
        }

        /// <summary>
        /// A double-click opens links with or without modifiers. It uses the same hit test as
        /// Ctrl+click.
        /// </summary>
        private void richTextBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Only react to left-click (you may remove this check if you want middle-click, etc.)
            if (e.Button != MouseButtons.Left)
                return;
            // No matter if CTRL is pressed as this reacts on a double-click even without CTRL pressed

            // Let shared logic do URL / image handling
            TryOpenLinkAtPosition(e.Location);
        }

        /// <summary>
        /// Runs on every mouse move and scans the whole text each time. Only image and note tags
        /// get the hand cursor.
        /// </summary>
        private void richTextBox1_MouseMove(object sender, MouseEventArgs e)
        {
            int charIndex = richTextBox1.GetCharIndexFromPosition(e.Location);
            string currentText = richTextBox1.Text;

            // 2a) Image regex: [image: filename]
            Regex imgRegex = new Regex(@"\[image:\s*(?<file>.+?)\]");

            // 2b) Note regex: [note: timestamp]
            Regex noteRegex = new Regex(@"\[note:\s*(?<timestamp>\d{4}-\d{2}-\d{2}_\d{6})\]");

            // Image tags are checked first; the note scan runs only when no image tag is under the
            // pointer.
            bool isOverLink = false;

            // Check if hovering over an image placeholder
            foreach (Match m in imgRegex.Matches(currentText))
            {
                int start = m.Index;
                int end = start + m.Length;
                if (charIndex >= start && charIndex < end)
                {
                    isOverLink = true;
                    break;
                }
            }

            // If not over an image placeholder, check for a note placeholder
            if (!isOverLink)
            {
                foreach (Match m in noteRegex.Matches(currentText))
                {
                    int start = m.Index;
                    int end = start + m.Length;
                    if (charIndex >= start && charIndex < end)
                    {
                        isOverLink = true;
                        break;
                    }
                }
            }

            // Change cursor when hovering an image or note placeholder
            Cursor = isOverLink ? Cursors.Hand : Cursors.IBeam;
        }
    }
}
