/*
 * Handles the header controls and the log page's keyboard shortcuts by passing each event to Form1
 * methods. A picked font size swaps the log font, saves the settings and lays out the header
 * again. Ctrl+N and Ctrl+F act only while the log page is selected; elsewhere those keys take
 * their normal path.
 */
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
        private void fontSizeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // No selection, or an item that is not a whole number, leaves the font as it is.
            if (int.TryParse(fontSizeComboBox.SelectedItem?.ToString(), out int size))
            {
                // A Font cannot be resized in place, so a new one is built from the old family.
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
            // Returning true marks the key as handled, so the focused control does not receive it.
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
