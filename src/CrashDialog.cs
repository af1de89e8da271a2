/*
 * Shows a modal, always-on-top error dialog containing an optional bundled GIF image, a bold
 * headline, the message, a bold status line, a link to the log file, and Copy details and OK
 * buttons. ShowBlocking is the entry point: it picks an STA thread, and ShowCore builds, shows and
 * disposes one dialog. The constructor lays everything out in a one-column TableLayoutPanel and
 * then applies the dark theme and a red accent. The Shown handler sets focus and plays a system
 * sound.
 */
using System.Diagnostics;
using System.Media;
using System.Reflection;
using System.Threading;

namespace FirstInfoView
{
    internal sealed class CrashDialog : Form
    {
        private const string GifResourceName = "FirstInfoView.Resources.crash_image.gif";

        /// <summary>
        /// Image.FromStream needs its stream to stay open for as long as the image is used, so the
        /// resource is copied into this stream, which is kept and disposed after the image.
        /// </summary>
        private readonly MemoryStream _gifStream;
        private readonly Image _gif;
        private readonly Font _headlineFont;
        private readonly ToolTip _toolTip = new ToolTip();

        private CrashDialog(
            string headline,
            string message,
            string status,
            string errorLogPath,
            string copyText,
            bool canContinue,
            bool darkMode)
        {
            Text = "FirstInfoView";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.Font;
            Padding = new Padding(16);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            TableLayoutPanel root = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill
            };

            try
            {
                // A missing resource gives null and the dialog simply has no picture; the resource
                // stream itself is disposed once it has been copied.
                using (Stream? resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GifResourceName))
                {
                    if (resourceStream != null)
                    {
                        _gifStream = new MemoryStream();
                        resourceStream.CopyTo(_gifStream);
                        _gifStream.Position = 0;
                        _gif = Image.FromStream(_gifStream);
                        root.Controls.Add(new PictureBox
                        {
                            Image = _gif,
                            Size = _gif.Size,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Anchor = AnchorStyles.None,
                            Margin = new Padding(0, 0, 0, 12)
                        });
                    }
                }
            }
            catch
            {
                // The dialog remains usable when the bundled image cannot be displayed.
            }

            // It is derived from the form font so it scales with it; one bold instance serves both
            // headline and status and is disposed with the dialog.
            _headlineFont = new Font(Font, FontStyle.Bold);
            Label[] messageLabels = new[]
            {
                CreateTextLabel(headline, _headlineFont),
                CreateTextLabel(message, null),
                CreateTextLabel(status, _headlineFont),
                CreateErrorLogLink(errorLogPath)
            };
            foreach (Label label in messageLabels)
            {
                root.Controls.Add(label);
            }

            // DialogResult.OK makes a click close the modal dialog; the caption reads Close when
            // the application cannot continue.
            Button okButton = new Button
            {
                Text = canContinue ? "OK" : "Close",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                MinimumSize = new Size(90, 28),
                Anchor = AnchorStyles.Right
            };
            Button copyButton = new Button
            {
                Text = "Copy details",
                AutoSize = true,
                MinimumSize = new Size(90, 28),
                Margin = new Padding(0, 3, 8, 3)
            };
            // The caption doubles as feedback and turns into Copied or Copy failed, depending on
            // what SafeClipboard.SetText reports.
            copyButton.Click += (_, _) =>
            {
                copyButton.Text = SafeClipboard.SetText(copyText) ? "Copied" : "Copy failed";
            };

            // Column 0 auto-sizes to the copy button and column 1 takes the remaining width, so
            // with the anchors set below, copy sits at the left edge and OK at the right.
            TableLayoutPanel buttonPanel = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0)
            };
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            copyButton.Anchor = AnchorStyles.Left;
            copyButton.Margin = new Padding(0, 3, 0, 3);
            okButton.Anchor = AnchorStyles.Right;
            okButton.Margin = new Padding(0, 3, 0, 3);
            buttonPanel.Controls.Add(copyButton, 0, 0);
            buttonPanel.Controls.Add(okButton, 1, 0);

            root.Controls.Add(buttonPanel);

            Controls.Add(root);
            AcceptButton = okButton;
            CancelButton = okButton;

            // Theming runs after all controls are added so every child of root and of the button
            // panel is reached; the 16-pixel padding is set again after the theme calls.
            if (darkMode)
            {
                ThemeManager.ApplyDarkToForm(this);
                foreach (Control child in root.Controls)
                {
                    ThemeManager.ApplyDarkToControl(child);
                }
                foreach (Control child in buttonPanel.Controls)
                {
                    ThemeManager.ApplyDarkToControl(child);
                }
                ThemeManager.ApplyDarkToControl(root);
                Padding = new Padding(16);
            }

            // Every text row, including the link and its hover and visited states, gets the same
            // red; it is brighter in dark mode so it stays readable on the dark background.
            Color accent = darkMode ? Color.FromArgb(255, 110, 100) : Color.FromArgb(196, 43, 28);
            foreach (Label label in messageLabels)
            {
                label.ForeColor = accent;
                if (label is LinkLabel errorLogLabel)
                {
                    errorLogLabel.LinkColor = accent;
                    errorLogLabel.ActiveLinkColor = accent;
                    errorLogLabel.VisitedLinkColor = accent;
                }
            }

            // OK is focused first and is first in tab order; the link label has TabStop off, so
            // Tab moves only between the two buttons.
            ActiveControl = okButton;
            okButton.TabIndex = 0;
            copyButton.TabIndex = 1;

            // Focus is set again once the window is visible; the Hand sound marks a fatal error
            // and Exclamation a recoverable one.
            Shown += (_, _) =>
            {
                okButton.Focus();
                try
                {
                    (canContinue ? SystemSounds.Exclamation : SystemSounds.Hand).Play();
                }
                catch
                {
                    // The dialog may be used where sound is unavailable.
                }
            };
        }

        /// <summary>
        /// A height of 0 in MaximumSize leaves the height unbounded, so AutoSize wraps long text at
        /// 420 pixels and grows downward; with UseMnemonic off, ampersands show literally.
        /// </summary>
        private static Label CreateTextLabel(string text, Font? font)
        {
            Label label = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(0, 0, 0, 12),
                UseMnemonic = false
            };
            if (font != null)
            {
                label.Font = font;
            }
            return label;
        }

        /// <summary>
        /// Only the file name is clickable and the full path goes in the tooltip; for a log named
        /// error.log the text is the 24-character prefix plus the name, so LinkArea starts at 24
        /// with length 9.
        /// </summary>
        private LinkLabel CreateErrorLogLink(string errorLogPath)
        {
            string fileName = Path.GetFileName(errorLogPath);
            LinkLabel link = new LinkLabel
            {
                Text = "Details were written to " + fileName,
                LinkArea = new LinkArea("Details were written to ".Length, fileName.Length),
                LinkBehavior = LinkBehavior.AlwaysUnderline,
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(0, 0, 0, 12),
                UseMnemonic = false,
                TabStop = false
            };

            _toolTip.SetToolTip(link, errorLogPath);
            // Opens Explorer with the log file selected, or just its folder if the file is
            // missing; the process object is disposed at once and any launch failure is ignored.
            link.LinkClicked += (_, _) =>
            {
                try
                {
                    if (File.Exists(errorLogPath))
                    {
                        Process.Start("explorer.exe", "/select,\"" + errorLogPath + "\"")?.Dispose();
                    }
                    else
                    {
                        Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(errorLogPath) + "\"")?.Dispose();
                    }
                }
                catch
                {
                }
            };

            return link;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _gif?.Dispose();
                _gifStream?.Dispose();
                _headlineFont.Dispose();
                _toolTip.Dispose();
            }
        }

        /// <summary>
        /// Windows Forms dialogs need an STA thread. On one, the dialog is shown right here in the
        /// app's theme; otherwise a foreground STA thread shows it in the light theme, and Join
        /// blocks the caller until it is closed.
        /// </summary>
        public static void ShowBlocking(
            string headline,
            string message,
            string status,
            string errorLogPath,
            string copyText,
            bool canContinue)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                ShowCore(headline, message, status, errorLogPath, copyText, canContinue, IsAppInDarkMode());
                return;
            }

            Thread uiThread = new Thread(() =>
            {
                ShowCore(headline, message, status, errorLogPath, copyText, canContinue, false);
            });
            uiThread.IsBackground = false;
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            uiThread.Join();
        }

        private static void ShowCore(
            string headline,
            string message,
            string status,
            string errorLogPath,
            string copyText,
            bool canContinue,
            bool darkMode)
        {
            using (CrashDialog dialog = new CrashDialog(headline, message, status, errorLogPath, copyText, canContinue, darkMode))
            {
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Reads IsDarkMode from the first open Form1; if there is no such form, or any exception
        /// occurs while checking, the result is light mode.
        /// </summary>
        private static bool IsAppInDarkMode()
        {
            try
            {
                return Application.OpenForms.OfType<Form1>().FirstOrDefault()?.IsDarkMode ?? false;
            }
            catch
            {
                return false;
            }
        }
    }
}
