using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace FirstInfoView
{
	public partial class Form1 : Form
	{
		private sealed class DueReminderPopupFlasher
		{
			public int flashCount = 0;
			public System.Windows.Forms.Timer flashTimer, startFlashTimer;
			public bool isFlashing = false;
			public DueReminderPopup popup;

			internal void OnFlashTick(object s, EventArgs e)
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
					popup.reminderForm.BackColor = Color.LightYellow;
					popup.reminderForm.Opacity = 0.8;

					// Bring to front and activate each time it flashes
					popup.reminderForm.BringToFront();
					popup.reminderForm.Activate();

					// Use Windows API to force the window to the top
					try
					{
						Form1.SetForegroundWindow(popup.reminderForm.Handle);
						Form1.FlashWindow(popup.reminderForm.Handle, true);
					}
					catch { /* Ignore API errors */ }
				}
				else
				{
					// Back to normal appearance
					popup.reminderForm.BackColor = SystemColors.Control;
					popup.reminderForm.Opacity = 1.0;
				}
			}

			internal void OnStartFlashTick(object s, EventArgs e)
			{
				startFlashTimer.Stop();
				startFlashTimer.Dispose();
				flashTimer.Start();
			}
		}
	}
}
