using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;

namespace FirstInfoView
{
    public partial class Form1 : Form
    {
        private ValueTuple<int, int, int, bool> Snapshot(RichTextBox rtb)
        {
            int firstVis = (int)SendMessage(rtb.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            int caretLine = rtb.GetLineFromCharIndex(rtb.SelectionStart + rtb.SelectionLength);
            int linesPerScreen = Math.Max(1, rtb.ClientSize.Height / rtb.Font.Height);
            bool caretVisible = caretLine >= firstVis && caretLine <= firstVis + linesPerScreen - 1;
            return (firstVis, caretLine, linesPerScreen, caretVisible);
        }
        private void KeepCaretRelativeOffset(RichTextBox rtb, int oldFirstVis, int oldCaretLine)
        {
            int newCaretLine = rtb.GetLineFromCharIndex(rtb.SelectionStart);
            int newFirstVis = (int)SendMessage(rtb.Handle,
            EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            int offset = oldCaretLine - oldFirstVis;
            int deltaScroll = (newCaretLine - offset) - newFirstVis;
            if (deltaScroll != 0)
                SendMessage(rtb.Handle, EM_LINESCROLL,
                IntPtr.Zero, (IntPtr)deltaScroll);
        }
        private void EnsureCaretVisibleIfNeeded(RichTextBox rtb)
        {
            int caretLine = rtb.GetLineFromCharIndex(rtb.SelectionStart);
            int firstVis = (int)SendMessage(rtb.Handle,
            EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            int linesPerScreen = Math.Max(1, rtb.ClientSize.Height / rtb.Font.Height);
            int lastVis = firstVis + linesPerScreen - 1;
            if (caretLine < firstVis || caretLine > lastVis)
                rtb.ScrollToCaret();
        }

        private void InsertTimestamp()
        {
            BringAppToFront();
            tabControl1.SelectedTab = tab1;

            var rtb = richTextBox1;

            // 1.  measure before we touch anything
            var (oldFirstVis, oldCaretLine, linesVisible, oldCaretVisible) = Snapshot(rtb);

            int selStart = rtb.SelectionStart;
            int selLen = rtb.SelectionLength;

            // Column 1 char index of the caret’s line
            int curLine = rtb.GetLineFromCharIndex(selStart + (selLen > 0 ? selLen - 1 : 0));
            int start = rtb.GetFirstCharIndexFromLine(curLine);
            string lineText = curLine >= 0 && curLine < rtb.Lines.Length ?
            rtb.Lines[curLine] : string.Empty;

            bool atLineStart = selLen == 0 &&
            string.IsNullOrWhiteSpace(lineText) &&
            rtb.SelectionStart >= start &&
            rtb.SelectionStart <= start + lineText.Length;

            int insertPos;
            bool needExtraNewLine = false;

            if (atLineStart)
            {
                // put timestamp in place and move caret right after it
                insertPos = start;                              // we’ll insert here below
            }
            else
            {
                if (curLine < rtb.Lines.Length - 1)
                {
                    // move onto the free line below
                    insertPos = rtb.GetFirstCharIndexFromLine(curLine + 1);
                    needExtraNewLine = !string.IsNullOrWhiteSpace(
                    rtb.Lines[curLine + 1]);
                }
                else
                {
                    // already on last line – create a new one
                    insertPos = rtb.TextLength;
                    if (insertPos > 0 && !rtb.Text.EndsWith(Environment.NewLine))
                    {
                        rtb.SelectionStart = insertPos;
                        rtb.SelectedText = Environment.NewLine;
                        insertPos = rtb.SelectionStart;         // now directly after “\n”
                    }
                    needExtraNewLine = false;
                }
            }

            // 3.  actually insert
            string ts = DateTime.Now.ToString("yyyy-MM-dd  HH:mm") + " ";
            rtb.SelectionStart = insertPos;
            rtb.SelectionLength = 0;

            if (needExtraNewLine)
            {
                rtb.SelectedText = ts + Environment.NewLine;
                rtb.SelectionStart = insertPos + ts.Length;
            }
            else
            {
                rtb.SelectedText = ts;
                rtb.SelectionStart = insertPos + ts.Length;
            }

            // rtb.SelectionStart is already where we want to be

            // 4.  keep scroll consistent
            rtb.SelectionLength = 0;
            if (oldCaretVisible)
                KeepCaretRelativeOffset(rtb, oldFirstVis, oldCaretLine);
            else
                EnsureCaretVisibleIfNeeded(rtb);

            rtb.Focus();
        }
        private void Form1_Resize(object sender, EventArgs e)
        {
            UpdateLastEditedLabelPosition();
        }

        private void EnsureLogscreensDir()
        {
            if (!Directory.Exists(logScreensDir))
            Directory.CreateDirectory(logScreensDir);
        }

        private void PastePlainTextOrImage()
        {
            EnsureLogscreensDir();
            if (Clipboard.ContainsImage())
            {
                var img = Clipboard.GetImage();
                if (img != null)
                {
                    // Generate timestamp
                    DateTime now = DateTime.Now;
                    string fileName = now.ToString("yyyy-MM-dd_HHmmss");
                    // Save as PNG
                    using (var ms = new MemoryStream())
                    {
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        byte[] pngBytes = ms.ToArray();
                        string imagePath = Path.Combine(logScreensDir, fileName + ".png");
                        File.WriteAllBytes(imagePath, pngBytes);
                        // Insert placeholder at caret
                        string placeholder = $"[image: {fileName}] ";
                        int insertPos = richTextBox1.SelectionStart;
                        richTextBox1.SelectionStart = insertPos;
                        richTextBox1.SelectedText = placeholder;
                        richTextBox1.SelectionStart = insertPos + placeholder.Length;
                        richTextBox1.Focus();
                    }
                }
            }
            else if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText(TextDataFormat.Text);
                int insertPos = richTextBox1.SelectionStart;
                richTextBox1.SelectionStart = insertPos;
                richTextBox1.SelectedText = text;
                richTextBox1.SelectionStart = insertPos + text.Length;
                richTextBox1.Focus();
            }
        }

        private void richTextBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                e.SuppressKeyPress = true;
                PastePlainTextOrImage();
                return;
            }

            if (e.KeyCode == Keys.Down)
            {
                int lastLine = richTextBox1.GetLineFromCharIndex(richTextBox1.TextLength - 1);
                int caretLin = richTextBox1.GetLineFromCharIndex(richTextBox1.SelectionStart);

                if (caretLin == lastLine)
                {
                    richTextBox1.SelectionStart = richTextBox1.TextLength;
                    richTextBox1.SelectionLength = 0;
                    e.SuppressKeyPress = true;
                }
            }
            else if (e.KeyCode == Keys.Up)
            {
                int caretLin = richTextBox1.GetLineFromCharIndex(richTextBox1.SelectionStart);
                if (caretLin == 0)
                {
                    richTextBox1.SelectionStart = 0;
                    richTextBox1.SelectionLength = 0;
                    e.SuppressKeyPress = true;
                }
            }
        }
        private void miCutLog_Click(object sender, EventArgs e)
        {
            if (richTextBox1.SelectionLength > 0)
                richTextBox1.Cut();
        }
        private void miCopyLog_Click(object sender, EventArgs e)
        {
            if (richTextBox1.SelectionLength > 0)
                richTextBox1.Copy();
        }
        private void miPasteLog_Click(object sender, EventArgs e)
        {
            PastePlainTextOrImage();
        }
        private void shareWithQRToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowQRCodeForSelectedText();
        }
        private void searchOnInternetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var popup = new ShowNotePopup(_noteEditorFontSize);
            popup.SearchOnInternetFor(richTextBox1);
        }
        private void openDirToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string logscreensPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logscreens");
            try
            {
                if (!Directory.Exists(logscreensPath))
                Directory.CreateDirectory(logscreensPath);

                var psi = new ProcessStartInfo
                {
                    FileName = logscreensPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the folder:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void viewNotesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string notesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notes");
            try
            {
                if (!Directory.Exists(notesPath))
                Directory.CreateDirectory(notesPath);

                var psi = new ProcessStartInfo
                {
                    FileName = notesPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the folder:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void TemplatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string tplPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
            try {
                if (!Directory.Exists(tplPath))
                Directory.CreateDirectory(tplPath);

                var psi = new ProcessStartInfo
                {
                    FileName = tplPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the templates folder:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void ShowAddReminderDialog()
        {
            Form dlg = new Form
            {
                Text = "Add Reminder",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                ShowInTaskbar = false,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12)
            };

            try
            {
                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    AutoSize = true,
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

                var dtp = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "yyyy-MM-dd HH:mm",
                    ShowUpDown = true,
                    Dock = DockStyle.Top,
                    Value = DateTime.Now
                };
                layout.Controls.Add(dtp, 0, 0);

                var flow = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(0, 8, 0, 0),
                    Anchor = AnchorStyles.None,
                    WrapContents = false
                };

                var ok = new Button
                {
                    Text = "OK",
                    AutoSize = true
                };
                ok.Click += (s, e) =>
                {
                    string stamp = dtp.Value.ToString("yyyy-MM-dd HH:mm");
                    string tag = $"[reminder: {stamp}] ";
                    int pos = richTextBox1.SelectionStart;
                    richTextBox1.Text = richTextBox1.Text.Insert(pos, tag);
                    richTextBox1.SelectionStart = pos + tag.Length;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                var viewBtn = new Button
                {
                    Text = "View All Reminders",
                    AutoSize = true
                };
                viewBtn.Click += (s, e) =>
                {
                    BringAppToFront();
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                    this.BeginInvoke(new Action(() => ShowAllReminders()));
                };

                var cancel = new Button
                {
                    Text = "Cancel",
                    AutoSize = true,
                    DialogResult = DialogResult.Cancel
                };

                flow.Controls.AddRange(new Control[] { ok, viewBtn, cancel });
                layout.Controls.Add(flow, 0, 1);

                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                dlg.Controls.Add(layout);

                dlg.Shown += (s, e) => { dlg.BringToFront(); dlg.Activate(); };

                dlg.ShowDialog(this);
            }
            finally
            {
                dlg?.Dispose();
            }
        }
        private void AddNote_Click(object sender, EventArgs e)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            string tag = $"[note: {timestamp}] ";
            int insertPos = richTextBox1.SelectionStart;
            richTextBox1.Text = richTextBox1.Text.Insert(insertPos, tag);
            richTextBox1.SelectionStart = insertPos + tag.Length;
            ShowNotePopup(timestamp, insertPos, tag);
        }

        private void ShowNotePopup(string timestamp, int insertPos, string displayTag)
        {
            var popup = new ShowNotePopup(_noteEditorFontSize);
            popup.OnPlaceholderRemoval = tag =>
            {
                string txt = richTextBox1.Text;
                var idx = txt.IndexOf(tag, StringComparison.Ordinal);
                int len = idx >= 0 ? tag.Length : 0;

                if (idx < 0)
                {
                    var m = Regex.Match(
                    txt,
                    @"\[\s*note\s*:\s*" + Regex.Escape(timestamp) + @"\s*\]",
                    RegexOptions.IgnoreCase);

                        if (m.Success) { idx = m.Index; len = m.Length; }
                }
                if (idx >= 0 && len > 0 && idx + len <= txt.Length)
                {
                    richTextBox1.Text = txt.Remove(idx, len);
                    richTextBox1.SelectionStart = Math.Min(idx, richTextBox1.TextLength);
                }
            };
            popup.ShowNoteEditor(timestamp,
            insertPos,
            displayTag,
            this);
        }
        bool TryOpenLinkAtPosition(Point location)
        {
            int charIdx = richTextBox1.GetCharIndexFromPosition(location);
            string text = richTextBox1.Text;
            Point p = richTextBox1.GetPositionFromCharIndex(charIdx);
            int lineBottom = p.Y + richTextBox1.Font.Height;

            if (location.Y > lineBottom || charIdx >= text.Length)
            return false;

            var urlRegex = new Regex(@"(https?://|file:///|file:\\\\)[^\s]+",
            RegexOptions.IgnoreCase);

            foreach (Match m in urlRegex.Matches(text))
            {
                int s = m.Index, e = s + m.Length;
                if (charIdx >= s && charIdx < e)
                {
                    richTextBox1.SelectionStart = s;
                    richTextBox1.SelectionLength = 0;
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = m.Value,
                            UseShellExecute = true
                        });
                        richTextBox1.Focus();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Unable to open link: " + ex.Message,
                        "Error", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    }
                    return true;
                }
            }
            var imgRegex = new Regex(@"\[image:\s*(?<name>[^\]]+)\]",
            RegexOptions.IgnoreCase);

            foreach (Match m in imgRegex.Matches(text))
            {
                int s = m.Index, e = s + m.Length;
                if (charIdx >= s && charIdx < e)
                {
                    richTextBox1.SelectionStart = e;
                    richTextBox1.SelectionLength = 0;

                    string fileBase = m.Groups["name"].Value.Trim();
                    string relPath = Path.Combine("logscreens", fileBase + ".png");
                    string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relPath);

                    if (File.Exists(fullPath))
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fullPath,
                        UseShellExecute = true
                    });
                    else
                    MessageBox.Show("File not found:\n" + fullPath,
                    "Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                    return true;
                }
            }

            var noteRegex = new Regex(@"\[note:\s*(?<name>[^\]]+)\]",
            RegexOptions.IgnoreCase);

            foreach (Match m in noteRegex.Matches(text))
            {
                int s = m.Index, e = s + m.Length;
                if (charIdx >= s && charIdx < e)
                {
                    richTextBox1.SelectionStart = e;
                    richTextBox1.SelectionLength = 0;
                    string noteName = m.Groups["name"].Value.Trim();
                    string notePath = Path.Combine("notes", noteName + ".rtf");
                    string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, notePath);
                    if (File.Exists(fullPath))
                    {
                        var popup = new ShowNotePopup(_noteEditorFontSize);
                        popup.ShowNoteEditor(noteName, s, m.Value, this);
                    }
                    else
                    {
                        MessageBox.Show("Note file not found:\n" + fullPath,
                        "Error", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    }
                    return true;
                }
            }

            return false;
        }


        private void richTextBox1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            return; // we only care about left‑clicks here

            // Modifier keys at the time of the click
            // Ctrl+LeftClick
            if (ModifierKeys != Keys.Control)
            return;

            TryOpenLinkAtPosition(e.Location);
        }
        private void richTextBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            return;

            TryOpenLinkAtPosition(e.Location);
        }
        private void richTextBox1_MouseMove(object sender, MouseEventArgs e)
        {
            int charIdx = richTextBox1.GetCharIndexFromPosition(e.Location);
            string text = richTextBox1.Text;
            Regex rxImg = new Regex(@"\[image:\s*(?<file>.+?)\]");
            Regex rxNote = new Regex(@"\[note:\s*(?<timestamp>\d{4}-\d{2}-\d{2}_\d{6})\]");
            bool overMatch = false;

            foreach (Match m in rxImg.Matches(text))
            {
                int s = m.Index, e2 = s + m.Length;
                if (charIdx >= s && charIdx < e2) { overMatch = true; break; }
            }
            if (!overMatch)
            {
                foreach (Match m in rxNote.Matches(text))
                {
                    int s = m.Index, e2 = s + m.Length;
                    if (charIdx >= s && charIdx < e2) { overMatch = true; break; }
                }
            }
            Cursor = overMatch ? Cursors.Hand : Cursors.IBeam;
        }
        private void fontSizeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (int.TryParse(fontSizeComboBox.SelectedItem?.ToString(), out int size))
            {
                richTextBox1.Font = new Font(richTextBox1.Font.FontFamily, size);
                SaveAppData();
                UpdateLastEditedLabelPosition();
            }
        }
        private void timestampButton_Click(object sender, EventArgs e)
        {
            InsertTimestamp();
        }

        private void dataInfoButton_Click(object sender, EventArgs e)
        {
            InfoForm.ShowWindow(this);
        }
        private void richTextBox1_LinkClicked(object sender, LinkClickedEventArgs e)
        {

        }
        private void findToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowFindDialog();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.N) && tabControl1.SelectedTab == tab1)
            {
                AddNote_Click(this, EventArgs.Empty);
                return true;
            }
            if (keyData == (Keys.Control | Keys.F) && tabControl1.SelectedTab == tab1)
            {
                ShowFindDialog();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
