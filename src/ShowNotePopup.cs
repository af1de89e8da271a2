using System.Diagnostics;

namespace FirstInfoView;

/// <summary>
/// The note editor: a window that edits notes/&lt;timestamp&gt;.rtf in the given font size and
/// theme, and the log menu's web search for selected text.
/// </summary>
internal sealed class ShowNotePopup
{
	private readonly float _fontSize;
	private readonly bool _darkMode;

	/// <summary>Takes a new note's tag back out of the log when the note is closed without text.</summary>
	public Action<string>? OnPlaceholderRemoval { get; set; }

	public ShowNotePopup(float fontSize, bool darkMode)
	{
		_fontSize = fontSize;
		_darkMode = darkMode;
	}

	/// <summary>
	/// Opens the note of that timestamp, loading its file when it exists. The note is saved by its
	/// Save button and when the window closes; a new note closed without text is not written and
	/// its tag (displayTag) is handed to OnPlaceholderRemoval.
	/// </summary>
	public void ShowNoteEditor(string timestamp, int insertPos, string displayTag, Form1 owner)
	{
		string notePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notes", timestamp + ".rtf");
		bool existed = File.Exists(notePath);

		var form = new Form
		{
			Text = "Note " + timestamp,
			Size = new Size(520, 400),
			StartPosition = FormStartPosition.CenterParent,
			ShowInTaskbar = false,
			TopMost = AppTopMost.Enabled
		};
		var box = new ColorPreservingRichTextBox
		{
			Name = "noteTextBox",
			Dock = DockStyle.Fill,
			Font = new Font("Segoe UI", _fontSize),
			ReadOnly = AppSessionLock.IsReadOnly
		};
		var saveButton = new Button { Name = "noteSaveButton", Text = "Save", Dock = DockStyle.Bottom, Height = 28 };
		saveButton.Click += (_, _) => SaveNote(box, notePath);
		form.Controls.Add(box);
		form.Controls.Add(saveButton);

		if (_darkMode)
		{
			ThemeManager.ApplyDarkToForm(form);
			box.BackColor = ThemeManager.DarkControlBack;
		}
		// The note is loaded and recoloured once the window exists, so the text box keeps its colours.
		form.Shown += (_, _) =>
		{
			if (existed)
				box.LoadFile(notePath);
			ApplyColorRule(box, c => NoteTextColorRules.ForDisplay(IsAutoColor(c), c, _darkMode));
			if (_darkMode)
				box.SelectionColor = NoteTextColorRules.DarkDefault;
		};

		form.FormClosing += (_, _) =>
		{
			if (!existed && !File.Exists(notePath) && string.IsNullOrWhiteSpace(box.Text))
				OnPlaceholderRemoval?.Invoke(displayTag);
			else
				SaveNote(box, notePath);
		};
		form.Show(owner);
	}

	/// <summary>
	/// Writes the note through SafeFile, with near-white text stored as automatic colour so the
	/// note reads right in light mode too. A read-only session writes nothing.
	/// </summary>
	private static void SaveNote(RichTextBox box, string notePath)
	{
		if (AppSessionLock.IsReadOnly)
			return;
		try
		{
			using var copy = new RichTextBox { Rtf = box.Rtf };
			ApplyColorRule(copy, c => NoteTextColorRules.ForStorage(IsAutoColor(c), c));
			SafeFile.WriteAllText(notePath, copy.Rtf);
		}
		catch (Exception ex)
		{
			ErrorLog.Write("Saving note " + Path.GetFileName(notePath), ex);
			MessageBox.Show("The note could not be saved: " + ex.Message, "Note", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	private static bool IsAutoColor(Color c) => c.ToArgb() == SystemColors.WindowText.ToArgb();

	/// <summary>Recolours each character as the rule says, leaving the selection as it was.</summary>
	private static void ApplyColorRule(RichTextBox box, Func<Color, NoteColorAction> rule)
	{
		int selStart = box.SelectionStart, selLength = box.SelectionLength;
		string text = box.Text;
		for (int i = 0; i < text.Length; i++)
		{
			// A line break shows no colour.
			if (text[i] == '\n')
				continue;
			box.Select(i, 1);
			switch (rule(box.SelectionColor))
			{
				case NoteColorAction.SetDarkDefault:
					box.SelectionColor = NoteTextColorRules.DarkDefault;
					break;
				case NoteColorAction.SetAuto:
					box.SelectionColor = SystemColors.WindowText;
					break;
			}
		}
		box.Select(selStart, selLength);
	}

	/// <summary>Opens a web search for the box's selected text; with nothing selected it says so.</summary>
	public void SearchOnInternetFor(RichTextBox box)
	{
		string text = box.SelectedText.Trim();
		if (text.Length == 0)
		{
			MessageBox.Show("Please select some text to search for.", "Search on Internet", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		string url = "https://www.google.com/search?q=" + Uri.EscapeDataString(text);
		try
		{
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			MessageBox.Show($"Unable to open {url}: {ex.Message}", "Search on Internet", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
