/*
 * Owner-draws a tab control. When its form uses the dark theme background, the strip and tab
 * headers are painted in dark greys; otherwise the tabs are drawn in a light style over standard
 * background painting. Dark mode is decided on every paint by comparing the form's BackColor with
 * ThemeManager.DarkFormBack, so the control follows a theme change as soon as it repaints.
 */
namespace FirstInfoView
{
    internal class DarkTabControl : TabControl
    {
        public DarkTabControl()
        {
            // OwnerDrawFixed makes OnDrawItem paint each tab header; double buffering reduces
            // flicker from the extra fills.
            DrawMode = TabDrawMode.OwnerDrawFixed;
            DoubleBuffered = true;
            SizeMode = TabSizeMode.Normal;
        }

        private bool GetIsDarkMode()
        {
            Form? form = FindForm();
            // No form yet, or any other background colour, counts as light mode.
            return form != null && form.BackColor == ThemeManager.DarkFormBack;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!GetIsDarkMode())
            {
                base.OnPaintBackground(e);
                return;
            }
            using (SolidBrush brush = new SolidBrush(ThemeManager.DarkControlBack))
            {
                e.Graphics.FillRectangle(brush, e.ClipRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!GetIsDarkMode())
            {
                base.OnPaint(e);
                return;
            }

            Color background = ThemeManager.DarkControlBack;
            Color selectedBackground = ThemeManager.DarkControlBackAlt;

            using (SolidBrush brush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            base.OnPaint(e);
            // The band covers the header row: its height is the larger of the first tab's bottom
            // and the page area's top, or the item height plus 8 pixels when there are no tabs.
            int tabSheetHeight = TabCount > 0
                ? Math.Max(GetTabRect(0).Bottom, DisplayRectangle.Top)
                : ItemSize.Height + 8;
            Rectangle tabSheetBounds = new Rectangle(0, 0, Width, tabSheetHeight);
            using (SolidBrush brush = new SolidBrush(selectedBackground))
            {
                e.Graphics.FillRectangle(brush, tabSheetBounds);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= TabPages.Count)
            {
                base.OnDrawItem(e);
                return;
            }

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool isDarkMode = GetIsDarkMode();
            Rectangle tabRect = GetTabRect(e.Index);
            Rectangle fillRectangle = tabRect;
            Color tabFill;
            Color textColor;
            Color borderColor;

            if (isDarkMode)
            {
                // A selected tab is extended 2 pixels down so it joins the page. Unselected tabs
                // start 3 pixels lower, so a 20-pixel tab fills 17 pixels, and never less than 6.
                fillRectangle = isSelected
                    ? new Rectangle(tabRect.X, tabRect.Y, tabRect.Width, tabRect.Height + 2)
                    : new Rectangle(tabRect.X, tabRect.Y + 3, tabRect.Width, Math.Max(6, tabRect.Height - 3));

                tabFill = isSelected
                    ? ThemeManager.DarkControlBack
                    : Color.FromArgb(24, 24, 24);
                textColor = isSelected
                    ? Color.FromArgb(245, 245, 245)
                    : Color.FromArgb(195, 195, 195);
                borderColor = isSelected
                    ? Color.FromArgb(165, 165, 165)
                    : Color.FromArgb(72, 72, 72);
            }
            else
            {
                tabFill = isSelected ? Color.White : Color.FromArgb(220, 220, 220);
                textColor = SystemColors.ControlText;
                borderColor = isSelected ? SystemColors.ControlDarkDark : Color.FromArgb(150, 150, 150);
            }

            using (SolidBrush brush = new SolidBrush(tabFill))
            {
                e.Graphics.FillRectangle(brush, fillRectangle);
            }

            // Only unselected tabs get a border; one pixel is subtracted from width and height
            // because DrawRectangle covers one pixel past them.
            if (!isSelected)
            {
                using (Pen pen = new Pen(borderColor, 1.0f))
                {
                    e.Graphics.DrawRectangle(pen, fillRectangle.Left, fillRectangle.Top,
                        fillRectangle.Width - 1, fillRectangle.Height - 1);
                }
            }

            if (isDarkMode && !isSelected)
            {
                using Pen innerShadow = new Pen(Color.FromArgb(22, 22, 22), 1.0f);
                // Draws a darker line just inside the top edge of unselected dark tabs.
                e.Graphics.DrawLine(innerShadow, fillRectangle.Left + 1, fillRectangle.Top + 1,
                    fillRectangle.Right - 2, fillRectangle.Top + 1);
            }

            // NoPrefix draws ampersands in tab titles literally.
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, e.Font, fillRectangle, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
