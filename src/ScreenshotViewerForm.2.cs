using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FirstInfoView;

using System;

internal sealed class ScreenshotViewerForm : Form
{
    private static ScreenshotViewerForm s_instance;
    private IReadOnlyList<ScreenshotRecord> _screenshots;
    private readonly PictureBox _display;
    private readonly Label _lblTimestamp;
    private readonly Label _lblDetails;
    private readonly Label _lblPosition;
    private readonly TrackBar _trackBar;
    private readonly Button _btnPrev;
    private readonly Button _btnNext;
    private bool _trackBarChanging;
    private int _currentIndex;

    public ScreenshotViewerForm(IReadOnlyList<ScreenshotRecord> screenshots, int startIndex)
    {
        if (screenshots == null || screenshots.Count == 0)
        {
            throw new ArgumentException("At least one screenshot is required", nameof(screenshots));
        }

        _screenshots = screenshots;
        _trackBar = new TrackBar();
        _currentIndex = Math.Clamp(startIndex, 0, screenshots.Count - 1);

        Text = "Viewer";
        StartPosition = FormStartPosition.Manual;

        MinimumSize = new Size(640, 480);
        KeyPreview = true;

        // Explicit positioning when owner exists
        Load += (s, e) =>
        {
            if (Owner != null && !Owner.IsDisposed)
            {
                int x = Owner.Left + (Owner.Width - this.Width) / 2;
                int y = Owner.Top + (Owner.Height - this.Height) / 2;
                this.Location = new Point(x, y);
            }
        };

        _display = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(30, 30, 30)
        };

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

        var buttonsPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0),
            Margin = new Padding(0),
            WrapContents = false
        };

        buttonsPanel.Controls.Add(_btnPrev);
        buttonsPanel.Controls.Add(_btnNext);
        buttonsPanel.Controls.Add(_lblPosition);

        _trackBar.Dock = DockStyle.Fill;
        _trackBar.Minimum = 0;
        _trackBar.Maximum = Math.Max(0, _screenshots.Count - 1);
        _trackBar.TickFrequency = 1;
        _trackBar.SmallChange = 1;
        _trackBar.LargeChange = Math.Max(1, Math.Min(5, _screenshots.Count - 1));
        _trackBar.Enabled = _screenshots.Count > 1;
        _trackBar.TickStyle = TickStyle.BottomRight;

        layout.Controls.Add(_display, 0, 0);
        layout.Controls.Add(infoPanel, 0, 1);
        layout.Controls.Add(buttonsPanel, 0, 2);
        layout.Controls.Add(_trackBar, 0, 3);
        Controls.Add(layout);

        _btnPrev.Click += (_, _) => Navigate(-1);
        _btnNext.Click += (_, _) => Navigate(1);
        _trackBar.ValueChanged += (s, e) => HandleTrackBarValueChanged();
        KeyDown += ScreenshotViewerForm_KeyDown;

        UpdateNavigationState();
        UpdateDisplayedScreenshot();

        s_instance = this;

        FormClosed += (_, _) => s_instance = null;
    }

    public void UpdateScreenshots(IReadOnlyList<ScreenshotRecord> screenshots, int startIndex)
    {
        if (screenshots == null || screenshots.Count == 0)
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

    public static void ShowViewer(Form owner, IReadOnlyList<ScreenshotRecord> screenshots, int startIndex)
    {
        if (screenshots == null || screenshots.Count == 0)
        {
            return;
        }

        if (s_instance != null && !s_instance.IsDisposed)
        {
            s_instance.UpdateScreenshots(screenshots, startIndex);

            if (!s_instance.Visible)
            {
                s_instance.Show(owner);
            }

            if (s_instance.WindowState == FormWindowState.Minimized)
            {
                s_instance.WindowState = FormWindowState.Normal;
            }

            try
            {
                s_instance.BringToFront();
                s_instance.Activate();
            }
            catch
            {
                // ignore if we cannot activate the window
            }

            return;
        }

        s_instance = new ScreenshotViewerForm(screenshots, startIndex);

        s_instance.Show(owner);
    }

    public static void ShowViewer(Form owner, IReadOnlyList<ScreenshotRecord> screenshots, string reference)
    {
        if (screenshots == null || screenshots.Count == 0)
        {
            return;
        }

        int index = FindIndexForReference(screenshots, reference);
        ShowViewer(owner, screenshots, index);
    }

    private static int FindIndexForReference(IReadOnlyList<ScreenshotRecord> screenshots, string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return 0;
        }

        for (int i = 0; i < screenshots.Count; i++)
        {
            if (string.Equals(screenshots[i].Reference, reference, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return 0;
    }

    private void ScreenshotViewerForm_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left)
        {
            Navigate(-1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Right)
        {
            Navigate(1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void HandleTrackBarValueChanged()
    {
        if (_trackBarChanging)
        {
            return;
        }

        _currentIndex = _trackBar.Value;
        UpdateDisplayedScreenshot();
    }

    private void Navigate(int delta)
    {
        if (_screenshots.Count <= 1)
        {
            return;
        }

        _currentIndex = (_currentIndex + delta) % _screenshots.Count;
        if (_currentIndex < 0)
        {
            _currentIndex += _screenshots.Count;
        }

        UpdateDisplayedScreenshot();
    }

    private void UpdateNavigationState()
    {
        bool canNavigate = _screenshots.Count > 1;
        _btnPrev.Enabled = canNavigate;
        _btnNext.Enabled = canNavigate;
        _trackBar.Enabled = canNavigate;
    }

    private void UpdateDisplayedScreenshot()
    {
        var screenshot = _screenshots[_currentIndex];

        Text = $"Viewer ({_currentIndex + 1}/{_screenshots.Count})";

        _lblTimestamp.Text = screenshot.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        _lblDetails.Text = $"{screenshot.Source} • Quality: {(screenshot.Quality.HasValue ? screenshot.Quality.Value.ToString() : "n/a")} • {FormatFileSize(screenshot.SizeBytes)}";
        _lblPosition.Text = $"{_currentIndex + 1}/{_screenshots.Count}";

        _trackBarChanging = true;
        _trackBar.Value = _currentIndex;
        _trackBarChanging = false;

        UpdateScreenshotImage(screenshot);
    }

    private void UpdateScreenshotImage(ScreenshotRecord screenshot)
    {
        var oldImage = _display.Image;

        try
        {
            using var stream = new MemoryStream(screenshot.ImageData);
            using var img = Image.FromStream(stream);
            _display.Image = new Bitmap(img);
        }
        finally
        {
            if (oldImage != null && oldImage != _display.Image)
            {
                oldImage.Dispose();
            }
        }
    }

    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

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
