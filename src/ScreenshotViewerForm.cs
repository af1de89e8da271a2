/*
 * Shows one screenshot at a time from a list of records in a single reusable viewer window,
 * browsed with arrow buttons, Left/Right keys or a slider, with Escape to close. The static
 * ShowViewer methods either create the window or push a new list into the open one through
 * UpdateScreenshots; the open window is tracked in a static field that is cleared on close. Every
 * navigation path ends in UpdateDisplayedScreenshot, which refreshes the captions, moves the
 * slider under a guard flag and decodes the image bytes into a fresh bitmap. The context menu
 * copies the shown bitmap, or deletes the current record from the tracker store and rebuilds the
 * list without it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FirstInfoView
{
    internal sealed class ScreenshotViewerForm : Form
    {
        /// <summary>
        /// Holds the open viewer so ShowViewer can reuse it; it is set on creation and cleared when
        /// the form closes.
        /// </summary>
        private static ScreenshotViewerForm? s_instance;

        private IReadOnlyList<ScreenshotRecord> _screenshots;
        private readonly PictureBox _display;
        private readonly Label _lblTimestamp;
        private readonly Label _lblDetails;
        private readonly Label _lblPosition;
        private readonly TrackBar _trackBar;
        private readonly Button _btnPrev;
        private readonly Button _btnNext;
        /// <summary>
        /// Set while UpdateDisplayedScreenshot moves the slider itself, so the ValueChanged handler
        /// does not mistake that for a user move and redisplay.
        /// </summary>
        private bool _trackBarChanging;
        /// <summary>
        /// Index of the shown record, kept within 0..Count-1 by clamping, by the wrap-around in
        /// Navigate and by the delete logic.
        /// </summary>
        private int _currentIndex;

        public ScreenshotViewerForm(IReadOnlyList<ScreenshotRecord> screenshots, int startIndex)
        {
            // An empty list is rejected because every display path reads
            // _screenshots[_currentIndex].
            if (screenshots is null || screenshots.Count == 0)
            {
                throw new ArgumentException("At least one screenshot is required", nameof(screenshots));
            }

            _screenshots = screenshots;
            _trackBar = new TrackBar();
            // Out-of-range start indexes are clamped: with 3 screenshots, 7 becomes 2 and -1
            // becomes 0.
            _currentIndex = Math.Clamp(startIndex, 0, screenshots.Count - 1);

            Text = "Viewer";
            // Manual placement lets the Load handler below set the position itself.
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(640, 480);
            // KeyPreview routes arrow and Escape keys to the form's KeyDown handler even when a
            // child control has focus.
            KeyPreview = true;

            // ensure centering relative to owner if available when form loads
            this.Load += (s, e) =>
            {
                // Centers the form over the owner's bounds: an owner at Left 100 and Width 1000
                // with this form 640 wide gives x = 100 + 180 = 280. Without a live owner, the
                // default location is kept.
                if (Owner != null && !Owner.IsDisposed)
                {
                    var x = Owner.Left + (Owner.Width - Width) / 2;
                    var y = Owner.Top + (Owner.Height - Height) / 2;
                    Location = new Point(x, y);
                }
            };

            _display = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(30, 30, 30)
            };

            // Context menu for screenshot actions (Copy / Delete)
            var viewerMenu = new ContextMenuStrip();
            var viewerMiCopy = new ToolStripMenuItem("Copy");
            viewerMiCopy.Click += (_, _) => CopyScreenshotToClipboard();
            var viewerMiDelete = new ToolStripMenuItem("Delete");
            viewerMiDelete.Click += (_, _) => DeleteCurrentScreenshotFromTracker();
            viewerMenu.Items.Add(viewerMiCopy);
            viewerMenu.Items.Add(viewerMiDelete);
            // The Copy/Delete menu is attached only to the picture area.
            _display.ContextMenuStrip = viewerMenu;

            _lblTimestamp = new Label
            {
                AutoSize = true,
                Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
                ForeColor = Color.Black
            };

            _lblDetails = new Label
            {
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Regular)
            };

            _lblPosition = new Label
            {
                AutoSize = true,
                Font = new Font(Font.FontFamily, 9f),
                ForeColor = Color.Black,
                Margin = new Padding(10, 8, 0, 0)
            };

            _btnPrev = new Button
            {
                Text = "←",
                Width = 40,
                Height = 30
            };

            _btnNext = new Button
            {
                Text = "→",
                Width = 40,
                Height = 30
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(10),
                BackColor = Color.White
            };
            // The picture row takes all remaining height, while the caption, button and slider
            // rows size to their content.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var infoPanel = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Fill,
                AutoSize = true
            };
            infoPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            infoPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            infoPanel.Controls.Add(_lblTimestamp, 0, 0);
            infoPanel.Controls.Add(_lblDetails, 0, 1);

            var buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(0),
                Margin = new Padding(0),
                WrapContents = false
            };
            buttonPanel.Controls.Add(_btnPrev);
            buttonPanel.Controls.Add(_btnNext);
            buttonPanel.Controls.Add(_lblPosition);

            _trackBar.Dock = DockStyle.Fill;
            _trackBar.Minimum = 0;
            // The slider's range maps one-to-one onto list indexes.
            _trackBar.Maximum = Math.Max(0, _screenshots.Count - 1);
            _trackBar.TickFrequency = 1;
            _trackBar.SmallChange = 1;
            // A page step is the smaller of 5 and Count-1, but at least 1: 3 screenshots give 2,
            // and a single one gives 1.
            _trackBar.LargeChange = Math.Max(1, Math.Min(5, _screenshots.Count - 1));
            _trackBar.Enabled = _screenshots.Count > 1;
            _trackBar.TickStyle = TickStyle.BottomRight;

            layout.Controls.Add(_display, 0, 0);
            layout.Controls.Add(infoPanel, 0, 1);
            layout.Controls.Add(buttonPanel, 0, 2);
            layout.Controls.Add(_trackBar, 0, 3);
            Controls.Add(layout);

            _btnPrev.Click += (_, _) => Navigate(-1);
            _btnNext.Click += (_, _) => Navigate(1);
            _trackBar.ValueChanged += (s, e) => HandleTrackBarValueChanged();
            KeyDown += ScreenshotViewerForm_KeyDown;

            // The slider range is already set at this point, so the Value assigned in
            // UpdateDisplayedScreenshot falls within it.
            UpdateNavigationState();
            UpdateDisplayedScreenshot();

            // Keep reference to this instance while open
            s_instance = this;
            // Clearing the static reference makes the next ShowViewer call create a new form
            // instead of touching a closed one.
            FormClosed += (_, _) =>
            {
                s_instance = null;
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Determine whether the form that opened this viewer (owner) is dark.
            bool ownerIsDark = (Owner is InfoForm of && of.BackColor == ThemeManager.DarkFormBack)
                || Application.OpenForms.OfType<InfoForm>().FirstOrDefault()?.BackColor == ThemeManager.DarkFormBack
                || Application.OpenForms.OfType<Form1>().FirstOrDefault()?.IsDarkMode == true;

            // Dark mode is read from the owning InfoForm's back color, then from the first open
            // InfoForm, then from the first Form1's IsDarkMode. When none of them match, the light
            // colors set in the constructor stay.
            if (!ownerIsDark) return;

            // Apply dark theme to this viewer
            BackColor = ThemeManager.DarkFormBack;
            ForeColor = ThemeManager.DarkText;
            ThemeManager.ApplyDarkToControl(this);
            ThemeManager.UseImmersiveDarkMode(this, true);

            // Make the image panel match dark theme
            _display.BackColor = ThemeManager.DarkControlBack;
        }

        /// <summary>
        /// Replaces the list and the position in place and reapplies the slider range and button
        /// states. A null or empty list is ignored and the current content stays. ShowViewer uses
        /// this to reuse the window, and so does the delete path.
        /// </summary>
        public void UpdateScreenshots(IReadOnlyList<ScreenshotRecord> screenshots, int startIndex)
        {
            if (screenshots is null || screenshots.Count == 0)
            {
                return;
            }

            _screenshots = screenshots;
            _currentIndex = Math.Clamp(startIndex, 0, screenshots.Count - 1);

            _trackBar.Minimum = 0;
            _trackBar.Maximum = Math.Max(0, screenshots.Count - 1);
            _trackBar.LargeChange = Math.Max(1, Math.Min(5, screenshots.Count - 1));
            _trackBar.Enabled = screenshots.Count > 1;

            UpdateNavigationState();
            UpdateDisplayedScreenshot();
        }

        /// <summary>
        /// Reuses the live instance if there is one, showing, restoring and activating it as
        /// needed; otherwise it creates a new viewer owned by owner and shows it.
        /// </summary>
        public static void ShowViewer(Form owner, IReadOnlyList<ScreenshotRecord> screenshots, int startIndex)
        {
            if (screenshots is null || screenshots.Count == 0)
            {
                return;
            }

            if (s_instance != null && !s_instance.IsDisposed)
            {
                // Update content of existing viewer and bring it to front
                s_instance.UpdateScreenshots(screenshots, startIndex);
                if (!s_instance.Visible)
                {
                    s_instance.Show(owner);
                }

                if (s_instance.WindowState == FormWindowState.Minimized)
                {
                    s_instance.WindowState = FormWindowState.Normal;
                }

                // Activation errors are ignored, because the content has already been updated.
                try
                {
                    s_instance.BringToFront();
                    s_instance.Activate();
                }
                catch
                {
                    // Ignore activation exceptions
                }

                return;
            }

            // Create new singleton viewer
            s_instance = new ScreenshotViewerForm(screenshots, startIndex);
            s_instance.Show(owner);
        }

        /// <summary>
        /// Opens the viewer at the record whose Reference matches the given reference.
        /// </summary>
        public static void ShowViewer(Form owner, IReadOnlyList<ScreenshotRecord> screenshots, string reference)
        {
            if (screenshots is null || screenshots.Count == 0)
            {
                return;
            }

            var startIndex = FindIndexForReference(screenshots, reference);
            ShowViewer(owner, screenshots, startIndex);
        }

        /// <summary>
        /// Returns the index of the first record whose Reference equals reference under ordinal,
        /// case-insensitive comparison. A blank reference and a failed match both fall back to 0,
        /// the first screenshot.
        /// </summary>
        private static int FindIndexForReference(IReadOnlyList<ScreenshotRecord> screenshots, string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
            {
                return 0;
            }

            for (var i = 0; i < screenshots.Count; i++)
            {
                if (string.Equals(screenshots[i].Reference, reference, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Setting Handled stops the arrow keys from also moving the focused control, such as the
        /// slider.
        /// </summary>
        private void ScreenshotViewerForm_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                Navigate(-1);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Right)
            {
                Navigate(1);
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A user move of the slider sets the index directly from the slider's value.
        /// </summary>
        private void HandleTrackBarValueChanged()
        {
            if (_trackBarChanging)
            {
                return;
            }

            _currentIndex = _trackBar.Value;
            UpdateDisplayedScreenshot();
        }

        /// <summary>
        /// Steps with wrap-around. With 5 screenshots, index 0 and delta -1 gives (0 - 1) % 5 = -1,
        /// which is corrected to 4; index 4 and delta 1 gives 0. With a single screenshot it does
        /// nothing.
        /// </summary>
        private void Navigate(int delta)
        {
            if (_screenshots.Count <= 1)
            {
                return;
            }

            _currentIndex = (_currentIndex + delta) % _screenshots.Count;
            // In C#, the remainder takes the sign of the dividend, so stepping back from 0 needs
            // this correction.
            if (_currentIndex < 0)
            {
                _currentIndex += _screenshots.Count;
            }

            UpdateDisplayedScreenshot();
        }

        /// <summary>
        /// The buttons and the slider are disabled when there is nothing to step to.
        /// </summary>
        private void UpdateNavigationState()
        {
            var hasMultiple = _screenshots.Count > 1;
            _btnPrev.Enabled = hasMultiple;
            _btnNext.Enabled = hasMultiple;
            _trackBar.Enabled = hasMultiple;
        }

        private void UpdateDisplayedScreenshot()
        {
            var screenshot = _screenshots[_currentIndex];

            // Positions are shown one-based, for example "Viewer (3/10)" for index 2 of 10.
            Text = $"Viewer ({_currentIndex + 1}/{_screenshots.Count})";
            _lblTimestamp.Text = screenshot.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
            // Quality shows "n/a" when it has no value.
            _lblDetails.Text = $"{screenshot.Source} • Quality: {(screenshot.Quality.HasValue ? screenshot.Quality.Value.ToString() : "n/a")} • {FormatFileSize(screenshot.SizeBytes)}";
            _lblPosition.Text = $"{_currentIndex + 1}/{_screenshots.Count}";

            // The guard flag prevents this programmatic Value change from re-entering
            // HandleTrackBarValueChanged.
            _trackBarChanging = true;
            _trackBar.Value = _currentIndex;
            _trackBarChanging = false;

            UpdateScreenshotImage(screenshot);
        }

        /// <summary>
        /// Decodes ImageData into a standalone Bitmap copy, so the memory stream and the decoded
        /// image can be disposed at once. The previous image is disposed only when it was actually
        /// replaced, so a failed decode leaves the old picture shown and intact.
        /// </summary>
        private void UpdateScreenshotImage(ScreenshotRecord screenshot)
        {
            var oldImage = _display.Image;
            try
            {
                using var ms = new MemoryStream(screenshot.ImageData);
                using var original = Image.FromStream(ms);
                _display.Image = new Bitmap(original);
            }
            finally
            {
                if (oldImage != null && oldImage != _display.Image)
                {
                    oldImage.Dispose();
                }
            }
        }

        private void CopyScreenshotToClipboard()
        {
            // There is nothing to copy until an image has been shown.
            if (_display.Image is null) return;

            try
            {
                // Clipboard errors are shown in a warning box instead of escaping from the menu
                // click.
                Clipboard.SetImage(_display.Image);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Copy failed: {ex.Message}", "Copy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks for confirmation, deletes the current record and its image links, then shows the
        /// remaining list or closes when none are left.
        /// </summary>
        private void DeleteCurrentScreenshotFromTracker()
        {
            if (_currentIndex < 0 || _currentIndex >= _screenshots.Count) return;

            // Determine whether this viewer or parent is dark — show themed ConfirmDialog
            bool isDark = this.BackColor == ThemeManager.DarkFormBack || (Owner is InfoForm of && of.BackColor == ThemeManager.DarkFormBack);
            // The confirm dialog uses dark styling when this viewer or its InfoForm owner has the
            // dark back color, and its default answer is No.
            using var dlg = new ConfirmDialog("Are you sure you want to remove this screenshot from the tracker?", "Delete screenshot", DialogResult.No, isDark);
            if (dlg.ShowDialog(this) != DialogResult.Yes)
            {
                return;
            }

            // Delete the screenshot from the table
            var screenshot = _screenshots[_currentIndex];
            // The delete is keyed on the record's Reference, and the same value is passed on to
            // remove image links.
            var deleted = TrackerScreenshotStore.DeleteScreenshotByReference(screenshot.Reference);

            // Also remove image links that point to this screenshot
            try
            {
                // Link cleanup runs even if the store delete failed, and any exception it throws
                // is swallowed.
                Form1.RemoveImageLinksForImageTimestamp(screenshot.Reference);
            }
            catch { /* Swallow - best-effort cleanup */ }

            if (!deleted)
            {
                MessageBox.Show(this, "Screenshot could not be removed from the tracker.", "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Update local list and viewer state
            var updated = _screenshots.Where((_, i) => i != _currentIndex).ToList();

            // If no screenshots remain, close the viewer; otherwise point to nearest remaining index
            if (updated.Count == 0)
            {
                Close();
                return;
            }

            // Keeps the same index, which now holds the next screenshot, unless the last one was
            // removed. Removing index 2 of 3 leaves 2 items and moves to index 1.
            var newIndex = _currentIndex >= updated.Count ? updated.Count - 1 : _currentIndex;
            UpdateScreenshots(updated, newIndex);

        }


        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB, printing up to two
        /// decimals: 1536 gives "1.5 KB" and 1048576 gives "1 MB". Larger sizes stay in GB, and
        /// values under 1024, negatives included, stay in B.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB" };
            double value = bytes;
            var index = 0;
            while (value >= 1024 && index < suffixes.Length - 1)
            {
                value /= 1024;
                index++;
            }

            return $"{value:0.##} {suffixes[index]}";
        }

        /// <summary>
        /// Also releases the last bitmap created by UpdateScreenshotImage.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _display.Image?.Dispose();
                _trackBar.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
