using System.Data;
using System.Drawing;
using System.Globalization;
using System.Media;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FirstInfoView;

public partial class Form1 : Form
{
	private System.Windows.Forms.Timer? _debounceRefreshTimer;
	/// <summary>Set while RebuildReminders restores the list's selection, which must not jump to the log.</summary>
	private bool _restoringReminderSelection;

	private void ScheduleReminderRefresh()
	{
		_debounceRefreshTimer?.Stop();
		_debounceRefreshTimer?.Dispose();

		_debounceRefreshTimer = new System.Windows.Forms.Timer
		{
			Interval = 500 // wait 500ms after last edit
		};
		_debounceRefreshTimer.Tick += (s, e) =>
		{
			_debounceRefreshTimer.Stop();
			if (_allRemindersForm?.Visible == true)
				RebuildReminders(_remindersListBox);
		};
		_debounceRefreshTimer.Start();
	}

	private void TrySelectReminderInLog(DateTime reminderTime, string message)
	{
		try
		{
			// – Look for exact line first: [reminder: yyyy-MM-dd HH:mm]message\r\n
			// – If time was 00:00 we also accept just [reminder: yyyy-MM-dd]message\r\n
			string pattern;
			if (reminderTime.TimeOfDay == TimeSpan.Zero)
			{
				pattern = @"\[reminder:\s*" +
						  Regex.Escape(reminderTime.ToString("yyyy-MM-dd")) +
						  @"\s*\]\s*(?<msg>" + Regex.Escape(message) + @")[\r\n]*";
			}
			else
			{
				pattern = @"\[reminder:\s*" +
						  Regex.Escape(reminderTime.ToString("yyyy-MM-dd HH:mm")) +
						  @"\s*\]\s*(?<msg>" + Regex.Escape(message) + @")[\r\n]*";
			}

			Match mat = Regex.Match(richTextBox1.Text, pattern, RegexOptions.IgnoreCase);
			if (!mat.Success) return;                      // gave up – user may have re-worded

			// Jump to the **message part** (i.e. after the bracket and its spaces)
			int messageStart = mat.Groups["msg"].Index;

			BringAppToFront();                             // restore & raise
			this.tabControl1.SelectedTab = tab1;                // make log visible

			richTextBox1.Focus();
			richTextBox1.SelectionStart = Math.Min(
				messageStart, Math.Max(0, richTextBox1.Text.Length - 1));
			richTextBox1.SelectionLength = Math.Min(
				message.Length, Math.Max(0, richTextBox1.Text.Length - richTextBox1.SelectionStart)); // So that next Enetr wont remove it, will put a new line.
			richTextBox1.ScrollToCaret();
		}
		catch
		{
			/* Silent fail – never break UX */
		}
	}
	private void RebuildReminders(ListBox listBox)
	{
		int sel = listBox.SelectedIndex;
		listBox.Items.Clear();

		// 1. Pull from Recovery-Log (undone only, and future‐filtered last time)
		var fromLog = ParseReminders(richTextBox1.Text);
		_remindersFromLog = fromLog; // cache for potential in-memory use

		// 2. Now **split** into three buckets:
		DateTime today = DateTime.Today;

		var allNow = fromLog
			.Where(r => r.when.Date == today)
			.OrderByDescending(r => r.when.TimeOfDay)
			.ToList();

		var past = fromLog
			.Where(r => r.when.Date < today)
			.OrderByDescending(r => r.when)
			.ToList();

		var future = fromLog
			.Where(r => r.when.Date > today)
			.OrderBy(r => r.when)
			.ToList();

		// 3. Insert into ListBox with separators
		if (allNow.Any())
		{
			listBox.Items.Add("──── Today ────");
			foreach (var r in allNow)
				listBox.Items.Add(r);
		}

		if (past.Any())
		{
			listBox.Items.Add("──── Past ────");
			foreach (var r in past)
				listBox.Items.Add(r);
		}

		if (future.Any())
		{
			listBox.Items.Add("──── Future ────");
			foreach (var r in future)
				listBox.Items.Add(r);
		}

		// Restore selection if possible, without jumping to the log while the user types there
		if (listBox.Items.Count > 0)
		{
			_restoringReminderSelection = true;
			listBox.SelectedIndex = Math.Min(sel, listBox.Items.Count - 1);
			_restoringReminderSelection = false;
		}
	}
	void ShowAllReminders()
	{
		var form = new Form
		{
			Text = "Active Reminders",
			Size = new Size(300, 300),
			StartPosition = FormStartPosition.Manual,
			Location = new Point(100, 100),
			FormBorderStyle = FormBorderStyle.Sizable,
			MaximizeBox = true,
			MinimizeBox = false,
			ShowIcon = false,
			TopMost = false
		};
		_allRemindersForm = form;
		var listBox = new ListBox
		{
			IntegralHeight = false,
			Dock = DockStyle.Fill,
			SelectionMode = SelectionMode.One,
			DrawMode = DrawMode.OwnerDrawFixed,
			ItemHeight = 18
		};

		// Fill it from the log
		RebuildReminders(listBox);

		// When user selects a separator, jump to the first item under it; when user selects an actual item, jump:
		listBox.SelectedIndexChanged += (s, e) =>
		{
			if (_restoringReminderSelection) return;
			// If a real reminder item is selected, jump
			var selObj = listBox.SelectedItem;
			if (selObj is ValueTuple<DateTime, string> sel)
			{
				TrySelectReminderInLog(sel.Item1, sel.Item2);
			}
			else if (selObj is string headerStr && headerStr.StartsWith("───"))
			{
				// If a separator is selected, select the first real item under it
				int next = listBox.SelectedIndex + 1;
				if (next >= 0 && next < listBox.Items.Count)
				{
					var itemAfterHeader = listBox.Items[next];
					if (itemAfterHeader is ValueTuple<DateTime, string> r)
					{
						TrySelectReminderInLog(r.Item1, r.Item2);
					}
				}
			}
		};




		var copyItem = new ToolStripMenuItem("Copy");
		copyItem.Click += (s, e) =>
		{
			if (listBox.SelectedItem is ValueTuple<DateTime, string> sel)
			{
				string timePart = sel.Item1.TimeOfDay == TimeSpan.Zero
					? sel.Item1.ToString("yyyy-MM-dd")
					: sel.Item1.ToString("yyyy-MM-dd  HH:mm");

				string msg = (sel.Item2 ?? string.Empty).Trim();
				string toCopy = (string.IsNullOrWhiteSpace(msg) || string.Equals(msg, "(no message)", StringComparison.OrdinalIgnoreCase)
								? timePart
								: $"{timePart}  {msg}") + " ";

				try { Clipboard.SetText(toCopy); } catch { /* UI-only; ignore clipboard errors */ }
			}
		};

		// Add Clear menu item
		var clearItem = new ToolStripMenuItem("Recovery Done");
		clearItem.Click += (s, e) =>
		{
			if (listBox.SelectedItem is not ValueTuple<DateTime, string> sel) return;

			// Find that exact "[reminder: …]" line in the log

			(bool success, int segmentStart, int segmentLength, int newSegmentLength)? result
				= MarkReminderAsDone(sel.Item1, sel.Item2);

			if (result.HasValue && result.Value.success)
			{
				var (_, segStart, _, newLen) = result.Value;
				RebuildReminders(listBox);

				this.BeginInvoke(new Action(() =>
				{
					// 1) Bring app to front
					BringAppToFront();

					// 2) Select the log tab
					tabControl1.SelectedTab = tab1;

					// 3) SCROLL the log so that segStart is in view, and select the first new char(s)
					richTextBox1.Focus();
					richTextBox1.SelectionStart = Math.Min(segStart, Math.Max(0, richTextBox1.Text.Length - 1));
					richTextBox1.SelectionLength = Math.Min(newLen, Math.Max(0, richTextBox1.Text.Length - richTextBox1.SelectionStart));
					richTextBox1.ScrollToCaret();  // ← This causes the RTB to scroll until that caret is visible
				}));
			}
		};




		listBox.DrawItem += (s, e) =>
		{
			if (e.Index < 0) return;
			var obj = listBox.Items[e.Index];

			e.DrawBackground();
			bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

			// SEPARATOR
			if (obj is string headerStr && headerStr.StartsWith("───"))
			{
				var headerColor = headerStr.Contains("Today")
								  ? Color.Blue
								  : headerStr.Contains("Past")
									? Color.Red
									: headerStr.Contains("Future")
									  ? Color.FromArgb(80, 80, 80)
									  : Color.Gray;
				using var brush = new SolidBrush(selected ? SystemColors.HighlightText : headerColor);
				using var boldFont = new Font(e.Font ?? listBox.Font, FontStyle.Bold);
				e.Graphics.DrawString(headerStr, boldFont, brush, e.Bounds);
			}
			// Generic string (e.g. “(no message)”)
			else if (obj is string raw)
			{
				using var brush = new SolidBrush(selected ? SystemColors.HighlightText : Color.Black);
				e.Graphics.DrawString(raw, e.Font ?? listBox.Font, brush, e.Bounds);
			}
			// A ValueTuple<DateTime,string>
			else if (obj is ValueTuple<DateTime, string> pair)
			{
				// The text to display:
				string txt = $"{pair.Item1:yyyy-MM-dd HH:mm}  →  {pair.Item2}";

				// ----------------------------------------------------------------------------
				// Decide bold or not:
				//
				//   • If the reminder.‐date == today *and* reminder.‐time == “now” to the nearest minute,
				//     we treat as “just past” → Bold.
				//   • Earlier today → Bold as well; everything else ⇒ NOT bold.
				//
				// The minute‐comparison: compare reminderTime.Hour/Minute vs DateTime.Now.Hour/Minute.
				// If they match exactly, this item was due “right now.”
				// ----------------------------------------------------------------------------

				DateTime now = DateTime.Now;
				DateTime when = pair.Item1;

				// Only bold when “when.Date == today” and “Hour/Minute == now.Hour/Minute”
				bool isDueNow =
					when.Date == now.Date &&
					when.Hour == now.Hour &&
					when.Minute == now.Minute;

				// If isDueNow == true → green Bold; else → colour by date
				if (isDueNow)
				{
					using var brush = new SolidBrush(selected ? SystemColors.HighlightText : Color.FromArgb(0, 150, 0));
					using var boldFont = new Font(e.Font ?? listBox.Font, FontStyle.Bold);
					e.Graphics.DrawString(txt, boldFont, brush, e.Bounds);
				}
				else
				{

					bool isTodayPast =
					(when.Date == now.Date && when < now);

					bool isPast =
					when.Date < now.Date;

					bool isTodayFuture =
						when.Date == now.Date && when > now;

					// Determine color: past → Red; today → Blue (gray for other future dates)
					Color normalColor =
						isDueNow ? Color.FromArgb(0, 150, 0) :
						isTodayPast ? Color.Blue :
						isPast ? Color.Red :          // <-- Past reminders = Red
						isTodayFuture ? Color.Blue :      // <-- same-day future = Blue
						Color.FromArgb(80, 80, 80);
					using var brush = new SolidBrush(selected ? SystemColors.HighlightText : normalColor);
					var font = e.Font ?? listBox.Font;                               // regular font
					using var boldFont = (isDueNow || isTodayPast) ? new Font(font, FontStyle.Bold) : null;
					e.Graphics.DrawString(txt, boldFont ?? font, brush, e.Bounds);

				}
			}

			e.DrawFocusRectangle();
		};

		listBox.MouseDoubleClick += (s, e) =>
		{
			int idx = listBox.IndexFromPoint(e.Location);
			if (idx < 0) return;

			object rawObj = listBox.Items[idx];
			if (rawObj is ValueTuple<DateTime, string> pair)
			{
				TrySelectReminderInLog(pair.Item1, pair.Item2);
			}
			else if (rawObj is string headerStr && headerStr.StartsWith("───"))
			{
				// double‐click on a separator: refresh the list
				RebuildReminders(listBox);
			}
		};

		var cms = new ContextMenuStrip();
		cms.Items.Add(copyItem);
		cms.Items.Add(clearItem);
		listBox.ContextMenuStrip = cms;


		// 2) Build a small bottom “button bar”
		const int barHeight = 32;
		var bottomBar = new Panel
		{
			Dock = DockStyle.Bottom,
			Height = barHeight,
			BackColor = SystemColors.Control // or some custom shade
		};
		var btnShowReminders = new System.Windows.Forms.Button
		{
			Text = "Reminders",
			Size = new Size(80, barHeight - 4),
			Anchor = AnchorStyles.Right | AnchorStyles.Top // Anchor to the right edge
		};
		var btnAddReminder = new System.Windows.Forms.Button
		{
			Text = "Add",
			Size = new Size(80, barHeight - 4),
			Anchor = AnchorStyles.Right | AnchorStyles.Top // Anchor to the right edge
		};

		// Instruction label at the left
		var instructionLabel = new Label
		{
			Text = "Double-click on the reminder line to bring it to the log record.",
			AutoSize = true,
			Anchor = AnchorStyles.Left | AnchorStyles.Top,
			TextAlign = ContentAlignment.MiddleLeft
		};

		// Collect every reminder that is due now and show it in the alert popup
		btnShowReminders.Click += (s, e) =>
		{
			string logText = richTextBox1.Text;
			DateTime now = DateTime.Now;

			var timedRegex = new Regex(
				@"\[reminder:\s*(?<dt>\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2})\s*(?!;[^\]]*DONE\s*:)\](?<msg>.*?)$",
				RegexOptions.IgnoreCase | RegexOptions.Multiline);
			var dateOnlyRegex = new Regex(
				@"\[reminder:\s*(?<dt>\d{4}-\d{2}-\d{2})\s*(?!;[^\]]*DONE\s*:)\](?<msg>.*?)$",
				RegexOptions.IgnoreCase | RegexOptions.Multiline);

			var due = new List<(DateTime when, string message)>();

			foreach (Match m in timedRegex.Matches(logText))
			{
				string dtText = Regex.Replace(m.Groups["dt"].Value, @"\s+", " ");
				if (DateTime.TryParseExact(dtText, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when)
					&& when <= now)
				{
					string msg = m.Groups["msg"].Value.Trim();
					due.Add((when, string.IsNullOrWhiteSpace(msg) ? "(no message)" : msg));
				}
			}

			foreach (Match m in dateOnlyRegex.Matches(logText))
			{
				string dtText = m.Groups["dt"].Value;
				try
				{
					DateTime day = DateTime.ParseExact(dtText, "yyyy-MM-dd", CultureInfo.InvariantCulture);
					if (day.Date <= now.Date)
					{
						string msg = m.Groups["msg"].Value.Trim();
						due.Add((day, string.IsNullOrWhiteSpace(msg) ? "(no message)" : msg));
					}
				}
				catch (FormatException)
				{
				}
			}

			if (due.Count > 0)
			{
				// Newest date first; today's reminders in time order
				due.Sort((a, b) =>
				{
					int byDate = b.when.Date.CompareTo(a.when.Date);
					if (byDate != 0)
						return byDate;
					if (a.when.Date == now.Date)
						return a.when.TimeOfDay.CompareTo(b.when.TimeOfDay);
					return b.when.CompareTo(a.when);
				});
				ShowAlertReminderPopup(due);
				return;
			}

			MessageBox.Show(this, "No reminders are due at this time.", "No Reminders", MessageBoxButtons.OK, MessageBoxIcon.Information);
		};

		btnAddReminder.Click += (s, e) =>
		{
			BringAppToFront();
			ShowAddReminderDialog();
		};

		// Debounced refresh of the reminders list
		_debounceRefreshTimer = new System.Windows.Forms.Timer
		{
			Interval = 500
		};
		_debounceRefreshTimer.Tick += (s, e) =>
		{
			_debounceRefreshTimer.Stop();
			if (_allRemindersForm?.Visible == true)
				RebuildReminders(_remindersListBox);
		};

		// 3) Place those buttons into that bottom bar
		bottomBar.Controls.Add(btnShowReminders);
		bottomBar.Controls.Add(btnAddReminder);
		bottomBar.Controls.Add(instructionLabel);

		//	Repositioning those buttonsm dockstyle.bottom anchored bottom-right/left
		bottomBar.Layout += (s, e) =>
		{
			int y = (bottomBar.Height - btnShowReminders.Height) / 2;
			btnShowReminders.Location = new Point(bottomBar.Width - btnShowReminders.Width - 4, y);
			btnAddReminder.Location = new Point(btnShowReminders.Left - btnAddReminder.Width - 4, y);
			// Vertically center the label
			int labelY = (bottomBar.Height - instructionLabel.Height) / 2;
			instructionLabel.Location = new Point(
				4,  // 4px padding from left
				labelY
			);
		};
		listBox.KeyDown += (s, e) =>
		{
			if (e.KeyCode == Keys.Escape) form.Close();
		};

		cmsLog.Disposed += OnMainFormDisposed;

		form.Controls.Add(listBox);
		form.Controls.Add(bottomBar);
		_remindersListBox = listBox;
		form.Show(this);
	}

	private void OnAlertDismissed()
	{
		// Called whenever the popup is closed, no matter why
	}
	private void ShowAlertReminderPopup(List<(DateTime when, string message)> dueReminders)
	{
		// The labels share these fonts; they and the modal form are disposed when it returns
		using var regularFont = new Font("Segoe UI", 9, FontStyle.Regular);
		using var boldFont = new Font(regularFont, FontStyle.Bold);
		using var hintFont = new Font("Segoe UI", 8, FontStyle.Italic);
		using var f = new Form
		{
			Text = $"⏰ Reminder{(dueReminders.Count > 1 ? "s" : "")} Due!",
			Size = new Size(340, Math.Min(400, 50 + 30 * dueReminders.Count)),
			StartPosition = FormStartPosition.CenterScreen,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			ShowIcon = false,
			TopMost = true
		};

		var panel = new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			AutoScroll = true
		};

		foreach (var (when, msg) in dueReminders)
		{
			bool isToday = when.Date == DateTime.Today;
			bool isPast = when.Date < DateTime.Today;
			bool isFuture = when.Date > DateTime.Today;

			var lbl = new Label
			{
				Text = $"{when:HH:mm}  {msg}",
				AutoSize = false,
				Width = 300,
				Height = 30,
				Font = regularFont,
				Tag = (when, msg)
			};

			// Color coding: Today → Blue, Past → Red, Future → Gray; due this minute → Green
			if (isToday && when.Hour == DateTime.Now.Hour && when.Minute == DateTime.Now.Minute)
			{
				lbl.ForeColor = Color.FromArgb(0, 150, 0);        // Today
				lbl.Font = boldFont;//Bold
			}
			else if (isToday && when.TimeOfDay > DateTime.Now.TimeOfDay)
			{
				lbl.ForeColor = Color.Blue;				// Today
				lbl.Font = boldFont;//Bold
			}
			else if (isToday)
			{
				lbl.ForeColor = Color.Blue;				// Today
			}
			else if (isPast)
			{
				lbl.ForeColor = Color.Red;        // Past
				lbl.Font = boldFont;//Bold
			}
			else if (isFuture)
			{
				lbl.ForeColor = Color.FromArgb(80, 80, 80); // Future
			}

			// Clear on click + highlight feedback
			lbl.Click += (s, e) =>
			{
				var (clicked, original) = ((DateTime, string))lbl.Tag!;
				try
				{
					// Highlight the click, then close the popup.
					lbl.BackColor = Color.LightYellow;
					f.Update();

					// Also mark it “DONE” in the RichTextBox so it can’t trigger again on next Enter:
					MarkReminderAsDone(clicked, original);

					f.Close();
				}
				catch { /* ignore any clipboard/remove failures */ }
			};

			panel.Controls.Add(lbl);
		}

		// Hint label at the bottom
		var hint = new Label
		{
			Text = "Double click on any reminder adds bracket at the end of lines.",
			AutoSize = true,
			Dock = DockStyle.Bottom,
			TextAlign = ContentAlignment.MiddleCenter,
			Font = hintFont,
			ForeColor = Color.Gray,
			Padding = new Padding(0, 4, 0, 4)
		};

		f.Controls.Add(panel);
		f.Controls.Add(hint);
		f.FormClosed += (s, e) => OnAlertDismissed();
		f.ShowDialog(this);
	}

	private void ShowSimpleAlertPopup(string message)
	{
		var f = new Form
		{
			Text = "Pending Alert",
			Size = new Size(300, 120),
			StartPosition = FormStartPosition.CenterScreen,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			ShowIcon = true
		};

		var lbl = new Label
		{
			Text = message,
			AutoSize = false,
			TextAlign = ContentAlignment.MiddleCenter,
			Dock = DockStyle.Fill
		};

		var btn = new System.Windows.Forms.Button
		{
			Text = "Clear Alert",
			Dock = DockStyle.Bottom,
			Height = 30
		};
		btn.Click += (s, e) =>
		{
			f.Close();
		};

		f.FormClosed += (s, e) => OnAlertDismissed();
		f.Controls.Add(lbl);
		f.Controls.Add(btn);
		f.ShowDialog(this);
	}

	/// <summary>
	/// A reminder tag with its date, or date and time, and the rest of its line. A tag whose
	/// bracket holds more, such as "; DONE: ...", does not match.
	/// </summary>
	private static readonly Regex ReminderTagRegex = new(
		@"\[reminder:\s*(?<dt>\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2})?)\s*\](?<msg>.*?)$",
		RegexOptions.IgnoreCase | RegexOptions.Multiline);

	private System.Windows.Forms.Timer? _reminderCheckTimer;
	private DateTime _lastReminderCheck;

	/// <summary>
	/// The undone reminders of the log: "[reminder: yyyy-MM-dd HH:mm]" and "[reminder: yyyy-MM-dd]"
	/// tags, each with the rest of its line as the message, or "(no message)".
	/// </summary>
	internal static List<(DateTime when, string message)> ParseReminders(string text)
	{
		var reminders = new List<(DateTime when, string message)>();
		foreach (Match m in ReminderTagRegex.Matches(text ?? string.Empty))
		{
			if (!TryParseReminderTime(m.Groups["dt"].Value, out DateTime when))
				continue;
			string msg = m.Groups["msg"].Value.Trim();
			reminders.Add((when, msg.Length == 0 ? "(no message)" : msg));
		}
		return reminders;
	}

	private static bool TryParseReminderTime(string dt, out DateTime when)
	{
		dt = Regex.Replace(dt, @"\s+", " ");
		return DateTime.TryParseExact(dt, dt.Length == 10 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm",
			CultureInfo.InvariantCulture, DateTimeStyles.None, out when);
	}

	/// <summary>
	/// Rewrites the tag of that reminder as "[reminder: &lt;dt&gt;; DONE: &lt;now&gt;]" in the log.
	/// Null when the log holds no such undone reminder.
	/// </summary>
	internal (bool changed, int originalStart, int originalLength, int newLength)? MarkReminderAsDone(DateTime when, string message)
	{
		foreach (Match m in ReminderTagRegex.Matches(richTextBox1.Text))
		{
			string msg = m.Groups["msg"].Value.Trim();
			if (!TryParseReminderTime(m.Groups["dt"].Value, out DateTime tagTime) || tagTime != when ||
				msg != message && !(msg.Length == 0 && message == "(no message)"))
				continue;

			int tagLength = m.Groups["msg"].Index - m.Index;
			string dt = Regex.Replace(m.Groups["dt"].Value, @"\s+", " ");
			string doneTag = $"[reminder: {dt}; DONE: {DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}]";
			richTextBox1.Text = richTextBox1.Text.Remove(m.Index, tagLength).Insert(m.Index, doneTag);
			return (true, m.Index, tagLength, doneTag.Length);
		}
		return null;
	}

	private static Regex ReminderTagRegexFor(DateTime due)
	{
		string time = due.TimeOfDay == TimeSpan.Zero
			? @"(?:\s+00:00)?"
			: @"\s+" + Regex.Escape(due.ToString("HH:mm", CultureInfo.InvariantCulture));
		return new Regex(@"\[reminder:\s*" + Regex.Escape(due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + time + @"\s*\]",
			RegexOptions.IgnoreCase);
	}

	/// <summary>True when the line holds an undone reminder tag for that date and time.</summary>
	private bool LineContainsReminderTag(string line, DateTime due) => ReminderTagRegexFor(due).IsMatch(line);

	/// <summary>The line with its reminder tag for oldDue moved to newDue.</summary>
	private string ReplaceReminderTagInLine(string line, DateTime oldDue, DateTime newDue) =>
		ReminderTagRegexFor(oldDue).Replace(line, $"[reminder: {newDue.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}]", 1);

	/// <summary>Closes the reminder windows and stops their timers when the log menu is disposed with the window.</summary>
	private void OnMainFormDisposed(object sender, EventArgs e)
	{
		_reminderCheckTimer?.Dispose();
		_debounceRefreshTimer?.Dispose();
		if (_allRemindersForm is { IsDisposed: false })
			_allRemindersForm.Close();
		if (_alertPopup is { IsDisposed: false })
			_alertPopup.Close();
	}

	/// <summary>
	/// Checks the log once a minute for reminders that fell due since the last check; the first
	/// check also takes the reminders of the minute the window opened in.
	/// </summary>
	private void StartReminderCheck()
	{
		DateTime now = DateTime.Now;
		_lastReminderCheck = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddTicks(-1);
		_reminderCheckTimer = new System.Windows.Forms.Timer(components) { Interval = 60_000 };
		_reminderCheckTimer.Tick += (_, _) => CheckDueReminders();
		_reminderCheckTimer.Start();
	}

	/// <summary>
	/// When a reminder fell due since the last check and no popup is open, shows the popup with
	/// every undone reminder that is due.
	/// </summary>
	internal void CheckDueReminders()
	{
		if (_alertPopup != null)
			return;

		DateTime now = DateTime.Now;
		var due = ParseReminders(richTextBox1.Text).Where(r => r.when <= now).ToList();
		bool fellDue = due.Any(r => r.when > _lastReminderCheck);
		_lastReminderCheck = now;
		if (fellDue)
			ShowDueReminderPopup(due.OrderByDescending(r => r.when).ToList());
	}

	/// <summary>
	/// Builds the due-reminder popup around its state (DueReminderPopup), its snooze choices
	/// (SnoozeChoice) and its flashing (DueReminderPopupFlasher); the reminders due this minute
	/// come first.
	/// </summary>
	private void ShowDueReminderPopup(List<(DateTime due, string message)> dueReminders)
	{
		var popup = new DueReminderPopup { owner = this, now = DateTime.Now };
		popup.popupNowKey = popup.now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
		popup.alerts = dueReminders.Where(popup.IsDueThisMinute).Concat(dueReminders.Where(popup.IsNotDueThisMinute)).ToList();

		var form = new Form
		{
			Text = "⏰ Reminder",
			Size = new Size(380, 230),
			StartPosition = FormStartPosition.CenterScreen,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			TopMost = true
		};
		popup.reminderForm = form;
		popup.headerLabel = new Label { Dock = DockStyle.Top, Height = 44, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
		popup.countLabel = new Label { Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleCenter };
		popup.msgLabel = new TwoLineEllipsisLabel { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F) };

		popup.snoozeMenu = new ContextMenuStrip();
		popup.AddSnoozeItem("5 minutes", TimeSpan.FromMinutes(5));
		popup.AddSnoozeItem("15 minutes", TimeSpan.FromMinutes(15));
		popup.AddSnoozeItem("1 hour", TimeSpan.FromHours(1));
		popup.AddSnoozeItem("1 day", TimeSpan.FromDays(1));
		popup.snoozeMenu.Items.Add("Custom...", null, popup.OnCustomSnoozeClick);

		popup.doneMenu = new ContextMenuStrip();
		popup.doneMenu.Items.Add("Mark as done", null, popup.OnMarkDoneClick);
		popup.doneMenu.Items.Add("Show in log", null, popup.OnShowInLogClick);
		popup.doneMenu.Items.Add("All reminders", null, popup.OnAllRemindersClick);

		var prevButton = new Button { Text = "◀", Width = 32 };
		prevButton.Click += popup.OnPreviousClick;
		var nextButton = new Button { Text = "▶", Width = 32 };
		nextButton.Click += popup.OnNextClick;
		popup.btnSnooze = new Button { Text = "Snooze ▾", Width = 80 };
		popup.btnSnooze.Click += popup.OnSnoozeButtonClick;
		popup.btnDone = new Button { Text = "Done ▾", Width = 80 };
		popup.btnDone.Click += popup.OnDoneButtonClick;
		popup.btnClose = new Button { Text = "Close", Width = 80 };
		popup.btnClose.Click += popup.OnCloseClick;

		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, WrapContents = false };
		buttons.Controls.AddRange(new Control[] { prevButton, nextButton, popup.btnSnooze, popup.btnDone, popup.btnClose });
		form.Controls.Add(popup.msgLabel);
		form.Controls.Add(popup.countLabel);
		form.Controls.Add(popup.headerLabel);
		form.Controls.Add(buttons);

		var flashing = new DueReminderPopupFlasher
		{
			popup = popup,
			flashTimer = new System.Windows.Forms.Timer { Interval = 400 },
			startFlashTimer = new System.Windows.Forms.Timer { Interval = 500 }
		};
		flashing.flashTimer.Tick += flashing.OnFlashTick;
		flashing.startFlashTimer.Tick += flashing.OnStartFlashTick;

		form.FormClosed += popup.OnFormClosed;
		form.FormClosed += (_, _) =>
		{
			flashing.startFlashTimer.Dispose();
			flashing.flashTimer.Dispose();
		};
		form.Shown += popup.OnShown;
		form.Shown += (_, _) => flashing.startFlashTimer.Start();

		_alertPopup = form;
		popup.ShowCurrent();
		form.Show(this);
	}
}
