/*
 * Tests the notes kept beside the main window's log. A menu item inserts a "[note: stamp]" tag at
 * the caret and opens an editor titled "Note " plus the stamp, whose text is stored as an RTF file
 * under notes. Double-clicking the tag in the log opens that note again. Further tests cover when
 * an empty note is dropped, the colour rules for dark mode, and the search built from the log
 * selection.
 */
using System.Text.RegularExpressions;

namespace FirstInfoView.Tests;

public class NotesTests
{
	/// <summary>
	/// For example, stamp 2022-01-01_000000 gives notes/2022-01-01_000000.rtf under the base
	/// directory.
	/// </summary>
	private static string NotePath(string stamp) => Path.Combine(Ui.BaseDir, "notes", stamp + ".rtf");

	/// <summary>
	/// Pumps messages so the editor form is shown before it is looked up, then cuts the stamp from
	/// the title after the five characters of "Note ".
	/// </summary>
	private static (Form editor, RichTextBox box, string stamp) AddNote(Form1 form)
	{
		Ui.LogMenu(form, "addNoteToolStripMenuItem").PerformClick();
		Ui.Pump();
		var editor = Ui.OpenForm<Form>(f => f.Text.StartsWith("Note "));
		return (editor, Ui.Find<RichTextBox>(editor, "noteTextBox"), editor.Text.Substring(5));
	}

	[Fact]
	public void Add_note_writes_its_tag_at_the_caret_and_opens_the_editor_in_the_note_font_size()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "before after";
			// Index 7 is just after "before ", so the expected text shows the tag followed by one
			// space ahead of "after".
			log.Select(7, 0);

			var (_, box, stamp) = AddNote(form);

			Assert.Matches(@"^\d{4}-\d{2}-\d{2}_\d{6}$", stamp);
			Assert.Equal($"before [note: {stamp}] after", log.Text);
			Assert.IsType<ColorPreservingRichTextBox>(box);
			Assert.Equal(12F, box.Font.Size);
		});
	}

	[Fact]
	public void Note_text_is_saved_on_save_and_on_close_and_shows_again_when_its_tag_is_opened()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			var (editor, box, stamp) = AddNote(form);

			box.Text = "remember the milk";
			Ui.Find<Button>(editor, "noteSaveButton").PerformClick();
			Assert.Contains("remember the milk", File.ReadAllText(NotePath(stamp)));

			box.AppendText(" and bread");
			editor.Close();
			Assert.Contains("remember the milk and bread", File.ReadAllText(NotePath(stamp)));

			// The 2-pixel offset moves the double-click inside the character at index 3, within
			// the tag, rather than onto its edge.
			Ui.DoubleClick(log, log.GetPositionFromCharIndex(3) + new Size(2, 2));
			var reopened = Ui.OpenForm<Form>(f => f.Text == "Note " + stamp);
			Assert.Equal("remember the milk and bread", Ui.Find<RichTextBox>(reopened, "noteTextBox").Text.TrimEnd());
		});
	}

	[Fact]
	public void New_note_closed_empty_is_not_written_and_its_tag_leaves_the_log_but_an_existing_note_stays()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "keep ";
			log.Select(5, 0);

			var (editor, _, stamp) = AddNote(form);
			// The new note was never given text, so closing it must remove its tag from the log
			// and write no file.
			editor.Close();
			Assert.Equal("keep ", log.Text);
			Assert.False(File.Exists(NotePath(stamp)));

			var (second, box, secondStamp) = AddNote(form);
			box.Text = "x";
			second.Close();
			Ui.DoubleClick(log, log.GetPositionFromCharIndex(8) + new Size(2, 2));
			var reopened = Ui.OpenForm<Form>(f => f.Text == "Note " + secondStamp);
			// An existing note that is emptied and closed keeps both its file and its tag.
			Ui.Find<RichTextBox>(reopened, "noteTextBox").Text = "";
			reopened.Close();
			Assert.True(File.Exists(NotePath(secondStamp)));
			Assert.Contains($"[note: {secondStamp}]", log.Text);
		});
	}

	[Fact]
	public void Dark_mode_shows_dark_note_text_light_and_stores_near_white_text_as_automatic_colour()
	{
		Ui.Run(() =>
		{
			File.WriteAllText(AppPaths.ConfigPath, "{ \"DarkMode\": true }");
			Directory.CreateDirectory(Path.Combine(Ui.BaseDir, "notes"));
			// The colour table gives \cf1 a near-black grey and \cf2 a red, so "dark" should be
			// shown in the dark default and "red" kept as it is.
			File.WriteAllText(NotePath("2022-01-01_000000"),
				@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\colortbl ;\red20\green20\blue20;\red200\green0\blue0;}\f0\cf1 dark \cf2 red\par}");
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "[note: 2022-01-01_000000]";

			Ui.DoubleClick(log, log.GetPositionFromCharIndex(2) + new Size(2, 2));
			var editor = Ui.OpenForm<Form>(f => f.Text == "Note 2022-01-01_000000");
			var box = Ui.Find<RichTextBox>(editor, "noteTextBox");
			Assert.Equal(ThemeManager.DarkControlBack, box.BackColor);
			// "dark " covers indexes 0 to 4, so index 0 is its first letter and index 6 below is
			// inside "red".
			box.Select(0, 1);
			Assert.Equal(NoteTextColorRules.DarkDefault.ToArgb(), box.SelectionColor.ToArgb());
			box.Select(6, 1);
			Assert.Equal(Color.FromArgb(200, 0, 0).ToArgb(), box.SelectionColor.ToArgb());

			editor.Close();
			form.Close();

			// The saved note reads right in light mode.
			File.WriteAllText(AppPaths.ConfigPath, "{ \"DarkMode\": false }");
			log = Ui.Log(Ui.OpenMain());
			Ui.DoubleClick(log, log.GetPositionFromCharIndex(2) + new Size(2, 2));
			box = Ui.Find<RichTextBox>(Ui.OpenForm<Form>(f => f.Text == "Note 2022-01-01_000000"), "noteTextBox");
			box.Select(0, 1);
			// After the switch to light mode the first word must not come back near white, so the
			// light colour used in dark mode was not stored as a fixed colour.
			Assert.False(NoteTextColorRules.IsNearWhite(box.SelectionColor), box.SelectionColor.ToString());
			box.Select(6, 1);
			Assert.Equal(Color.FromArgb(200, 0, 0).ToArgb(), box.SelectionColor.ToArgb());
		});
	}

	[Fact]
	public void Colour_rules_for_display_and_storage()
	{
		// With the last argument true, red gives SetDarkDefault when the first argument is true
		// and Keep when it is false, and near black gives SetDarkDefault. With it false, near
		// white gives SetAuto only when the first argument is false. For storage, near white
		// becomes SetAuto and near black is kept.
		Color nearBlack = Color.FromArgb(30, 30, 30), nearWhite = Color.FromArgb(240, 240, 240), red = Color.Red;
		Assert.Equal(NoteColorAction.SetDarkDefault, NoteTextColorRules.ForDisplay(true, red, true));
		Assert.Equal(NoteColorAction.SetDarkDefault, NoteTextColorRules.ForDisplay(false, nearBlack, true));
		Assert.Equal(NoteColorAction.Keep, NoteTextColorRules.ForDisplay(false, red, true));
		Assert.Equal(NoteColorAction.SetAuto, NoteTextColorRules.ForDisplay(false, nearWhite, false));
		Assert.Equal(NoteColorAction.Keep, NoteTextColorRules.ForDisplay(true, nearWhite, false));
		Assert.Equal(NoteColorAction.SetAuto, NoteTextColorRules.ForStorage(false, nearWhite));
		Assert.Equal(NoteColorAction.Keep, NoteTextColorRules.ForStorage(false, nearBlack));
	}

	[Fact]
	public void Search_on_internet_builds_an_escaped_search_for_the_selection_and_asks_for_one_first()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			log.Text = "look up a&b c";

			Assert.Contains("Please select some text to search for.",
				Ui.ReadDialogs(() => Ui.LogMenu(form, "searchOnInternetToolStripMenuItem").PerformClick()));

			// Indexes 8 to 12 select "a&b c", whose ampersand and space are escaped as %26 and %20
			// in the query.
			log.Select(8, 5);
			string shown = Ui.ReadDialogs(() => Ui.LogMenu(form, "searchOnInternetToolStripMenuItem").PerformClick());
			// Mono has no browser to hand the address to, so the message names it.
			Assert.Contains("https://www.google.com/search?q=a%26b%20c", shown);
		});
	}
}
