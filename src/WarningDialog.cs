/*
 * Shows a fixed-size, always-on-top dialog with a centred message and Cancel and Continue buttons.
 * A single-column table gives the message all leftover height above a fixed button row. Each
 * button carries a DialogResult, so clicking it closes a dialog opened with ShowDialog and returns
 * Cancel or OK to the caller.
 */
using System.Windows.Forms;
using System.Drawing;

namespace FirstInfoView
{
    public class WarningDialog : Form
    {
        public WarningDialog(string text, string caption)
        {
            this.Text = caption;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog; // non-resizable
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Width = 480;
            this.Height = 200;
            // This inset applies to the whole layout, so the label and buttons sit 20 pixels in
            // from every form edge.
            this.Padding = new Padding(20);

            // Table layout: Row 0 takes 100%, Row 1 (buttons) has a fixed height
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                AutoSize = false
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The 55-pixel row holds the 30-pixel-high buttons, and the message row takes whatever
            // height remains.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            this.Controls.Add(layout);

            // Message label
            Label lbl = new Label
            {
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(15),
                Margin = new Padding(0),
                UseMnemonic = false // '&' in message shows literally
            };
            // Docked fill with AutoSize off, so long text wraps inside the row instead of resizing
            // the dialog.
            layout.Controls.Add(lbl, 0, 0);

            // Buttons panel (right-aligned)
            FlowLayoutPanel btnPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(0)
            };
            layout.Controls.Add(btnPanel, 0, 1);

            Button btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Width = 90,
                Height = 30,
                Margin = new Padding(5, 0, 5, 0)
            };
            Button btnContinue = new Button
            {
                Text = "Continue",
                DialogResult = DialogResult.OK,
                Width = 90,
                Height = 30,
                Margin = new Padding(5, 0, 5, 0)
            };
            // With RightToLeft flow, the first control added sits rightmost, so Cancel ends up at
            // the right edge and Continue to its left.
            btnPanel.Controls.Add(btnCancel);
            btnPanel.Controls.Add(btnContinue);

            // Escape presses Cancel and Enter presses Continue unless another button has focus.
            this.CancelButton = btnCancel;
            this.AcceptButton = btnContinue;
            // Cancel comes first in tab order, ahead of Continue, even though it appears to the
            // right.
            btnCancel.TabIndex = 0;
            btnContinue.TabIndex = 1;
        }

    }
}
