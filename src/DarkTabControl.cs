/*
 * Paints a tab control itself when its form uses the dark form background, and uses standard
 * painting otherwise. Dark mode is checked again on every paint, so changing the form's colour and
 * repainting is enough to switch styles. OnPaint fills the client area, lets the base draw, then
 * paints the header strip over the top. OnDrawItem draws each tab's fill, border and centred text
 * in either palette.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FirstInfoView
{
    internal class DarkTabControl : TabControl
    {
        /// <summary>
        /// OwnerDrawFixed makes the control call OnDrawItem for every tab, and double buffering
        /// reduces flicker while repainting.
        /// </summary>
        public DarkTabControl()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            DoubleBuffered = true;
            SizeMode = TabSizeMode.Normal;
        }

        /// <summary>
        /// True only when the control is on a form whose BackColor exactly equals
        /// ThemeManager.DarkFormBack; before the control has a form it is false.
        /// </summary>
        private bool GetIsDarkMode()
        {
            var form = FindForm();
            return form is not null && form.BackColor == ThemeManager.DarkFormBack;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!GetIsDarkMode())
            {
                base.OnPaintBackground(e);
                return;
            }

            using var background = new SolidBrush(ThemeManager.DarkControlBack);
            // Only the invalidated clip area is filled, not the whole control.
            e.Graphics.FillRectangle(background, e.ClipRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!GetIsDarkMode())
            {
                base.OnPaint(e);
                return;
            }

            using (SolidBrush baseBrush = new SolidBrush(ThemeManager.DarkControlBack))
            {
                // The whole client area gets the dark base colour before the base paint runs.
                e.Graphics.FillRectangle(baseBrush, ClientRectangle);
            }

            base.OnPaint(e);

            // The strip height is the larger of the first tab's bottom and the page area's top;
            // for example, a tab bottom of 24 and a display top of 26 give 26. With no tabs it is
            // the item height plus 8.
            int tabHeight = TabCount > 0
                ? Math.Max(GetTabRect(0).Bottom, DisplayRectangle.Top)
                : ItemSize.Height + 8;
            Rectangle headerStripRect = new Rectangle(0, 0, Width, tabHeight);

            using (SolidBrush stripBrush = new SolidBrush(ThemeManager.DarkControlBackAlt))
            {
                e.Graphics.FillRectangle(stripBrush, headerStripRect);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Indices outside the page list go to the base handler, so TabPages is never indexed
            // out of range.
            if (e.Index < 0 || e.Index >= TabPages.Count)
            {
                base.OnDrawItem(e);
                return;
            }

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool darkMode = GetIsDarkMode();
            Rectangle tabRect = GetTabRect(e.Index);
            Rectangle tabFillRect = tabRect;

            Color fillColor;
            Color textColor;
            Color borderColor;

            if (darkMode)
            {
                // A selected tab is drawn 2 pixels taller so it meets the page below. Unselected
                // tabs start 3 pixels lower and are 3 shorter, but never under 6; a height of 20
                // gives 17.
                tabFillRect = selected
                    ? new Rectangle(tabRect.X, tabRect.Y, tabRect.Width, tabRect.Height + 2)
                    : new Rectangle(tabRect.X, tabRect.Y + 3, tabRect.Width, Math.Max(6, tabRect.Height - 3));

                fillColor = selected
                    ? ThemeManager.DarkControlBack
                    : Color.FromArgb(24, 24, 24);
                textColor = selected
                    ? Color.FromArgb(245, 245, 245)
                    : Color.FromArgb(195, 195, 195);
                borderColor = selected
                    ? Color.FromArgb(165, 165, 165)
                    : Color.FromArgb(72, 72, 72);
            }
            else
            {
                fillColor = selected ? Color.White : Color.FromArgb(220, 220, 220);
                textColor = SystemColors.ControlText;
                borderColor = selected ? SystemColors.ControlDarkDark : Color.FromArgb(150, 150, 150);
            }

            using (SolidBrush fill = new SolidBrush(fillColor))
            {
                e.Graphics.FillRectangle(fill, tabFillRect);
            }

            // Only unselected tabs get an outline, shrunk by one pixel so its right and bottom
            // edges stay inside the fill.
            if (!selected)
            {
                using (Pen border = new Pen(borderColor, 1f))
                {
                    e.Graphics.DrawRectangle(border, tabFillRect.Left, tabFillRect.Top, tabFillRect.Width - 1, tabFillRect.Height - 1);
                }
            }

            if (darkMode && !selected)
            {
                using (Pen topGuide = new Pen(Color.FromArgb(22, 22, 22), 1f))
                {
                    // Draws a dark line one pixel inside the top edge of each unselected dark tab.
                    e.Graphics.DrawLine(topGuide, tabFillRect.Left + 1, tabFillRect.Top + 1, tabFillRect.Right - 2, tabFillRect.Top + 1);
                }
            }

            // NoPrefix draws '&' as a literal character instead of a mnemonic underline.
            TextRenderer.DrawText(
                e.Graphics,
                TabPages[e.Index].Text,
                e.Font,
                tabFillRect,
                textColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
