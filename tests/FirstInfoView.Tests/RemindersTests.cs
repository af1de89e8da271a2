/*
 * Drives the reminders kept as tags in the log, such as "[reminder: yyyy-MM-dd HH:mm] message" or
 * a tag with a date only. ParseReminders reads them back, the Active Reminders form lists them,
 * and a popup raises them when the reminder check finds them due. A tag carrying "; DONE: time" is
 * left out of both the parsed list and the displayed list. The helpers use reflection to reach
 * private state. They take the popup's snooze and done menus from a button's click handler, and
 * they move the last-check time back so a check runs as if a minute had passed.
 */
using System.Globalization;

namespace FirstInfoView.Tests;

public class RemindersTests
{
	/// <summary>
	/// The tests write reminders for the current minute and check them seconds later; starting
	/// early in a minute keeps each test within one minute.
	/// </summary>
	public RemindersTests()
	{
		int second = DateTime.Now.Second;
		// At second 50, for example, it sleeps (61 - 50) = 11 seconds and resumes at second 1 of
		// the next minute.
		if (second > 45)
			Thread.Sleep((61 - second) * 1000);
	}

	/// <summary>
	/// Formats a time the way a tag stores it, e.g. 2025-03-04 05:06. The invariant culture keeps
	/// the digits and separators independent of machine settings.
	/// </summary>
	private static string At(DateTime t) => t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

	/// <summary>
	/// First throws when no button carries that caption, which fails the test.
	/// </summary>
	private static Button ButtonOf(Control root, string text) =>
		Ui.All(root).OfType<Button>().First(b => b.Text == text);

	/// <summary>The popup's menu behind a button: the menu its click handler opens.</summary>
	private static ContextMenuStrip MenuBehind(Button button, string field)
	{
		// Component keeps its handlers in the non-public Events list. Either field name is
		// accepted for the static key of Click.
		var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
			.GetProperty("Events", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(button);
		object key = typeof(Control).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
			.First(f => f.Name is "ClickEvent" or "EventClick").GetValue(null);
		// The handler's Target is taken as the popup object, and the named public field of that
		// object is read as the menu.
		object popup = events[key].Target;
		return (ContextMenuStrip)popup.GetType().GetField(field).GetValue(popup);
	}

	/// <summary>Runs the reminder check as the timer does a minute after the last check.</summary>
	private static void CheckAMinuteLater(Form1 form)
	{
		typeof(Form1).GetField("_lastReminderCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
			.SetValue(form, DateTime.Now.AddMinutes(-1));
		form.CheckDueReminders();
	}

	/// <summary>
	/// Single throws unless exactly one item carries that text, so a missing or duplicated entry
	/// fails the test.
	/// </summary>
	private static void Choose(ContextMenuStrip menu, string text) =>
		menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

	[Fact]
	public void Reminder_dialog_writes_the_tag_at_the_caret_and_opens_the_reminder_list()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "ab";
			// The caret sits after "a", so the expected text shows the tag inserted there with one
			// space before "b".
			log.Select(1, 0);

			Ui.ReadDialogs(() => Ui.LogMenu(form, "reminderToolStripMenuItem").PerformClick(),
				dialog => { ButtonOf(dialog, "OK").PerformClick(); return true; });
			Assert.Matches(@"^a\[reminder: \d{4}-\d{2}-\d{2} \d{2}:\d{2}\] b$", log.Text);

			Ui.ReadDialogs(() => Ui.LogMenu(form, "reminderToolStripMenuItem").PerformClick(),
				dialog => { ButtonOf(dialog, "View All Reminders").PerformClick(); return true; });
			Ui.Pump();
			Assert.NotNull(Ui.OpenForm<Form>(f => f.Text == "Active Reminders"));
		});
	}

	[Fact]
	public void Reminder_list_groups_undone_reminders_follows_the_log_and_copies_selects_and_marks_done()
	{
		Ui.Run(() =>
		{
			DateTime today = DateTime.Today, yesterday = today.AddDays(-1), future = today.AddDays(3);
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			// The four tags are one late today, one yesterday, one from yesterday already done,
			// and one date-only three days ahead. The done one must not be listed.
			log.Text = $"[reminder: {At(today.AddHours(23).AddMinutes(59))}] late call\n" +
				$"[reminder: {At(yesterday.AddHours(9))}] water plants\n" +
				$"[reminder: {At(yesterday.AddHours(8))}; DONE: {At(yesterday.AddHours(9))}] finished\n" +
				$"[reminder: {future:yyyy-MM-dd}] trip";
			Ui.ReadDialogs(() => Ui.LogMenu(form, "reminderToolStripMenuItem").PerformClick(),
				dialog => { ButtonOf(dialog, "View All Reminders").PerformClick(); return true; });
			Ui.Pump();
			var list = Ui.All(Ui.OpenForm<Form>(f => f.Text == "Active Reminders")).OfType<ListBox>().Single();
			// Reminder entries are (DateTime, string) tuples and show their message. Any other
			// item, such as a header, shows its ToString.
			string Shown() => string.Join("|", list.Items.Cast<object>().Select(i => i is ValueTuple<DateTime, string> r ? r.Item2 : i.ToString()));
			// Each header is an item of its own, so "late call" sits at index 1 and "water plants"
			// at index 3.
			Assert.Equal("──── Today ────|late call|──── Past ────|water plants|──── Future ────|trip", Shown());

			log.AppendText($"\n[reminder: {At(yesterday.AddHours(7))}] feed cat");
			// The pump gives the list time to follow the log edit. The new reminder is expected
			// after "water plants" in Past, even though its time is earlier.
			Ui.Pump(800);
			Assert.Equal("──── Today ────|late call|──── Past ────|water plants|feed cat|──── Future ────|trip", Shown());

			// Selecting a list item selects its message in the log, and a double-click on the item
			// at index 1 does the same.
			list.SelectedIndex = 3;
			Assert.Equal("water plants", log.SelectedText);
			Ui.DoubleClick(list, list.GetItemRectangle(1).Location + new Size(3, 3));
			Assert.Equal("late call", log.SelectedText);

			list.SelectedIndex = 3;
			list.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Copy").PerformClick();
			// The copied line is the date, two spaces, the time, two spaces, the message and a
			// trailing space.
			Assert.Equal($"{yesterday:yyyy-MM-dd}  09:00  water plants ", Clipboard.GetText());

			// Typing in the log while an item is selected: the list follows and the caret stays.
			log.Select(0, 0);
			// Inserting "x" at index 0 shifts every tag by one. The caret must end at 1 and the
			// list selection must stay at index 3.
			log.SelectedText = "x";
			Ui.Pump(800);
			Assert.Equal((1, 0), (log.SelectionStart, log.SelectionLength));
			Assert.Equal(3, list.SelectedIndex);

			// Recovery Done keeps the original time and adds "; DONE: time" to the tag, and the
			// item then leaves the list.
			list.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Recovery Done").PerformClick();
			Ui.Pump();
			Assert.Matches($@"\[reminder: {At(yesterday.AddHours(9))}; DONE: \d{{4}}-\d{{2}}-\d{{2}} \d{{2}}:\d{{2}}\] water plants", log.Text);
			Assert.DoesNotContain("water plants", Shown());
		});
	}

	[Fact]
	public void Reminders_button_pops_up_the_due_ones_or_says_none_are_due()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			// A reminder two days ahead is not due, so the Reminders button must report that none
			// are due.
			log.Text = $"[reminder: {At(DateTime.Today.AddDays(2))}] later";
			Ui.ReadDialogs(() => Ui.LogMenu(form, "reminderToolStripMenuItem").PerformClick(),
				dialog => { ButtonOf(dialog, "View All Reminders").PerformClick(); return true; });
			Ui.Pump();
			var listForm = Ui.OpenForm<Form>(f => f.Text == "Active Reminders");

			Assert.Contains("No reminders are due at this time.", Ui.ReadDialogs(() => ButtonOf(listForm, "Reminders").PerformClick()));

			log.AppendText($"\n[reminder: {At(DateTime.Now.AddHours(-2))}] overdue");
			string popup = Ui.ReadDialogs(() => ButtonOf(listForm, "Reminders").PerformClick());
			Assert.Contains("Reminder", popup);
			Assert.Contains("overdue", popup);
		});
	}

	[Fact]
	public void Due_reminder_pops_up_now_first_flashes_snoozes_and_is_marked_done()
	{
		Ui.Run(() =>
		{
			DateTime now = DateTime.Now;
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			// Two reminders are due, one a day old and one for this minute. The popup is expected
			// to open on the current one, labelled as Now and shown as 1/2.
			log.Text = $"old [reminder: {At(now.AddDays(-1))}] water plants\n[reminder: {At(now)}] call Bob";

			CheckAMinuteLater(form);
			var popup = Ui.OpenForm<Form>(f => f.Text == "⏰ Reminder");
			var labels = Ui.All(popup).OfType<Label>().ToList();
			Assert.Contains(labels, l => l.Text.EndsWith("Now"));
			Assert.Contains(labels, l => l.Text == "1/2 reminder(s)");
			Assert.Contains(labels, l => l.Text == "call Bob");

			bool flashed = false;
			// The flash changes the popup's back colour. Up to 30 pumps of 100 ms allow three
			// seconds to see light yellow at least once.
			for (int i = 0; i < 30 && !flashed; i++)
			{
				Ui.Pump(100);
				flashed = popup.BackColor == Color.LightYellow;
			}
			Assert.True(flashed);

			// ▶ moves to the older reminder and ◀ returns, so the current one is shown again when
			// it is snoozed.
			ButtonOf(popup, "▶").PerformClick();
			Assert.Contains(labels, l => l.Text == "water plants");
			ButtonOf(popup, "◀").PerformClick();

			// Snoozing 5 minutes rewrites the tag's time to now plus five and drops the reminder
			// from the popup, leaving 1/1.
			Choose(MenuBehind(ButtonOf(popup, "Snooze ▾"), "snoozeMenu"), "5 minutes");
			Assert.Contains($"[reminder: {At(DateTime.Now.AddMinutes(5))}] call Bob", log.Text);
			Assert.Contains(labels, l => l.Text == "1/1 reminder(s)");

			// Marking the remaining old reminder as done adds a DONE time to its tag and closes
			// the popup.
			Choose(MenuBehind(ButtonOf(popup, "Done ▾"), "doneMenu"), "Mark as done");
			Assert.Matches(@"old \[reminder: [\d: -]+; DONE: [\d: -]+\] water plants", log.Text);
			Assert.True(popup.IsDisposed || !popup.Visible);

			// Closing cleared the popup, so the next due reminder shows again.
			Ui.Pump();
			log.AppendText($"\n[reminder: {At(DateTime.Now)}] next one");
			CheckAMinuteLater(form);
			Assert.NotNull(Ui.OpenForm<Form>(f => f.Text == "⏰ Reminder"));
		});
	}

	[Fact]
	public void Custom_snooze_refuses_a_past_time_and_show_in_log_selects_the_tag()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			// The tag is kept so the test can check that it survives a refused snooze and that
			// Show in log selects exactly that text.
			string tag = $"[reminder: {At(DateTime.Now)}]";
			log.Text = "x " + tag + " stretch";
			CheckAMinuteLater(form);
			var popup = Ui.OpenForm<Form>(f => f.Text == "⏰ Reminder");
			var snooze = MenuBehind(ButtonOf(popup, "Snooze ▾"), "snoozeMenu");

			string shown = Ui.ReadDialogs(() => Choose(snooze, "Custom..."), dialog =>
			{
				// The handler acts only on the Custom Snooze dialog and returns false for any
				// other dialog.
				if (dialog.Text != "Custom Snooze")
					return false;
				Ui.All(dialog).OfType<DateTimePicker>().Single().Value = DateTime.Now.AddHours(-1);
				ButtonOf(dialog, "OK").PerformClick();
				return true;
			});
			Assert.Contains("Please select a future date and time.", shown);
			Assert.Contains(tag, log.Text);

			// A custom time in the future replaces only the time inside the tag and keeps the text
			// around it.
			DateTime target = DateTime.Now.AddDays(1);
			Ui.ReadDialogs(() => Choose(snooze, "Custom..."), dialog =>
			{
				Ui.All(dialog).OfType<DateTimePicker>().Single().Value = target;
				ButtonOf(dialog, "OK").PerformClick();
				return true;
			});
			Assert.Equal($"x [reminder: {At(target)}] stretch", log.Text);
			Ui.Pump();

			// The log is reset to the original tag so that a fresh popup can be raised for Show in
			// log.
			log.Text = "x " + tag + " stretch";
			CheckAMinuteLater(form);
			popup = Ui.OpenForm<Form>(f => f.Text == "⏰ Reminder");
			Choose(MenuBehind(ButtonOf(popup, "Done ▾"), "doneMenu"), "Show in log");
			Assert.Equal(tag, log.SelectedText);
		});
	}

	[Fact]
	public void ParseReminders_reads_timed_and_date_only_tags_leaves_done_ones_out_and_names_empty_messages()
	{
		// The first message is trimmed to "call". The date-only tag becomes midnight with "(no
		// message)". The done tag is skipped, and month 13 is not a valid date, so that tag is
		// dropped.
		var reminders = Form1.ParseReminders(
			"a [reminder: 2025-03-04 05:06]  call  \n[reminder: 2025-03-05]\n[reminder: 2025-03-06 07:08; DONE: 2025-03-06 08:00] done\n[reminder: 2025-13-01] bad");
		Assert.Equal(new[] { (new DateTime(2025, 3, 4, 5, 6, 0), "call"), (new DateTime(2025, 3, 5), "(no message)") }, reminders);
	}

	[Fact]
	public void Mark_done_of_a_missing_reminder_changes_nothing_and_snooze_matches_by_message_or_by_tag()
	{
		Ui.Run(() =>
		{
			DateTime t = DateTime.Now.AddDays(-1);
			string now = $"[reminder: {At(DateTime.Now)}] now";
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = $"[reminder: {At(t)}] alpha\n[reminder: {At(t)}] beta\n{now}";
			// A wrong message, or the right message one minute off, must match nothing: the call
			// returns null and the log stays as it was.
			Assert.Null(form.MarkReminderAsDone(t, "gamma"));
			Assert.Null(form.MarkReminderAsDone(t.AddMinutes(1), "alpha"));
			Assert.Equal($"[reminder: {At(t)}] alpha\n[reminder: {At(t)}] beta\n{now}", log.Text);

			CheckAMinuteLater(form);
			var popup = Ui.OpenForm<Form>(f => f.Text == "⏰ Reminder");
			// Two ▶ clicks reach the beta reminder, which shares its time with alpha, so the
			// snooze must pick its tag by message.
			ButtonOf(popup, "▶").PerformClick();
			ButtonOf(popup, "▶").PerformClick();
			Choose(MenuBehind(ButtonOf(popup, "Snooze ▾"), "snoozeMenu"), "1 hour");
			Assert.Equal($"[reminder: {At(t)}] alpha\n[reminder: {At(DateTime.Now.AddHours(1))}] beta\n{now}", log.Text);
			popup.Close();
			Ui.Pump();

			// This tag has no message, so the snooze has to find it by the tag itself.
			log.Text = $"note\n[reminder: {At(DateTime.Now)}]";
			CheckAMinuteLater(form);
			popup = Ui.OpenForm<Form>(f => f.Text == "⏰ Reminder");
			Choose(MenuBehind(ButtonOf(popup, "Snooze ▾"), "snoozeMenu"), "1 day");
			Assert.Equal($"note\n[reminder: {At(DateTime.Now.AddDays(1))}]", log.Text);
		});
	}
}
