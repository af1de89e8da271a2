using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace FirstInfoView
{
	public partial class Form1 : Form
	{
		private sealed class x
		{
			public int flashCount = 0;
			public System.Windows.Forms.Timer flashTimer, startFlashTimer;
			public bool isFlashing = false;
			public w mm;

			public x() { }

			internal void mn(object s, EventArgs e)
			{
				if (flashCount >= 6)
				{
					flashTimer.Stop();
					flashTimer.Dispose();
					return;
				}
				isFlashing = !isFlashing;
				flashCount++;

				if (isFlashing)
				{
					// Flash to bright yellow and slightly transparent
					mm.reminderForm.BackColor = Color.LightYellow;
					mm.reminderForm.Opacity = 0.8;

					// Bring to front and activate each time it flashes
					mm.reminderForm.BringToFront();
					mm.reminderForm.Activate();

					// Use Windows API to force the window to the top
					try
					{
						Form1.SetForegroundWindow(mm.reminderForm.Handle);
						Form1.FlashWindow(mm.reminderForm.Handle, true);
					}
					catch { /* Ignore API errors */ }
				}
				else
				{
					// Back to normal appearance
					mm.reminderForm.BackColor = SystemColors.Control;
					mm.reminderForm.Opacity = 1.0;
				}
			}

			internal void mo(object s, EventArgs e)
			{
				startFlashTimer.Stop();
				startFlashTimer.Dispose();
				flashTimer.Start();
			}
		}
	}
}
