/*
 * Drives the main window's log page through the Ui helpers. It covers the delayed save of the
 * journal and its reload, where a timestamp is placed, the hotkey message, the paste, cut and copy
 * menu items, and double-click hits on tags. It also covers Find across the log and the notes, QR
 * sharing, the open-folder menu items, the font size box, the header layout at several widths, and
 * dark mode read from config. Where the environment has no desktop shell, the tests expect the
 * error dialog text instead.
 */
using System.Text.Json;

namespace FirstInfoView.Tests;

public class LogPageTests
{
	/// <summary>
	/// Matches an inserted stamp: date, two spaces, hours and minutes, then a trailing space, as in
	/// "2024-05-06  07:08 ".
	/// </summary>
	private static readonly string Stamp = @"\d{4}-\d{2}-\d{2}  \d{2}:\d{2} ";

	[Fact]
	public void Typed_journal_is_saved_after_a_pause_and_comes_back_at_the_next_start()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var edited = Ui.Find<Label>(form, "lastEditedLabel");
			Assert.Equal("Edited: never", edited.Text);

			Ui.Log(form).Text = "first entry";
			// The label updates to the second as soon as the text changes, while the file is
			// written only after a pause.
			Assert.Matches(@"^Edited: \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", edited.Text);
			// After 1.3 seconds of pumping, the delayed save must have written exactly the current
			// text.
			Ui.Pump(1300);
			Assert.Equal("first entry", File.ReadAllText(AppPaths.LogPath));

			Ui.Log(form).AppendText("\nsecond entry");
			// Closing writes the unsaved second line straight away, without waiting for the pause.
			form.Close();
			Assert.Equal("first entry\nsecond entry", File.ReadAllText(AppPaths.LogPath));

			Assert.Equal("first entry\nsecond entry", Ui.Log(Ui.OpenMain()).Text);
		});
	}

	/// <summary>
	/// Cases: caret 4 sits on the empty line after "abc", so the stamp fills it. Caret 2 is inside
	/// "hello", so a new line goes in before "world". Caret 1 finds the blank line that follows.
	/// Caret 3 on the last line appends a line break and then the stamp.
	/// </summary>
	[Theory]
	[InlineData("abc\n", 4, "^abc\n" + @"\d{4}-\d{2}-\d{2}  \d{2}:\d{2} $")]
	[InlineData("hello\nworld", 2, "^hello\n" + @"\d{4}-\d{2}-\d{2}  \d{2}:\d{2} " + "\nworld$")]
	[InlineData("hello\n\nnext", 1, "^hello\n" + @"\d{4}-\d{2}-\d{2}  \d{2}:\d{2} " + "\nnext$")]
	[InlineData("last line", 3, "^last line\n" + @"\d{4}-\d{2}-\d{2}  \d{2}:\d{2} $")]
	public void Timestamp_goes_on_a_blank_line_or_at_the_start_of_the_next_line(string text, int caret, string expected)
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = text;
			log.Select(caret, 0);

			Ui.Find<Button>(form, "timestampButton").PerformClick();

			Assert.Matches(expected, log.Text);
			// The caret must end just after the stamp.
			Assert.Matches(Stamp + "$", log.Text.Substring(0, log.SelectionStart));
		});
	}

	[Fact]
	public void F9_hotkey_message_writes_a_timestamp_from_any_page()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			Ui.Find<Button>(form, "tabToolsButton").PerformClick();
			// Sent while the tools page is active, the message switches back to tab1 and stamps
			// the empty log.
			Ui.Send(form, 0x0312, (IntPtr)1, IntPtr.Zero);
			Assert.Equal("tab1", Ui.Find<TabControl>(form, "tabControl1").SelectedTab.Name);
			Assert.Matches("^" + Stamp + "$", Ui.Log(form).Text);
		});
	}

	[Fact]
	public void Paste_inserts_clipboard_text_as_plain_text_at_the_caret()
	{
		// Mono's X11 clipboard hands out no images, so the image branch cannot be tried here.
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "ab";
			log.Select(1, 0);
			Clipboard.SetText("XY");
			Ui.LogMenu(form, "miPasteLog").PerformClick();
			Assert.Equal("aXYb", log.Text);
			// The caret ends after the pasted text: 1 + 2 = 3.
			Assert.Equal(3, log.SelectionStart);
		});
	}

	[Fact]
	public void Cut_and_copy_act_on_the_selection_only()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "one two";
			Clipboard.SetText("kept");

			// With an empty selection, cut and copy leave both the clipboard and the text
			// untouched.
			log.Select(3, 0);
			Ui.LogMenu(form, "miCutLog").PerformClick();
			Ui.LogMenu(form, "miCopyLog").PerformClick();
			Assert.Equal("kept", Clipboard.GetText());
			Assert.Equal("one two", log.Text);

			// Select(4, 3) covers "two", and Select(0, 4) covers "one ".
			log.Select(4, 3);
			Ui.LogMenu(form, "miCopyLog").PerformClick();
			Assert.Equal("two", Clipboard.GetText());
			log.Select(0, 4);
			Ui.LogMenu(form, "miCutLog").PerformClick();
			Assert.Equal("one ", Clipboard.GetText());
			Assert.Equal("two", log.Text);
		});
	}

	[Fact]
	public void Double_click_on_a_tag_opens_it_and_a_click_beside_the_tags_is_no_hit()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "[image: 2020-01-01_000000] x\n[note: 2020-01-01_000000]\nhttps://example.com/a";
			// Two pixels in from a character's corner lands inside its glyph.
			Point At(int index) => log.GetPositionFromCharIndex(index) + new Size(2, 2);

			string image = Ui.ReadDialogs(() => Ui.DoubleClick(log, At(3)));
			Assert.Contains("File not found", image);
			Assert.Contains(Path.Combine("logscreens", "2020-01-01_000000.png"), image);
			// Index 32 falls inside "[note: ...]", which starts at index 29, just after the first
			// line's break at 28.
			Assert.Contains("Note file not found", Ui.ReadDialogs(() => Ui.DoubleClick(log, At(32))));
			// Mono has no desktop shell to hand a URL to.
			Assert.Contains("Unable to open link", Ui.ReadDialogs(() => Ui.DoubleClick(log, At(60))));
			// Forty pixels to the right of "x", the character ending the first line, is past the
			// text, so no dialog appears.
			Assert.Equal("", Ui.ReadDialogs(() => Ui.DoubleClick(log, At(27) + new Size(40, 0))));
			Assert.Equal("", Ui.ReadDialogs(() => Ui.DoubleClick(log, new Point(5, log.ClientSize.Height - 5))));
		});
	}

	[Fact]
	public void Find_lists_log_and_note_hits_selects_a_log_hit_opens_a_note_hit_and_says_when_nothing_is_found()
	{
		Ui.Run(() =>
		{
			Directory.CreateDirectory(Path.Combine(Ui.BaseDir, "notes"));
			using (var note = new RichTextBox { Text = "the Apple pie" })
				note.SaveFile(Path.Combine(Ui.BaseDir, "notes", "2021-02-03_040506.rtf"));
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "pear\nan apple a day";

			Ui.LogMenu(form, "findToolStripMenuItem").PerformClick();
			var dialog = Ui.OpenForm<Form>(f => f.Text == "Find in Log");
			Ui.Find<TextBox>(dialog, "findTermTextBox").Text = "apple";
			Ui.Find<Button>(dialog, "findButton").PerformClick();
			var list = Ui.Find<ListBox>(dialog, "findResultsListBox");
			// The match ignores case, since the note's "Apple" is found, and the log hit is listed
			// before the note hit, which is labelled with its file's timestamp.
			Assert.Equal(new[] { "Log:  an apple a day", "Note 2021-02-03_040506:  the Apple pie" }, list.Items.Cast<string>());

			list.SelectedIndex = 0;
			// "apple" starts at index 8 of "pear\nan apple a day".
			Assert.Equal((8, "apple"), (log.SelectionStart, log.SelectedText));
			list.SelectedIndex = 1;
			// The note hit opens ShowNoteEditor's window, whose title is "Note " plus the
			// timestamp.
			Assert.Contains("the Apple pie", Ui.Find<RichTextBox>(Ui.OpenForm<Form>(f => f.Text == "Note 2021-02-03_040506"), "noteTextBox").Text);

			Ui.Find<TextBox>(dialog, "findTermTextBox").Text = "banana";
			Ui.Find<Button>(dialog, "findButton").PerformClick();
			// A miss clears the old results and reports the term in the status label.
			Assert.Empty(list.Items);
			Assert.Equal("\"banana\" was not found in the log or the notes.", Ui.Find<Label>(dialog, "findStatusLabel").Text);
		});
	}

	[Fact]
	public void Share_with_QR_shows_the_selection_as_a_QR_code_and_asks_for_a_selection_first()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "share me";

			Assert.Contains("Please select some text first.", Ui.ReadDialogs(() => Ui.LogMenu(form, "shareWithQRToolStripMenuItem").PerformClick()));

			log.SelectAll();
			string shown = Ui.ReadDialogs(() => Ui.LogMenu(form, "shareWithQRToolStripMenuItem").PerformClick());
			Assert.Contains("QR Code Share", shown);
			Assert.Contains("share me", shown);
		});
	}

	[Fact]
	public void Open_menu_creates_each_folder_and_hands_it_to_the_shell()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			foreach (var (item, folder) in new[] { ("openDirToolStripMenuItem", "logscreens"), ("viewNotesToolStripMenuItem", "notes"), ("templatesToolStripMenuItem", "templates") })
			{
				string shown = Ui.ReadDialogs(() => Ui.LogMenu(form, item).PerformClick());
				// Each item creates its folder before handing it to the shell.
				Assert.True(Directory.Exists(Path.Combine(Ui.BaseDir, folder)), folder);
				// Mono has no desktop shell to open a folder with.
				Assert.Contains("Could not open the", shown);
			}
		});
	}

	[Fact]
	public void Font_size_picked_or_typed_is_applied_and_kept_and_bad_input_changes_nothing()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var box = Ui.Find<ComboBox>(form, "fontSizeComboBox");
			var log = Ui.Log(form);

			box.SelectedItem = "16";
			Assert.Equal(16F, log.Font.Size);
			// A picked size is also written to config as LogFontSize.
			Assert.Equal(16, JsonDocument.Parse(File.ReadAllText(AppPaths.ConfigPath)).RootElement.GetProperty("LogFontSize").GetDouble());

			box.Text = "20";
			Ui.Key(box, Keys.Enter);
			Assert.Equal(20F, log.Font.Size);

			box.Text = "big";
			Ui.Key(box, Keys.Enter);
			Assert.Equal(20F, log.Font.Size);
			// Text that is not a number is rejected, and the box shows the last good size again.
			Assert.Equal("20", box.Text);

			form.Close();
			Assert.Equal(20F, Ui.Log(Ui.OpenMain()).Font.Size);
		});
	}

	[Fact]
	public void Page_buttons_mark_the_active_page_and_the_header_stays_visible_at_every_width()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var header = Ui.Find<Panel>(form, "tabHeaderPanel");
			var log = Ui.Find<Button>(form, "tabLogButton");
			var tools = Ui.Find<Button>(form, "tabToolsButton");
			tools.PerformClick();
			Assert.NotEqual(log.BackColor, tools.BackColor);

			foreach (int width in new[] { 800, 1300, 600 })
			{
				form.Width = width;
				Ui.Pump();
				var more = Ui.Find<Button>(form, "dataInfoButton");
				var font = Ui.Find<ComboBox>(form, "fontSizeComboBox");
				var stamp = Ui.Find<Button>(form, "timestampButton");
				var edited = Ui.Find<Label>(form, "lastEditedLabel");
				// At every width the data info button stays flush with the header's right edge,
				// and the controls to its left line up leftwards without overlapping.
				Assert.Equal(header.ClientSize.Width, more.Right);
				Assert.True(font.Right <= more.Left && stamp.Right <= font.Left && edited.Right <= stamp.Left, $"width {width}");
				Assert.True(edited.Left >= 0);
			}
		});
	}

	[Fact]
	public void Dark_mode_from_config_makes_the_window_its_menus_and_dialogs_dark()
	{
		Ui.Run(() =>
		{
			// The extra key checks that config keys the app does not use survive when the config
			// is written back on close.
			File.WriteAllText(AppPaths.ConfigPath, "{ \"DarkMode\": true, \"Other\": 1 }");
			var form = Ui.OpenMain();
			Assert.True(form.IsDarkMode);
			Assert.Equal(ThemeManager.DarkFormBack, form.BackColor);
			Assert.IsType<DarkToolStripRenderer>(Ui.Log(form).ContextMenuStrip.Renderer);

			Ui.LogMenu(form, "findToolStripMenuItem").PerformClick();
			Assert.Equal(ThemeManager.DarkFormBack, Ui.OpenForm<Form>(f => f.Text == "Find in Log").BackColor);

			Ui.Log(form).Text = "saved";
			form.Close();
			Assert.Contains("\"Other\": 1", File.ReadAllText(AppPaths.ConfigPath));
		});
	}
}
