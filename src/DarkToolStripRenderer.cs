/*
 * Paints a menu bar in three fixed colors by replacing the professional renderer's background,
 * highlight, separator and text steps. The colors are set once in the constructor, and each
 * override creates its own brush or pen for every paint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FirstInfoView
{
    // Dark ToolStrip (the top menu bar) without the white default highlight.
    internal class DarkToolStripRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color _backColor;
        private readonly Color _highlightColor;
        private readonly Color _textColor;

        public DarkToolStripRenderer(Color backColor, Color highlightColor, Color textColor)
        {
            _backColor = backColor;
            _highlightColor = highlightColor;
            _textColor = textColor;
        }

        /// <summary>
        /// Neither branch calls the base method, so the default light hover highlight is never
        /// drawn. The rectangle starts at Point.Empty because the item's Graphics uses item
        /// coordinates.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                using (var highlight = new SolidBrush(_highlightColor))
                    e.Graphics.FillRectangle(highlight, new Rectangle(Point.Empty, e.Item.Size));
            }
            else
            {
                using (var background = new SolidBrush(_backColor))
                    e.Graphics.FillRectangle(background, new Rectangle(Point.Empty, e.Item.Size));
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            Color textColor = e.Item.ForeColor;
            // Gray tones (white / default) => the configured text color, otherwise the explicit color
            e.TextColor = textColor.R == textColor.G && textColor.G == textColor.B
                ? _textColor : textColor;
            // The base call does the actual drawing with the chosen color. Under the test above,
            // Black (0,0,0) becomes the configured color, while Red (255,0,0) keeps its own.
            base.OnRenderItemText(e);
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var background = new SolidBrush(_backColor))
                e.Graphics.FillRectangle(background, e.AffectedBounds);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (var background = new SolidBrush(_backColor))
                e.Graphics.FillRectangle(background, new Rectangle(Point.Empty, e.Item.Size));

            // The line spans the content width at half its height and is drawn over the background
            // filled just before.
            Rectangle bounds = e.Item.ContentRectangle;
            using (var pen = new Pen(Color.FromArgb(70, 70, 70), 1))
                e.Graphics.DrawLine(pen, bounds.Left, bounds.Height / 2, bounds.Right, bounds.Height / 2);
        }
    }
}
