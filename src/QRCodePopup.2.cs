using System;
using System.Drawing;
using System.Windows.Forms;
using QRCoder;
using System.Text.RegularExpressions;

namespace FirstInfoView
{
    public class QRCodePopup : Form
    {
        private PictureBox qrPictureBox;
        private Label titleLabel;
        private Label contentLabel;
        private Label instructionLabel;
        private Button copyButton;
        private Button closeButton;
        
        private string originalText;
        private EventHandler<bool> iconStatusChangedHandler;

        public QRCodePopup(string selectedText)
        {
            InitializeComponent();
            originalText = selectedText;
            UpdateFormIcon();
            
            // Create and store event handler reference for proper disposal
            iconStatusChangedHandler = (s, enabled) => {
                if (this.IsHandleCreated && !this.IsDisposed)
                {
                    this.Invoke(new MethodInvoker(UpdateFormIcon));
                }
            };
            IconHelper.TimelineCaptureStatusChanged += iconStatusChangedHandler;
            
            // Unsubscribe from event on form closing to prevent memory leaks
            this.FormClosed += (s, e) => {
                if (iconStatusChangedHandler != null)
                {
                    IconHelper.TimelineCaptureStatusChanged -= iconStatusChangedHandler;
                }
            };

            // Enable keyboard handling
            this.KeyPreview = true;
            this.KeyDown += QRCodePopup_KeyDown;
            
            // Generate QR code for the selected text
            if (!GenerateQRCode(selectedText))
            {
                this.Close();
                return;
            }
            
            // Display the selected text
            DisplayContent(selectedText);
        }

        private void InitializeComponent()
        {
            this.qrPictureBox = new PictureBox();
            this.titleLabel = new Label();
            this.contentLabel = new Label();
            this.instructionLabel = new Label();
            this.copyButton = new Button();
            this.closeButton = new Button();
            this.SuspendLayout();

            // 
            // titleLabel - Clean header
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
            // qrPictureBox - QR code display
            // 
            this.qrPictureBox.BorderStyle = BorderStyle.FixedSingle;
            this.qrPictureBox.Location = new Point(20, 50);
            this.qrPictureBox.Name = "qrPictureBox";
            this.qrPictureBox.Size = new Size(280, 280);
            this.qrPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            this.qrPictureBox.TabIndex = 1;
            this.qrPictureBox.TabStop = false;

            // 
            // contentLabel - Show selected text (1 line)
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
            // instructionLabel - Clean instructions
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
            // copyButton - Modern style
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
            // closeButton - Modern style
            // 
            this.closeButton.BackColor = Color.FromArgb(240, 240, 240);
            this.closeButton.FlatAppearance.BorderSize = 1;
            this.closeButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            this.closeButton.FlatStyle = FlatStyle.Flat;
            this.closeButton.Font = new Font("Segoe UI", 9F);
            this.closeButton.ForeColor = Color.FromArgb(50, 50, 50);
            this.closeButton.Location = new Point(180, 450);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(120, 35);
            this.closeButton.TabIndex = 5;
            this.closeButton.Text = "✕ Close";
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += CloseButton_Click;

            // 
            // QRCodePopup - Cleaner form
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
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private bool GenerateQRCode(string text)
        {
            try
            {
                // Use the complete text as-is, no truncation needed for proper sharing
                string qrText = text;
                
                // Generate QR code with the complete text
                Bitmap qrCodeImage = new QRCode(new QRCodeGenerator().CreateQrCode(qrText, QRCodeGenerator.ECCLevel.Q)).GetGraphic(20);
                qrPictureBox.Image = qrCodeImage;
                return true;
            }
            catch (Exception)
            {
                // Don't show an error message - just return false so the popup closes silently
                return false;
            }
        }

        private void DisplayContent(string text)
        {
            string displayText;
            
            // Show brief preview of what will be shared
            if (text.Length > 60)
            {
                // Find a good breaking point around 60 characters
                int breakPoint = 60;
                for (int i = 60; i >= 40; i--)
                {
                    if (i < text.Length && (text[i] == ' ' || text[i] == '\n' || text[i] == '\r'))
                    {
                        breakPoint = i;
                        break;
                    }
                }
                displayText = text.Substring(0, breakPoint).Trim() + "...";
            }
            else
            {
                displayText = text;
            }
            
            contentLabel.Text = "📄 Content:\n" + displayText;
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (qrPictureBox.Image != null)
                {
                    Clipboard.SetImage(qrPictureBox.Image);
                    MessageBox.Show("QR code copied to clipboard!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("No QR code image available!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying QR code: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void UpdateFormIcon()
        {
            try
            {
                System.Drawing.Icon currentIcon = IconHelper.GetCurrentIcon();
                if (currentIcon != null)
                {
                    this.Icon = currentIcon;
                }
            }
            catch
            {
                // Icon loading failed, use default
            }
        }

        private void QRCodePopup_KeyDown(object sender, KeyEventArgs e)
        {
            // Close popup on ESC key press
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        public static void ShowQRCodeForText(string selectedText, Form owner)
        {
            try
            {
                // Normalize and validate text length for QR code
                string normalizedText = NormalizeWhitespace(selectedText);
                
                if (string.IsNullOrEmpty(normalizedText))
                {
                    ShowCenteredMessage(owner, "Please select some text first.", "No Text Selected", MessageBoxIcon.Information);
                    return;
                }

                // Check text length limit for QR code (approximately 1500 characters for reliable QR generation)
                if (normalizedText.Length > 1500)
                {
                    ShowCenteredMessage(owner, $"The selected text is too long for a QR code. Please select shorter text (max 1500 characters).", "Text Too Long", MessageBoxIcon.Warning);
                    return;
                }

                // Create and show QR code popup directly - if generation fails, the popup is closed and not shown
                using (QRCodePopup qrPopup = new QRCodePopup(normalizedText))
                {
                    // Ensure popup was created successfully before showing dialog
                    if (!qrPopup.IsDisposed)
                    {
                        qrPopup.ShowDialog(owner);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowCenteredMessage(owner, $"Error showing QR code: {ex.Message}", "Error", MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Normalizes whitespace: replaces \t, \n, \r with spaces, collapses multiple spaces
        /// </summary>
        private static string NormalizeWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // Replace tabs and newlines with spaces
            string normalized = text
                .Replace('\t', ' ')
                .Replace('\r', ' ')
                .Replace('\n', ' ');
            
            // Collapse multiple spaces into single space
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @" +", " ");
            
            return normalized.Trim();
        }

        /// <summary>
        /// Shows a message box with an icon matching the message type at the center of the parent window
        /// </summary>
        private static void ShowCenteredMessage(System.Windows.Forms.Form parent, string message, string title, MessageBoxIcon icon)
        {
            // Show consistent sound based on message type
            try
            {
                switch (icon)
                {
                    case MessageBoxIcon.Warning:
                    case MessageBoxIcon.Error:
                        System.Media.SystemSounds.Exclamation.Play();
                        break;
                    case MessageBoxIcon.Information:
                        System.Media.SystemSounds.Asterisk.Play();
                        break;
                }
            }
            catch { } // Silent fail if sounds don't work

            using (var messageForm = new System.Windows.Forms.Form())
            {
                messageForm.Text = title;
                messageForm.Size = new System.Drawing.Size(450, 160);
                messageForm.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                messageForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                messageForm.MaximizeBox = false;
                messageForm.MinimizeBox = false;
                messageForm.ShowInTaskbar = false;
                messageForm.TopMost = true;
                messageForm.KeyPreview = true;

                // Center relative to parent window
                messageForm.Location = new System.Drawing.Point(
                    parent.Location.X + (parent.Width - messageForm.Width) / 2,
                    parent.Location.Y + (parent.Height - messageForm.Height) / 2
                );

                var iconPic = new System.Windows.Forms.Label
                {
                    Image = System.Drawing.SystemIcons.Warning.ToBitmap(), // Will be set below based on icon type
                    Location = new System.Drawing.Point(20, 20),
                    Size = new System.Drawing.Size(32, 32)
                };

                var messageLabel = new System.Windows.Forms.Label
                {
                    Text = message,
                    Location = new System.Drawing.Point(55, 8),
                    Size = new System.Drawing.Size(350, 60),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };

                var okButton = new System.Windows.Forms.Button
                {
                    Text = "OK",
                    Size = new System.Drawing.Size(80, 30),
                    Location = new System.Drawing.Point(185, 80),
                    DialogResult = System.Windows.Forms.DialogResult.OK
                };

                messageForm.Controls.Add(iconPic);
                messageForm.Controls.Add(messageLabel);
                messageForm.Controls.Add(okButton);

                messageForm.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == System.Windows.Forms.Keys.Escape)
                    {
                        messageForm.DialogResult = System.Windows.Forms.DialogResult.OK;
                        messageForm.Close();
                        e.Handled = true;
                    }
                };

                // Set icon based on MessageBoxIcon type
                switch (icon)
                {
                    case System.Windows.Forms.MessageBoxIcon.Warning:
                        iconPic.Image = System.Drawing.SystemIcons.Warning.ToBitmap();
                        break;
                    case System.Windows.Forms.MessageBoxIcon.Error:
                        iconPic.Image = System.Drawing.SystemIcons.Error.ToBitmap();
                        break;
                    case System.Windows.Forms.MessageBoxIcon.Information:
                        iconPic.Image = System.Drawing.SystemIcons.Information.ToBitmap();
                        break;
                    default:
                        // Keep the original warning icon as default
                        break;
                }

                messageForm.ShowDialog(parent);
            }
        }
    }
}
