/*
 * Runs the popup that pages through due reminders taken from the note in richTextBox1, and lets
 * the user snooze, mark done, jump to the reminder's tag in the note, or open the full list.
 * DueReminderPopup holds the shared state — the live alert list, the current index, labels and
 * menus — and its methods are attached as event handlers; each SnoozeChoice binds one fixed delay
 * to a menu item. Snoozing rewrites the "[reminder: yyyy-MM-dd HH:mm]" tag in the note's lines,
 * marking done is handed to the owner's MarkReminderAsDone, and after either change the user's
 * selection is restored through BeginInvoke. The handled alert is then dropped from the list, and
 * the popup closes once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FirstInfoView
{
	public partial class Form1 : Form
	{
		/// <summary>One snooze choice of the reminder popup: snoozes its popup by delay.</summary>
		private sealed class SnoozeChoice
		{
			public DueReminderPopup popup;
			public TimeSpan delay;

			internal void OnClick(object s, EventArgs e) => popup.Snooze(delay);
		}

		private sealed class DueReminderPopup
		{
			/// <summary>
			/// The reference moment for IsDueThisMinute.
			/// </summary>
			public DateTime now;
			public Form1 owner;
			public Form reminderForm;
			public List<(DateTime due, string message)> alerts;
			/// <summary>
			/// The index into alerts of the reminder being shown; ShowCurrent clamps it into range.
			/// </summary>
			public int current;
			public Label headerLabel, countLabel;
			/// <summary>
			/// Compared with the shown due time formatted as "yyyy-MM-dd HH:mm" to decide whether
			/// today's reminder is tagged "Now".
			/// </summary>
			public string popupNowKey;
			public TwoLineEllipsisLabel msgLabel;
			public ContextMenuStrip snoozeMenu;
			public Button btnSnooze, btnDone, btnClose;
			public ContextMenuStrip doneMenu;

			/// <summary>
			/// Compares date, hour and minute only, so a due time of 09:30:00 matches now at
			/// 09:30:45.
			/// </summary>
			internal bool IsDueThisMinute((DateTime due, string message) a) => a.due.Date == now.Date && a.due.Hour == now.Hour && a.due.Minute == now.Minute;

			internal bool IsNotDueThisMinute((DateTime due, string message) a) => !IsDueThisMinute(a);

			/// <summary>
			/// Clears the owner's reference only while it still points at this form, so a newer
			/// popup stored there is left alone.
			/// </summary>
			internal void OnFormClosed(object s, FormClosedEventArgs e)
			{
				if (owner._alertPopup == reminderForm)
					owner._alertPopup = null;
			}

			internal void ShowCurrent()
			{
				// An empty or null list closes the popup instead of showing anything.
				if (alerts == null || alerts.Count == 0)
				{
					reminderForm.Close();
					return;
				}

				if (current < 0) current = 0;
				if (current >= alerts.Count) current = alerts.Count - 1;

				var (dueDate, message) = alerts[current];

				var today = DateTime.Now.Date;
				string tag = "";
				// Past dates show "Past" in red, today's reminder in the popupNowKey minute shows
				// "Now" in green, and other times today show "Today" in black; future dates get no
				// tag and keep the previous header color.
				if (dueDate.Date < today)
				{
					tag = "Past";
					headerLabel.ForeColor = Color.Red;
				}
				else if (dueDate.Date == today)
				{
					if (dueDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) == popupNowKey)
					{
						tag = "Now";
						headerLabel.ForeColor = Color.Green;
					}
					else
					{
						tag = "Today";
						headerLabel.ForeColor = Color.Black;
					}
				}

				if (!string.IsNullOrEmpty(tag))
					headerLabel.Text = $"{dueDate:yyyy-MM-dd HH:mm}{Environment.NewLine}{tag}";
				else
					headerLabel.Text = dueDate.ToString("yyyy-MM-dd HH:mm");

				// Shown one-based, so current 0 of 3 alerts reads "1/3 reminder(s)".
				countLabel.Text = $"{current + 1}/{alerts.Count} reminder(s)";
				msgLabel.Text = message;
			}

			internal void OnPreviousClick(object s, EventArgs e)
			{
				// Adding Count keeps the value non-negative, because C#'s % keeps the sign of the
				// left operand: with 3 alerts, 0 becomes (0 - 1 + 3) % 3 = 2.
				current = (current - 1 + alerts.Count) % alerts.Count;
				ShowCurrent();
			}

			internal void OnNextClick(object s, EventArgs e)
			{
				current = (current + 1) % alerts.Count;
				ShowCurrent();
			}

			internal void OnAllRemindersClick(object s, EventArgs e)
			{
				// The popup closes before the list opens, and BeginInvoke runs ShowAllReminders
				// only after this click handler has returned.
				owner.BringAppToFront();
				reminderForm.Close();
				owner.BeginInvoke(new Action(() => owner.ShowAllReminders()));
			}

			internal void OnCloseClick(object s, EventArgs e)
			{
				reminderForm.Close();
			}

			internal void OnShowInLogClick(object s, EventArgs e)
			{
				var alert = alerts[current];
				var dueDate = alert.due;
				string datePart = dueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				string timePart = dueDate.ToString("HH:mm", CultureInfo.InvariantCulture);

				// Find the tag in the note
				var pattern = @"\[\s*reminder\s*:\s*" +
							  Regex.Escape(datePart) + @"\s+" +
							  Regex.Escape(timePart) + @"\s*\]";
				Match m = new Regex(pattern, RegexOptions.IgnoreCase).Match(owner.richTextBox1.Text);
				if (m.Success)
				{
					reminderForm.Close();
					owner.BringAppToFront();
					owner.richTextBox1.SelectionStart = m.Index;
					owner.richTextBox1.SelectionLength = m.Length;
					owner.richTextBox1.ScrollToCaret();
					owner.richTextBox1.Focus();
				}
			}
			internal ToolStripItem AddSnoozeItem(string text, TimeSpan delay)
			{
				// Each menu item gets its own SnoozeChoice so that its click carries its own
				// delay; the item is returned so the caller can adjust it further.
				var snooze = new SnoozeChoice();
				snooze.popup = this;
				snooze.delay = delay;
				var item = new ToolStripMenuItem(text);
				item.Click += snooze.OnClick;
				snoozeMenu.Items.Add(item);
				return item;
			}

			internal void Snooze(TimeSpan delta)
			{
				var alert = alerts[current];
				var oldDueDate = alert.due;
				var message = alert.message;
				// The new due time is measured from now, not from the old due time: a 10-minute
				// snooze pressed at 14:03 gives 14:13.
				var newDueDate = DateTime.Now.Add(delta);

				// Save selection to preserve it
				int savedSelectionStart = owner.richTextBox1.SelectionStart;
				int savedSelectionLength = owner.richTextBox1.SelectionLength;

				string newDueText = newDueDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

				// Get the text lines
				var lines = owner.richTextBox1.Lines;
				bool updated = false;

				// 1) If no message, fallback to tag match
				if (string.IsNullOrWhiteSpace(message) || message == "(no message)")
				{
					// Find the line with the matching tag
					for (int i = 0; i < lines.Length; i++)
					{
						// The first pass, used when there is no message, rewrites the first line
						// that carries the old tag.
						if (owner.LineContainsReminderTag(lines[i], oldDueDate))
						{
							lines[i] = owner.ReplaceReminderTagInLine(lines[i], oldDueDate, newDueDate);
							updated = true;
							break;
						}
					}
				}
				else
				{
					// 2) look for a line containing both the tag and the message text
					string needle = message.Trim();
					// The second pass needs both the old tag and the trimmed message on the same
					// line.
					var lineMatchIndex = -1;
					for (int i = 0; i < lines.Length; i++)
					{
						if (!owner.LineContainsReminderTag(lines[i], oldDueDate))
							continue;
						if (lines[i].Contains(needle))
						{
							lineMatchIndex = i;
							break;
						}
					}
					if (lineMatchIndex >= 0)
					{
						lines[lineMatchIndex] = owner.ReplaceReminderTagInLine(
							lines[lineMatchIndex], oldDueDate, newDueDate);
						updated = true;
					}
					else
					{
						// 3) fallback to any tag + text match
						for (int i = 0; i < lines.Length; i++)
						{
							var line = lines[i];
							// The third pass accepts any "[reminder:" tag, with or without a time,
							// on a line containing the message. String.Replace rewrites every
							// identical copy of the matched tag on that line.
							if (line.Contains("[reminder:") && line.Contains(needle))
							{
								var m = Regex.Match(line,
									@"\[reminder:\s*\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2})?\s*\]");
								if (m.Success)
								{
									lines[i] = line.Replace(m.Value, $"[reminder: {newDueText}]");
									updated = true;
									break;
								}
							}
						}
					}
				}

				if (updated)
				{
					owner.richTextBox1.Lines = lines;
					// The selection is restored after the text update is processed; the start is
					// clamped because the text may have become shorter, and errors are ignored.
					owner.BeginInvoke(new Action(() =>
					{
						try
						{
							owner.richTextBox1.SelectionStart = Math.Min(savedSelectionStart, owner.richTextBox1.Text.Length);
							owner.richTextBox1.SelectionLength = savedSelectionLength;
							owner.richTextBox1.ScrollToCaret();
						}
						catch { /* Ignore selection errors */ }
					}));
					// snoozed → drop from our live list
					alerts.RemoveAt(current);
					// After RemoveAt, the next alert moves into current; removing the last one
					// wraps the index to 0.
					if (current >= alerts.Count) current = 0;
					if (alerts.Count > 0) ShowCurrent();
					else reminderForm.Close();
				}
				else
				{
					// When no line could be rewritten, the popup closes and the note is left
					// unchanged.
					reminderForm.Close();
				}
			}

			internal void OnCustomSnoozeClick(object s, EventArgs e)
			{
				// show custom snooze picker
				var alert = alerts[current];
				var oldTime = alert.due;
				var message = alert.message;

				// build dialog
				using var dlg = new Form
				{
					Text = "Custom Snooze",
					Size = new Size(300, 135),
					FormBorderStyle = FormBorderStyle.FixedDialog,
					StartPosition = FormStartPosition.CenterParent,
					MaximizeBox = false,
					MinimizeBox = false,
					TopMost = true
				};

				try
				{
					var icon = IconHelper.GetCurrentIcon();
					if (icon != null)
						dlg.Icon = icon;
				}
				catch { }

				var dt = new DateTimePicker
				{
					Format = DateTimePickerFormat.Custom,
					CustomFormat = "yyyy-MM-dd HH:mm",
					Value = DateTime.Now.AddMinutes(1),
					Location = new Point(20, 20),
					Size = new Size(250, 25)
				};
				var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(120, 60), Size = new Size(75, 25) };
				var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(200, 60), Size = new Size(75, 25) };
				dlg.Controls.AddRange(new Control[] { dt, btnOk, btnCancel });
				dlg.AcceptButton = btnOk;
				dlg.CancelButton = btnCancel;

				if (dlg.ShowDialog(reminderForm) == DialogResult.OK)
				{
					var targetTime = dt.Value;
					if (targetTime <= DateTime.Now)
					{
						MessageBox.Show("Please select a future date and time.", "Invalid Time", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
					// perform the same snooze logic as Snooze
					var snoozed = (oldTime: oldTime, message: message);
					// The pair carries the original due time and message so that SnoozeUntil can
					// find the tag to replace.
					SnoozeUntil(targetTime, ref snoozed);
				}
			}

			/// <summary>
			/// Uses the same three-pass search as Snooze, but writes the absolute target time
			/// instead of now plus a delay.
			/// </summary>
			internal void SnoozeUntil(DateTime targetTime, ref (DateTime oldTime, string message) a)
			{
				// mimic Snooze logic, replacing old tag with new targetTime
				// Save selection to preserve it
				int savedSelectionStart = owner.richTextBox1.SelectionStart;
				int savedSelectionLength = owner.richTextBox1.SelectionLength;

				string newDueText = targetTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

				var lines = owner.richTextBox1.Lines;
				bool updated = false;

				// 1) If no message, fallback to tag match
				if (string.IsNullOrWhiteSpace(a.message) || a.message == "(no message)")
				{
					// Find the line with the matching tag
					for (int i = 0; i < lines.Length; i++)
					{
						if (owner.LineContainsReminderTag(lines[i], a.oldTime))
						{
							lines[i] = owner.ReplaceReminderTagInLine(lines[i], a.oldTime, targetTime);
							updated = true;
							break;
						}
					}
				}
				else
				{
					// 2) look for a line containing both the tag and the message text
					string needle = a.message.Trim();
					var lineMatchIndex = -1;
					for (int i = 0; i < lines.Length; i++)
					{
						if (!owner.LineContainsReminderTag(lines[i], a.oldTime))
							continue;
						if (lines[i].Contains(needle))
						{
							lineMatchIndex = i;
							break;
						}
					}
					if (lineMatchIndex >= 0)
					{
						lines[lineMatchIndex] = owner.ReplaceReminderTagInLine(
							lines[lineMatchIndex], a.oldTime, targetTime);
						updated = true;
					}
					else
					{
						// 3) fallback to any tag + text match
						for (int i = 0; i < lines.Length; i++)
						{
							var line = lines[i];
							if (line.Contains("[reminder:") && line.Contains(needle))
							{
								var m = Regex.Match(line,
									@"\[reminder:\s*\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2})?\s*\]");
								if (m.Success)
								{
									lines[i] = line.Replace(m.Value, $"[reminder: {newDueText}]");
									updated = true;
									break;
								}
							}
						}
					}
				}

				if (updated)
				{
					owner.richTextBox1.Lines = lines;
					owner.BeginInvoke(new Action(() =>
					{
						try
						{
							owner.richTextBox1.SelectionStart = Math.Min(savedSelectionStart, owner.richTextBox1.Text.Length);
							owner.richTextBox1.SelectionLength = savedSelectionLength;
							owner.richTextBox1.ScrollToCaret();
						}
						catch { /* Ignore selection errors */ }
					}));
					// snoozed → drop from our live list
					alerts.RemoveAt(current);
					if (current >= alerts.Count) current = 0;
					if (alerts.Count > 0) ShowCurrent();
					else reminderForm.Close();
				}
				else
				{
					reminderForm.Close();
				}
			}

			internal void OnSnoozeButtonClick(object s, EventArgs e)
			{
				// drop-down next to snooze
				var pt = btnSnooze.PointToScreen(new Point(0, btnSnooze.Height));
				snoozeMenu.Show(pt);
			}

			internal void OnMarkDoneClick(object s, EventArgs e)
			{
				var alert = alerts[current];
				var oldDueDate = alert.due;
				var message = alert.message;

				// Save selection to preserve it
				int savedSelectionStart = owner.richTextBox1.SelectionStart;
				int savedSelectionLength = owner.richTextBox1.SelectionLength;

				// Use your existing marking method
				var markInfo = owner.MarkReminderAsDone(oldDueDate, message);

				if (markInfo is not null && markInfo.Value.changed)
				{
					// Calculate where the reminder section was for position adjustment
					int reminderStart = markInfo.Value.originalStart;
					int reminderOriginalLength = markInfo.Value.originalLength;
					int reminderNewLength = markInfo.Value.newLength;

					int adjustedSelectionStart = savedSelectionStart;
					// With the tag at 100, 30 characters long and 35 afterwards: a caret at 50
					// stays at 50, a caret at 150 moves to 155, and a caret at 110, inside the
					// tag, moves to 135.
					if (savedSelectionStart < reminderStart)
					{
						// Selection is before the reminder - no adjustment needed
						adjustedSelectionStart = savedSelectionStart;
					}
					else if (savedSelectionStart >= reminderStart + reminderOriginalLength)
					{
						// Selection is after the reminder - adjust by length difference
						int lengthDiff = reminderNewLength - reminderOriginalLength;
						adjustedSelectionStart = savedSelectionStart + lengthDiff;
					}
					else
					{
						// Selection is within the reminder text - move it to the end of the reminder
						adjustedSelectionStart = reminderStart + reminderNewLength;
					}
					// Restore selection with safety checks
					owner.BeginInvoke(new Action(() =>
					{
						try
						{
							// Ensure safe bounds
							adjustedSelectionStart = Math.Min(Math.Max(0, adjustedSelectionStart),
															  owner.richTextBox1.Text.Length);
							owner.richTextBox1.SelectionStart = adjustedSelectionStart;
							owner.richTextBox1.SelectionLength = Math.Min(savedSelectionLength,
																	   owner.richTextBox1.Text.Length - adjustedSelectionStart);
							owner.richTextBox1.ScrollToCaret();
						}
						catch { /* Ignore selection errors */ }
					}));
					// remove from the live list
					alerts.RemoveAt(current);
					if (current >= alerts.Count) current = 0;
					if (alerts.Count > 0) ShowCurrent();
					else reminderForm.Close();
				}
			}

			internal void OnDoneButtonClick(object s, EventArgs e)
			{
				// drop‐down next to done
				var pt = btnDone.PointToScreen(new Point(0, btnDone.Height));
				doneMenu.Show(pt);
			}

			internal void OnShown(object s, EventArgs e)
			{
				// forcibly remove focus from the Snooze button
				btnClose.Focus();
			}

		}
	}
}
