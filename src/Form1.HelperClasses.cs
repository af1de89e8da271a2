/*
 * Two small helpers nested in the form. One is a clipboard snapshot: Save records text and an
 * image, and Restore puts one of them back. The other is a label that paints its own text, centred
 * and word-wrapped, with an ellipsis at a word boundary.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Data.Common;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace FirstInfoView
{
	public partial class Form1 : Form
	{
		private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

		private class ClipboardBackup
		{
			string _text;
			Image _image;
			bool _hasText;
			bool _hasImage;

			public void Save()
			{
				try
				{
					_hasText = Clipboard.ContainsText();
					if (_hasText)
						_text = Clipboard.GetText();

					_hasImage = Clipboard.ContainsImage();
					if (_hasImage)
						_image = Clipboard.GetImage();
				}
				catch
				{
					_hasText = false;
					_hasImage = false;
				}
			}

			public void Restore()
			{
				try
				{
					// When both were saved, the image wins, so only one of the two formats goes
					// back on the clipboard.
					if (_hasImage && _image != null)
						Clipboard.SetImage(_image);
					else if (_hasText && _text != null)
						Clipboard.SetText(_text);
				}
				catch
				{
					// ignore
				}
			}
		}

		private sealed class TwoLineEllipsisLabel : System.Windows.Forms.Label
		{
			public TwoLineEllipsisLabel()
			{
				// UserPaint hands all drawing to OnPaint below, and double buffering stops it
				// flickering.
				SetStyle(ControlStyles.OptimizedDoubleBuffer |
							ControlStyles.AllPaintingInWmPaint |
							ControlStyles.UserPaint, true);
				AutoSize = false;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				// Only the background comes from the base class; the text is drawn here in place
				// of the stock label drawing.
				base.OnPaintBackground(e);
				var rect = this.ClientRectangle;
				rect.Inflate(-2, -2);

				using (var brush = new SolidBrush(this.ForeColor))
				{
					// LineLimit draws only lines that fit completely, so the label's height sets
					// how many lines show.
					using var fmt = new StringFormat(StringFormatFlags.LineLimit)
					{
						Trimming = StringTrimming.EllipsisWord,
						Alignment = StringAlignment.Center,
						LineAlignment = StringAlignment.Near
					};
					e.Graphics.DrawString(this.Text, this.Font, brush, rect, fmt);
				}
			}
		}
	}
}
