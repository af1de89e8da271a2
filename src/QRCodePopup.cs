/*
 * Shows selected text as a QR code in a small fixed dialog. ShowQRCodeForText is the entry point:
 * it collapses whitespace, rejects empty or over-1500-character results with a centered notice,
 * and only then builds the popup. The constructor lays out the controls, follows the shared icon
 * status, applies the dark theme and renders the code into the picture box. If rendering throws,
 * the popup closes itself and the caller checks IsDisposed to say so instead of showing it
 * modally. The picture box image is the only source the copy button reads.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Media;
using QRCoder;

namespace FirstInfoView;

public class QRCodePopup : Form
{
    private PictureBox? qrPictureBox;
    private Label? titleLabel;
    private Label? contentLabel;
    private Label? instructionLabel;
    private Button? copyButton;
    private Button? closeButton;
    private string? originalText;
    /// <summary>
    /// Kept in a field so the same delegate instance can be removed from the static event when the
    /// form closes.
    /// </summary>
    private EventHandler<bool>? iconStatusChangedHandler;
    private readonly bool _darkMode;

    /// <summary>
    /// Order matters: InitializeComponent must run first because theming, QR generation and the
    /// content preview all dereference the controls with the null-forgiving operator.
    /// </summary>
    public QRCodePopup(string selectedText, bool darkMode = false)
    {
        InitializeComponent();
        originalText = selectedText;
        _darkMode = darkMode;

        UpdateFormIcon();
        // Invoke runs the icon update on the form's UI thread whichever thread raises the event,
        // and the handle and disposal checks avoid Invoke on a window that does not exist yet or
        // is already gone.
        iconStatusChangedHandler = (s, enabled) =>
        {
            if (IsHandleCreated && !IsDisposed)
            {
                Invoke((MethodInvoker)UpdateFormIcon);
            }
        };
        IconHelper.TimelineCaptureStatusChanged += iconStatusChangedHandler;
        // The event is static, so without this unsubscribe it would keep a reference to every
        // closed popup and keep calling into it.
        FormClosed += (s, e) =>
        {
            if (iconStatusChangedHandler is not null)
                IconHelper.TimelineCaptureStatusChanged -= iconStatusChangedHandler;
        };
        Disposed += (s, e) => qrPictureBox?.Image?.Dispose();

        // Add keyboard handling
        KeyPreview = true;
        KeyDown += QRCodePopup_KeyDown;
        
        // Apply dark theme if enabled
        if (_darkMode)
        {
            ApplyDarkTheme();
        }

        // Generate QR code first, then display content
        if (!GenerateQRCode(selectedText))
        {
            // Close on a form whose window was never created disposes it without FormClosed, so the
            // handler is removed here, and ShowQRCodeForText reads IsDisposed to skip ShowDialog.
            IconHelper.TimelineCaptureStatusChanged -= iconStatusChangedHandler;
            Close();
            return;
        }
        DisplayContent(selectedText);
    }

    private void InitializeComponent()
    {
        qrPictureBox = new PictureBox();
        titleLabel = new Label();
        contentLabel = new Label();
        instructionLabel = new Label();
        copyButton = new Button();
        closeButton = new Button();

        this.SuspendLayout();

        // 
        // titleLabel
        // 
        this.titleLabel.AutoSize = true;
        this.titleLabel.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        this.titleLabel.ForeColor = Color.FromArgb(0, 120, 215);
        this.titleLabel.Location = new Point(20, 15);
        this.titleLabel.Name = "titleLabel";
        this.titleLabel.Size = new Size(280, 25);
        this.titleLabel.TabIndex = 0;
        this.titleLabel.Text = "📱 Share Text with QR Code";
        this.titleLabel.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // qrPictureBox
        // 
        this.qrPictureBox.BorderStyle = BorderStyle.FixedSingle;
        this.qrPictureBox.Location = new Point(20, 50);
        this.qrPictureBox.Name = "qrPictureBox";
        this.qrPictureBox.Size = new Size(280, 280);
        this.qrPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
        this.qrPictureBox.TabIndex = 1;
        this.qrPictureBox.TabStop = false;
        // 
        // contentLabel
        // 
        this.contentLabel.Font = new Font("Segoe UI", 9F);
        this.contentLabel.Location = new Point(20, 340);
        this.contentLabel.MaximumSize = new Size(280, 0);
        this.contentLabel.Name = "contentLabel";
        this.contentLabel.Size = new Size(280, 45);
        this.contentLabel.TabIndex = 2;
        this.contentLabel.Text = "Content will be shown here...";
        this.contentLabel.TextAlign = ContentAlignment.TopLeft;
        // 
        // instructionLabel
        // 
        this.instructionLabel.Font = new Font("Segoe UI", 9F, FontStyle.Italic);
        this.instructionLabel.ForeColor = Color.FromArgb(100, 100, 100);
        this.instructionLabel.Location = new Point(20, 390);
        this.instructionLabel.MaximumSize = new Size(280, 0);
        this.instructionLabel.Name = "instructionLabel";
        this.instructionLabel.Size = new Size(280, 40);
        this.instructionLabel.TabIndex = 3;
        this.instructionLabel.Text = "📱 Scan with your phone camera - text will appear!";
        this.instructionLabel.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // copyButton
        // 
        this.copyButton.BackColor = Color.FromArgb(0, 120, 215);
        this.copyButton.FlatAppearance.BorderSize = 0;
        this.copyButton.FlatStyle = FlatStyle.Flat;
        this.copyButton.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        this.copyButton.ForeColor = Color.White;
        this.copyButton.Location = new Point(20, 450);
        this.copyButton.Name = "copyButton";
        this.copyButton.Size = new Size(120, 35);
        this.copyButton.TabIndex = 4;
        this.copyButton.Text = "📋 Copy QR";
        this.copyButton.UseVisualStyleBackColor = false;
        this.copyButton.Click += CopyButton_Click;
        // 
        // closeButton
        // 
        this.closeButton.BackColor = Color.FromArgb(240, 240, 240);
        this.closeButton.FlatAppearance.BorderSize = 1;
        this.closeButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        this.closeButton.FlatStyle = FlatStyle.Flat;
        this.closeButton.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        this.closeButton.ForeColor = Color.FromArgb(50, 50, 50);
        this.closeButton.Location = new Point(180, 450);
        this.closeButton.Name = "closeButton";
        this.closeButton.Size = new Size(120, 35);
        this.closeButton.TabIndex = 5;
        this.closeButton.Text = "✕ Close";
        this.closeButton.UseVisualStyleBackColor = false;
        this.closeButton.Click += CloseButton_Click;
        // 
        // QRCodePopup
        // 
        this.AutoScaleDimensions = new SizeF(7F, 15F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = Color.White;
        this.ClientSize = new Size(320, 500);
        this.Controls.Add(this.closeButton);
        this.Controls.Add(this.copyButton);
        this.Controls.Add(this.instructionLabel);
        this.Controls.Add(this.contentLabel);
        this.Controls.Add(this.qrPictureBox);
        this.Controls.Add(this.titleLabel);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "QRCodePopup";
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "QR Code Share";
        this.TopMost = AppTopMost.Enabled;
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Returns false instead of throwing so the constructor can abort, and any exception from the
    /// encoder or from bitmap creation ends up in the catch.
    /// </summary>
    private bool GenerateQRCode(string text)
    {
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // ECC level Q lets a reader recover about a quarter of damaged modules, trading
            // capacity for robustness.
            using var qrData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new QRCode(qrData);
            // Twenty pixels per module, and the Zoom size mode scales the bitmap to fit the
            // 280x280 box while keeping its aspect ratio.
            var qrBitmap = qrCode.GetGraphic(20);

            qrPictureBox!.Image = qrBitmap;
            return true;
        }
        catch (Exception)
        {
            // No message box here: ShowQRCodeForText tells the user once the popup is gone
            return false;
        }
    }

    private void DisplayContent(string text)
    {
        // Limit word text to first ~60 characters to prevent box overflow
        string displayText;
        if (text.Length > 60)
        {
            int cutIndex = 60;
            // Looks back from index 60 to 40 for whitespace so the preview ends on a word
            // boundary. For example, with spaces at 38 and 52 and none from 53 to 60, it cuts at
            // 52. With no whitespace in that window it cuts at exactly 60.
            for (int i = 60; i >= 40; i--)
            {
                // The check i < text.Length always holds here, because this branch runs only for
                // text longer than 60 characters.
                if (i < text.Length && (text[i] == ' ' || text[i] == '\n' || text[i] == '\r'))
                {
                    cutIndex = i;
                    break;
                }
            }
            // Trim drops whitespace at the cut before the ellipsis is appended, so the preview
            // holds at most 60 characters plus "...".
            displayText = text.Substring(0, cutIndex).Trim() + "...";
        }
        else
        {
            displayText = text;
        }

        // Single clean display in the layout area
        contentLabel!.Text = $"📄 Content:\n{displayText}";
    }

    /// <summary>
    /// Takes its dark colours from ThemeManager, and gives the instruction label a lighter grey
    /// than its light-mode value so it stays readable on the dark background.
    /// </summary>
    private void ApplyDarkTheme()
    {
        this.BackColor = ThemeManager.DarkFormBack;
        this.ForeColor = ThemeManager.DarkText;
        titleLabel!.ForeColor = ThemeManager.DarkText;
        contentLabel!.ForeColor = ThemeManager.DarkText;
        instructionLabel!.ForeColor = Color.FromArgb(180, 180, 180);
        qrPictureBox!.BackColor = ThemeManager.DarkControlBackAlt;
        ThemeManager.ApplyDarkToControl(copyButton!);
        ThemeManager.ApplyDarkToControl(closeButton!);
        // Title-bar dark mode is requested on Shown, once the window exists, instead of during
        // construction.
        Shown += (_, _) => ThemeManager.UseImmersiveDarkMode(this, true);
    }

    private void CopyButton_Click(object? sender, EventArgs e)
    {
        try
        {
            // Image is null only if generation never succeeded.
            if (qrPictureBox!.Image != null)
            {
                Clipboard.SetImage(qrPictureBox.Image);
                MessageBox.Show("QR code copied to clipboard!", "Success",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("No QR code image available!", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            // Clipboard access can fail, for example when another process holds the clipboard
            // open, and the message then reports the exception text.
            MessageBox.Show($"Error copying QR code: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CloseButton_Click(object? sender, EventArgs e)
    {
        this.Close();
    }

    private void UpdateFormIcon()
    {
        try
        {
            // A null icon leaves the current one in place. The empty catch keeps icon problems
            // from breaking construction or the event callback.
            var icon = IconHelper.GetCurrentIcon();
            if (icon is not null)
            {
                this.Icon = icon;
            }
        }
        catch
        {
        }
    }

    private void QRCodePopup_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            this.Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shows a centered message box
    /// </summary>
    private static void ShowCenteredMessage(Form parent, string message, string title, MessageBoxIcon icon, bool darkMode = false)
    {
        // Play system sound based on icon type to ensure audio feedback for all message types
        try 
        {
            // The sound is played here because the plain Form below, unlike MessageBox, makes
            // none. Warning and Error share the exclamation sound.
            switch (icon)
            {
                case MessageBoxIcon.Warning:
                case MessageBoxIcon.Error:
                    SystemSounds.Exclamation.Play();
                    break;
                case MessageBoxIcon.Information:
                    SystemSounds.Asterisk.Play();
                    break;
                default:
                    // No sound for other icon types (Question, None, etc.)
                    break;
            }
        }
        catch 
        {
            // Silently fail if system sounds are disabled or unavailable
        }

        using var messageForm = new Form();
        messageForm.Text = title;
        messageForm.Size = new Size(450, 160);
        // Manual start position lets the computed Location take effect. It centers on the parent
        // with integer division: a parent at (100,100) sized 500x400 gives (100+(500-450)/2,
        // 100+(400-160)/2) = (125,220).
        messageForm.StartPosition = FormStartPosition.Manual;
        messageForm.FormBorderStyle = FormBorderStyle.FixedDialog;
        messageForm.MaximizeBox = false;
        messageForm.MinimizeBox = false;
        messageForm.ShowInTaskbar = false;
        messageForm.TopMost = AppTopMost.Enabled;
        messageForm.KeyPreview = true;

        // Center on parent
        messageForm.Location = new Point(
            parent.Location.X + (parent.Width - messageForm.Width) / 2,
            parent.Location.Y + (parent.Height - messageForm.Height) / 2
        );

        // Starts with the warning image, which the switch below replaces per icon type, so
        // Question and None keep the warning image.
        var iconLabel = new Label
        {
            Image = System.Drawing.SystemIcons.Warning.ToBitmap(),
            Location = new Point(20, 20),
            Size = new Size(32, 32)
        };

        var messageLabel = new Label
        {
            Text = message,
            Location = new Point(55, 8),
            Size = new Size(350, 60),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // DialogResult OK makes a click close the modal form and return OK without a Click
        // handler.
        var okButton = new Button
        {
            Text = "OK",
            Size = new Size(80, 30),
            Location = new Point(185, 80),
            DialogResult = DialogResult.OK
        };

        messageForm.Controls.Add(iconLabel);
        messageForm.Controls.Add(messageLabel);
        messageForm.Controls.Add(okButton);

        if (darkMode)
        {
            messageForm.BackColor = ThemeManager.DarkFormBack;
            messageForm.ForeColor = ThemeManager.DarkText;
            messageLabel.BackColor = ThemeManager.DarkFormBack;
            messageLabel.ForeColor = ThemeManager.DarkText;
            iconLabel.BackColor = ThemeManager.DarkFormBack;
            okButton.BackColor = ThemeManager.DarkControlBackAlt;
            okButton.ForeColor = ThemeManager.DarkText;
            okButton.FlatStyle = FlatStyle.Flat;
            okButton.FlatAppearance.BorderSize = 1;
            okButton.FlatAppearance.BorderColor = ThemeManager.DarkBorder;
            messageForm.Shown += (_, _) => ThemeManager.UseImmersiveDarkMode(messageForm, true);
        }

        // Handle Escape key to close message (same as clicking OK)
        messageForm.KeyDown += (sender, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Setting DialogResult makes Escape return the same result as the OK button.
                messageForm.DialogResult = DialogResult.OK;
                messageForm.Close();
                e.Handled = true;
            }
        };

        // Set icon based on type
        switch (icon)
        {
            case MessageBoxIcon.Warning:
                iconLabel.Image = SystemIcons.Warning.ToBitmap();
                break;
            case MessageBoxIcon.Error:
                iconLabel.Image = SystemIcons.Error.ToBitmap();
                break;
            case MessageBoxIcon.Information:
                iconLabel.Image = SystemIcons.Information.ToBitmap();
                break;
        }

        // Shown modal to the parent, and the using declaration disposes the form and its controls
        // when the method returns.
        messageForm.ShowDialog(parent);
    }

    /// <summary>
    /// Normalizes whitespace in text by turning tabs and line breaks into spaces and collapsing consecutive spaces
    /// </summary>
    private static string NormalizeWhitespace(string text)
    {
        // Null or empty input is returned unchanged, and the caller then rejects it as empty.
        if (string.IsNullOrEmpty(text))
            return text;

        // First replace all tabs and carriage returns with spaces
        var normalized = text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        
        // Then collapse multiple consecutive spaces into single spaces
        normalized = Regex.Replace(normalized, " +", " ");
        
        // Example: two spaces, a, two tabs, b, CR LF, a space, c and a space become " a b c "
        // after collapsing and "a b c" after Trim.
        return normalized.Trim();
    }

    public static void ShowQRCodeForText(string selectedText, Form owner, bool darkMode = false)
    {
        try
        {
            // Normalize the text first (tabs to spaces, collapse whitespace, etc.)
            var normalizedText = NormalizeWhitespace(selectedText);

            if (string.IsNullOrEmpty(normalizedText))
            {
                ShowCenteredMessage(owner, "Please select some text first.", "No Text Selected", MessageBoxIcon.Information, darkMode);
                return;
            }

            // The 1500 limit counts characters after normalization, so collapsed whitespace does
            // not count against it. Text under the limit can still fail in the encoder, and the
            // popup then closes itself and is reported below.
            if (normalizedText.Length > 1500)
            {
                ShowCenteredMessage(owner, "The selected text is too long for a QR code. Please select shorter text (max 1500 characters).", "Text Too Long", MessageBoxIcon.Warning, darkMode);
                return;
            }

            // The using declaration disposes the popup after the modal dialog returns, or right
            // away if construction already disposed it.
            using var qrPopup = new QRCodePopup(normalizedText, darkMode);
            if (!qrPopup.IsDisposed)
                qrPopup.ShowDialog(owner);
            else
                ShowCenteredMessage(owner, "A QR code could not be made from the selected text. Please select shorter text.", "Error", MessageBoxIcon.Error, darkMode);
        }
        catch (Exception ex)
        {
            // Catches failures from constructing or showing the popup. The empty-text and
            // long-text notices have already returned before this point.
            ShowCenteredMessage(owner, $"Error showing QR code: {ex.Message}", "Error", MessageBoxIcon.Error, darkMode);
        }
    }
}
