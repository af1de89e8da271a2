/*
 * Holds the dark palette and the helpers that apply it. ApplyToControl walks a control tree
 * recursively and picks colours by control type, while the tab header, header line and menu
 * renderer helpers supply colours for custom-drawn parts. UseImmersiveDarkMode asks the Windows
 * desktop window manager for a dark title bar and only works once the form's handle exists. All
 * colours come from fixed RGB values or system colours, so the helpers keep no state between
 * calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FirstInfoView
{
	public static class ThemeManager
	{
		/// <summary>
		/// Attribute id passed to DwmSetWindowAttribute, where a value of 1 turns the dark title
		/// bar on and 0 turns it off.
		/// </summary>
		private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
		/// <summary>
		/// Tag value marking a panel that ApplyToControl paints in the border colour instead of the
		/// background.
		/// </summary>
		public const string DataGridViewBorderPanelTag = "DataGridViewBorder";

		[DllImport("dwmapi.dll")]
		private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

		/// <summary>
		/// Form and control backgrounds share the same 30,30,30 grey.
		/// </summary>
		public static Color DarkFormBack => Color.FromArgb(30, 30, 30);

		public static Color DarkControlBack => Color.FromArgb(30, 30, 30);

		public static Color DarkControlBackAlt => Color.FromArgb(48, 48, 48);

		public static Color DarkText => Color.FromArgb(230, 230, 230);

		public static Color DarkBorder => Color.FromArgb(80, 80, 80);

		public static Color DarkHeaderLine => Color.FromArgb(60, 60, 60);

		public static Color DarkLinkColor => Color.FromArgb(110, 180, 255);

		public static void UseImmersiveDarkMode(Form form, bool useDark)
		{
			// Without a handle the call is skipped silently, so it has to run after the window is
			// created.
			if (form == null || !form.IsHandleCreated)
			{
				return;
			}

			// Any exception from the native call, such as dwmapi.dll failing to load, is swallowed
			// so theming never stops the form.
			try
			{
				int value = useDark ? 1 : 0;
				// The returned status is discarded, and 4 is the byte size of the int value.
				_ = DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, 4);
			}
			catch
			{
			}
		}

		public static void GetTabHeaderColors(bool darkMode, Color panelBack, out Color active, out Color activeBorder, out Color inactiveBorder, out Color inactiveBack)
		{
			if (darkMode)
			{
				active = Color.FromArgb(72, 72, 72);
				activeBorder = Color.FromArgb(220, 220, 220);
				inactiveBorder = Color.FromArgb(70, 70, 70);
				// Inactive tabs are 4 steps lighter than the panel in each channel, capped at 45:
				// a panel of 30,30,30 gives 34,34,34, while 44,44,44 gives 45,45,45.
				inactiveBack = Color.FromArgb(Math.Min(panelBack.R + 4, 45), Math.Min(panelBack.G + 4, 45), Math.Min(panelBack.B + 4, 45));
			}
			else
			{
				// Light tab backgrounds are derived from the panel colour, with the active one
				// lightened far more.
				active = ControlPaint.Light(panelBack, 0.55f);
				activeBorder = SystemColors.ControlDarkDark;
				inactiveBorder = SystemColors.ControlDark;
				inactiveBack = ControlPaint.Light(panelBack, 0.05f);
			}
		}

		public static Color GetHeaderLineColor(bool darkMode) => darkMode ? DarkHeaderLine : SystemColors.ControlDark;

		public static Color LightButtonBorder => SystemColors.ControlDark;

		public static void ApplyDarkToControl(Control control, Color? borderColor = null)
		{
			// The secondary colour serves hover, selection and headers, and the border defaults to
			// DarkBorder.
			ApplyToControl(control, DarkControlBack, DarkControlBackAlt, DarkText, borderColor ?? DarkBorder);
		}

		public static void ApplyToControl(Control control, Color primaryBack, Color secondaryBack, Color textColor, Color? borderColor = null)
		{
			// Cases match in order, so TableLayoutPanel and FlowLayoutPanel must stay above Panel,
			// from which they derive.
			switch (control)
			{
				case TabControl tabControl:
					tabControl.BackColor = primaryBack;
					tabControl.ForeColor = textColor;
					// Pages are themed here and their children recursed directly, and the
					// recursion after the switch skips TabControl so pages are not visited twice.
					foreach (TabPage page in tabControl.TabPages)
					{
						page.UseVisualStyleBackColor = false;
						page.BackColor = primaryBack;
						page.ForeColor = textColor;
						foreach (Control child in page.Controls)
						{
							ApplyToControl(child, primaryBack, secondaryBack, textColor, borderColor);
						}
					}
					break;
				case RichTextBox richTextBox:
					richTextBox.BackColor = primaryBack;
					richTextBox.ForeColor = textColor;
					break;
				case ListBox listBox:
					listBox.BackColor = primaryBack;
					listBox.ForeColor = textColor;
					break;
				case Button button:
					button.UseVisualStyleBackColor = false;
					button.BackColor = primaryBack;
					button.ForeColor = textColor;
					button.FlatStyle = FlatStyle.Flat;
					button.FlatAppearance.MouseOverBackColor = secondaryBack;
					button.FlatAppearance.MouseDownBackColor = secondaryBack;

					// Without a border colour the button keeps its current border settings.
					if (borderColor.HasValue)
					{
						button.FlatAppearance.BorderSize = 1;
						button.FlatAppearance.BorderColor = borderColor.Value;
					}

					break;
				case ComboBox comboBox:
					comboBox.BackColor = primaryBack;
					comboBox.ForeColor = textColor;
					comboBox.FlatStyle = FlatStyle.Flat;
					break;
				case CheckBox checkBox:
					checkBox.UseVisualStyleBackColor = false;
					checkBox.BackColor = primaryBack;
					checkBox.ForeColor = textColor;
					break;
				case TextBox textBox:
					textBox.BackColor = primaryBack;
					textBox.ForeColor = textColor;
					break;
				case Label label:
					// Transparent labels stay transparent so their parent's background still shows
					// through.
					if (label.BackColor != Color.Transparent)
					{
						label.BackColor = primaryBack;
					}
					label.ForeColor = textColor;
					break;
				case GroupBox groupBox:
					groupBox.BackColor = primaryBack;
					groupBox.ForeColor = textColor;
					break;
				case NumericUpDown numericUpDown:
					numericUpDown.BackColor = primaryBack;
					numericUpDown.ForeColor = textColor;
					numericUpDown.BorderStyle = BorderStyle.FixedSingle;
					break;
				case TableLayoutPanel tableLayoutPanel:
					tableLayoutPanel.BackColor = primaryBack;
					tableLayoutPanel.ForeColor = textColor;
					break;
				case FlowLayoutPanel flowLayoutPanel:
					flowLayoutPanel.BackColor = primaryBack;
					flowLayoutPanel.ForeColor = textColor;
					break;
				case Panel panel:
					if (panel.Tag?.ToString() == DataGridViewBorderPanelTag)
					{
						// A tagged panel falls back to DarkBorder even when a light-mode call
						// passes no border.
						panel.BackColor = borderColor ?? DarkBorder;
					}
					else if (panel.BackColor != Color.Transparent)
					{
						panel.BackColor = primaryBack;
					}
					panel.ForeColor = textColor;
					break;
				case DataGridView grid:
					grid.BackgroundColor = primaryBack;
					grid.BorderStyle = BorderStyle.FixedSingle;
					// Custom header colours only take effect once header visual styles are off.
					grid.EnableHeadersVisualStyles = false;
					grid.DefaultCellStyle.BackColor = primaryBack;
					grid.DefaultCellStyle.ForeColor = textColor;
					grid.DefaultCellStyle.SelectionBackColor = secondaryBack;
					grid.DefaultCellStyle.SelectionForeColor = textColor;
					// Alternating rows get the same colours, so the rows are not striped.
					grid.AlternatingRowsDefaultCellStyle.BackColor = primaryBack;
					grid.AlternatingRowsDefaultCellStyle.ForeColor = textColor;
					grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = secondaryBack;
					grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = textColor;
					grid.ColumnHeadersDefaultCellStyle.BackColor = secondaryBack;
					grid.ColumnHeadersDefaultCellStyle.ForeColor = textColor;
					grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = secondaryBack;
					grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = textColor;
					grid.RowHeadersDefaultCellStyle.BackColor = secondaryBack;
					grid.RowHeadersDefaultCellStyle.ForeColor = textColor;
					grid.RowHeadersDefaultCellStyle.SelectionBackColor = secondaryBack;
					grid.RowHeadersDefaultCellStyle.SelectionForeColor = textColor;
					grid.GridColor = borderColor ?? DarkBorder;
					break;
				default:
					// Other control types are recoloured only while they still have a stock or
					// white background, so explicitly set colours survive; the text colour always
					// changes.
					if (control.BackColor == SystemColors.Control || control.BackColor == SystemColors.Window || control.BackColor == Color.White)
					{
						control.BackColor = primaryBack;
					}
					control.ForeColor = textColor;
					break;
			}

			// Themes the children of every other container type, such as panels and group boxes.
			if (control is not TabControl && control.HasChildren)
			{
				foreach (Control child in control.Controls)
				{
					ApplyToControl(child, primaryBack, secondaryBack, textColor, borderColor);
				}
			}
		}

		public static void ApplyLightButtonStyle(Button button)
		{
			button.UseVisualStyleBackColor = false;
			button.FlatStyle = FlatStyle.Flat;
			button.BackColor = SystemColors.Control;
			button.ForeColor = SystemColors.ControlText;
			button.FlatAppearance.BorderSize = 1;
			button.FlatAppearance.BorderColor = LightButtonBorder;
		}

		public static ToolStripRenderer CreateDarkMenuRenderer() =>
			new DarkToolStripRenderer(DarkControlBack, DarkControlBackAlt, DarkText);
	}

	/// <summary>
	/// Paints menus in three fixed colours and leaves layout, images and arrows to the professional
	/// renderer.
	/// </summary>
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

		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			// A selected item gets the highlight fill over its whole area.
			if (e.Item.Selected)
			{
				using SolidBrush brush = new SolidBrush(_highlightColor);
				e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
			}
			else
			{
				using SolidBrush brush = new SolidBrush(_backColor);
				e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
			}
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			// The text colour is forced before the base draws, overriding each item's own
			// ForeColor.
			e.TextColor = _textColor;
			base.OnRenderItemText(e);
		}

		protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
		{
			using SolidBrush brush = new SolidBrush(_backColor);
			e.Graphics.FillRectangle(brush, e.AffectedBounds);
		}

		protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
		{
			// The separator background is repainted first, and the base separator drawing is never
			// called.
			using (SolidBrush brush = new SolidBrush(_backColor))
			{
				e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
			}

			Rectangle bounds = e.Item.ContentRectangle;
			using Pen pen = new Pen(Color.FromArgb(70, 70, 70), 1f);
			// Draws the line across the content width at half the content rectangle's height.
			e.Graphics.DrawLine(pen, bounds.Left, bounds.Height / 2, bounds.Right, bounds.Height / 2);
		}
	}
}
