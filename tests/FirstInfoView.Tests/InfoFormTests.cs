/*
 * Builds a main window with three tiny PNG screenshots in logscreens and matching [image: ...]
 * tags in the log, then drives the data info button, the screenshot list and the viewer it opens.
 * It checks that the list follows TrackerScreenshotStore, including after a delete, that the
 * window is a single instance, and that the theme comes from the owner. Each test runs inside
 * Ui.Run, and each PNG name has the yyyy-MM-dd_HHmmss shape so that LoadScreenshots takes its
 * timestamp from the name.
 */
namespace FirstInfoView.Tests;

public class InfoFormTests
{
	private static readonly string[] Shots = { "2024-05-06_070809", "2024-05-06_070810", "2024-05-06_070811" };

	private static string Png(string name) => Path.Combine(Ui.BaseDir, "logscreens", name + ".png");

	/// <summary>
	/// Writes the PNGs and any config before Ui.OpenMain, so the window starts up reading them,
	/// then puts one "shot [image: name] " line per shot into the log.
	/// </summary>
	private static Form1 OpenWithScreenshots(string config = null)
	{
		Directory.CreateDirectory(Path.Combine(Ui.BaseDir, "logscreens"));
		foreach (string shot in Shots)
			using (var bitmap = new Bitmap(8, 6))
				bitmap.Save(Png(shot), System.Drawing.Imaging.ImageFormat.Png);
		if (config != null)
			File.WriteAllText(AppPaths.ConfigPath, config);
		var form = Ui.OpenMain();
		Ui.Log(form).Text = string.Concat(Shots.Select(s => $"shot [image: {s}] \n"));
		return form;
	}

	private static ListBox OpenInfo(Form1 form)
	{
		// The button goes through InfoForm.ShowWindow, so a second call brings back the open
		// window instead of making another one.
		Ui.Find<Button>(form, "dataInfoButton").PerformClick();
		Ui.Pump();
		return Ui.Find<ListBox>(Ui.OpenForm<InfoForm>(), "screenshotListBox");
	}

	[Fact]
	public void Data_info_window_opens_once_and_lists_the_pasted_screenshots_or_says_there_are_none()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			// Without the logscreens folder, LoadScreenshots returns no records and ReloadList
			// shows only the placeholder line.
			Assert.Equal(new[] { "There are no screenshots in the log." }, OpenInfo(form).Items.Cast<string>());
			// Closing disposes the window, and its Disposed handler clears s_instance, so the next
			// OpenInfo builds a fresh one.
			Ui.OpenForm<InfoForm>().Close();
			form.Close();

			form = OpenWithScreenshots();
			var list = OpenInfo(form);
			// The name 2024-05-06_070809 parses as 2024-05-06 07:08:09, which the list prints
			// ahead of the tag.
			Assert.Equal("2024-05-06 07:08:09   [image: 2024-05-06_070809]", list.Items[0]);
			Assert.Equal(3, list.Items.Count);
			OpenInfo(form);
			Assert.Single(Application.OpenForms.OfType<InfoForm>());
		});
	}

	[Fact]
	public void Choosing_a_screenshot_opens_the_viewer_which_moves_and_copies()
	{
		Ui.Run(() =>
		{
			var list = OpenInfo(OpenWithScreenshots());
			// Setting SelectedIndex raises SelectedIndexChanged, which opens the viewer at record
			// 1, titled one-based as 2/3.
			list.SelectedIndex = 1;
			var viewer = Ui.OpenForm<ScreenshotViewerForm>();
			Assert.Equal("Viewer (2/3)", viewer.Text);

			Ui.Send(viewer, 0x100, (IntPtr)Keys.Right, IntPtr.Zero);
			Assert.Equal("Viewer (3/3)", viewer.Text);
			// From 3/3 the arrow button wraps round to 1/3.
			Ui.All(viewer).OfType<Button>().Single(b => b.Text == "→").PerformClick();
			Assert.Equal("Viewer (1/3)", viewer.Text);
			Ui.All(viewer).OfType<TrackBar>().Single().Value = 1;
			Assert.Equal("Viewer (2/3)", viewer.Text);

			// Putting text on the clipboard first means the image check can pass only through
			// Copy.
			Clipboard.SetText("before");
			Ui.All(viewer).OfType<PictureBox>().Single().ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Copy").PerformClick();
			Assert.True(Clipboard.ContainsImage());
		});
	}

	[Fact]
	public void Delete_removes_the_png_and_its_tags_moves_on_and_the_list_follows()
	{
		Ui.Run(() =>
		{
			Directory.CreateDirectory(Path.Combine(Ui.BaseDir, "notes"));
			// The note refers to the shot that is about to be deleted, so the delete must take the
			// tag out of notes as well as out of the log.
			File.WriteAllText(Path.Combine(Ui.BaseDir, "notes", "2024-05-06_090000.rtf"), @"{\rtf1\ansi see [image: 2024-05-06_070810] here\par}");
			var form = OpenWithScreenshots();
			var list = OpenInfo(form);
			list.SelectedIndex = 1;
			var viewer = Ui.OpenForm<ScreenshotViewerForm>();
			var delete = Ui.All(viewer).OfType<PictureBox>().Single().ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Delete");

			Ui.ReadDialogs(delete.PerformClick, dialog => { Ui.All(dialog).OfType<Button>().Single(b => b.Text == "Yes").PerformClick(); return true; });

			Assert.False(File.Exists(Png(Shots[1])));
			Assert.DoesNotContain(Shots[1], Ui.Log(form).Text);
			Assert.Contains($"shot [image: {Shots[2]}] ", Ui.Log(form).Text);
			using (var note = new RichTextBox())
			{
				note.LoadFile(Path.Combine(Ui.BaseDir, "notes", "2024-05-06_090000.rtf"));
				Assert.Equal("see here", note.Text.Trim());
			}
			Assert.Equal("Viewer (2/2)", viewer.Text);
			// DeleteScreenshotByReference raises Changed, and the open InfoForm reloads from that,
			// so the list drops to two lines.
			Assert.Equal(2, list.Items.Count);

			// Answering No leaves the current shot, now Shots[2], on disk.
			Ui.ReadDialogs(delete.PerformClick, dialog => { Ui.All(dialog).OfType<Button>().Single(b => b.Text == "No").PerformClick(); return true; });
			Assert.True(File.Exists(Png(Shots[2])));
		});
	}

	[Fact]
	public void Deleting_a_screenshot_that_is_not_there_gives_false_and_removes_nothing()
	{
		Ui.Run(() =>
		{
			OpenWithScreenshots();
			// The PNG for this name does not exist, so File.Exists fails, false comes back, and
			// Changed is not raised.
			Assert.False(TrackerScreenshotStore.DeleteScreenshotByReference("2000-01-01_000000"));
			Assert.All(Shots, s => Assert.True(File.Exists(Png(s))));
		});
	}

	[Fact]
	public void Data_info_window_and_viewer_are_dark_in_dark_mode()
	{
		Ui.Run(() =>
		{
			var list = OpenInfo(OpenWithScreenshots("{ \"DarkMode\": true }"));
			Assert.Equal(ThemeManager.DarkFormBack, Ui.OpenForm<InfoForm>().BackColor);
			list.SelectedIndex = 0;
			Ui.Pump();
			Assert.Equal(ThemeManager.DarkFormBack, Ui.OpenForm<ScreenshotViewerForm>().BackColor);
		});
	}
}
