/*
 * Builds a fixed-size modal Yes/No prompt whose answer comes from the buttons' DialogResult
 * values. The chosen default decides which button Enter presses and which gets first focus. Dark
 * mode recolours it from ThemeManager's palette and darkens the title bar once shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FirstInfoView
{
	public class ConfirmDialog : Form
	{
		public ConfirmDialog(string text, string caption, DialogResult defaultButton = DialogResult.Yes, bool darkMode = false)
		{
			Text = caption;
			TopMost = AppTopMost.Enabled;
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			Width = 300;
			Height = 140;

			// The label, docked Top, holds the upper 60 pixels, and the button panel is docked to
			// the bottom edge.
			Label label = new Label
			{
				Text = text,
				TextAlign = ContentAlignment.MiddleCenter,
				Dock = DockStyle.Top,
				Height = 60,
				AutoSize = false
			};
			Controls.Add(label);

			FlowLayoutPanel buttonPanel = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.RightToLeft,
				Dock = DockStyle.Bottom,
				Height = 40,
				Padding = new Padding(0, 0, 10, 10)
			};
			Controls.Add(buttonPanel);

			Button btnYes = new Button
			{
				Text = "Yes",
				DialogResult = DialogResult.Yes
			};

			Button btnNo = new Button
			{
				Text = "No",
				DialogResult = DialogResult.No
			};

			// In a RightToLeft flow the first control added sits rightmost, so No ends at the
			// right edge with Yes to its left.
			buttonPanel.Controls.Add(btnNo);
			buttonPanel.Controls.Add(btnYes);

			// Escape always answers No, and any value other than No, including None, makes Yes the
			// Enter button.
			if (defaultButton == DialogResult.No)
			{
				AcceptButton = btnNo;
				CancelButton = btnNo;
				btnNo.TabIndex = 0;
				btnYes.TabIndex = 1;
			}
			else
			{
				AcceptButton = btnYes;
				CancelButton = btnNo;
				btnYes.TabIndex = 0;
				btnNo.TabIndex = 1;
			}

			if (darkMode)
			{
				BackColor = ThemeManager.DarkFormBack;
				ForeColor = ThemeManager.DarkText;
				label.BackColor = ThemeManager.DarkFormBack;
				label.ForeColor = ThemeManager.DarkText;
				foreach (Button button in new[] { btnYes, btnNo })
				{
					button.BackColor = ThemeManager.DarkControlBackAlt;
					button.ForeColor = ThemeManager.DarkText;
					button.FlatStyle = FlatStyle.Flat;
					button.FlatAppearance.BorderSize = 1;
					button.FlatAppearance.BorderColor = ThemeManager.DarkBorder;
				}
				// UseImmersiveDarkMode returns early without a window handle, so the call waits
				// for Shown.
				Shown += (_, _) => ThemeManager.UseImmersiveDarkMode(this, true);
			}
		}
	}
}
