/*
 * Load fills the controls from the config and log files with _loading set, so the change events it
 * raises save nothing. After that, each edit of the log restarts a one-second timer whose tick
 * calls SaveAppData, and closing the window saves once more. F9 is registered as a hotkey on the
 * window handle and comes back through WndProc. The find window searches the in-memory log and
 * each note file. Its list is matched to the result list by index.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace FirstInfoView;

/*
 * The window's plumbing: constants and Windows calls, the constructor's wiring, loading and saving
 * the journal and settings, the header row and its page buttons, and the log menu's QR and find
 * helpers.
 */
public partial class Form1 : Form
{
	private const int DEFAULT_WINDOW_WIDTH = 800;
	private const float DEFAULT_LOG_FONT_SIZE = 12F;
	private const float DEFAULT_NOTE_EDITOR_FONT_SIZE = 12F;
	/// <summary>
	/// WM_HOTKEY is the message Windows posts to the window when a registered hotkey is pressed.
	/// </summary>
	private const int WM_HOTKEY = 0x0312;
	private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
	private const int EM_LINESCROLL = 0x00B6;
	/// <summary>
	/// The same id is used to register, to match in WndProc and to unregister on close.
	/// </summary>
	private const int TIMESTAMP_HOTKEY_ID = 1;

	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll")]
	internal static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	internal static extern bool FlashWindow(IntPtr hWnd, bool invert);

	[DllImport("user32.dll")]
	private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

	[DllImport("user32.dll")]
	private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

	private bool _darkMode;
	private float _noteEditorFontSize = DEFAULT_NOTE_EDITOR_FONT_SIZE;
	private readonly string logScreensDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logscreens");
	private Form? _allRemindersForm;
	private ListBox? _remindersListBox;
	private List<(DateTime when, string message)> _remindersFromLog = [];
	private Form? _alertPopup;
	/// <summary>Set while Load fills the controls, so their change events save nothing.</summary>
	private bool _loading;
	/// <summary>
	/// Debounce timer: each edit restarts it, so one save happens a second after typing stops.
	/// </summary>
	private readonly System.Windows.Forms.Timer _saveTimer = new() { Interval = 1000 };

	public bool IsDarkMode => _darkMode;

	public Form1()
	{
		InitializeComponent();

		richTextBox1.KeyDown += richTextBox1_KeyDown;
		richTextBox1.MouseClick += richTextBox1_MouseClick;
		richTextBox1.MouseDoubleClick += richTextBox1_MouseDoubleClick;
		richTextBox1.MouseMove += richTextBox1_MouseMove;
		addNoteToolStripMenuItem.Click += AddNote_Click;
		reminderToolStripMenuItem.Click += (_, _) => ShowAddReminderDialog();
		portScanButton.Click += portScanButton_Click;
		wolMacTextBox.Leave += WolMacTextBox_Leave;

		// Adding it to components ties the timer's lifetime to the form's component container.
		components.Add(_saveTimer);
		_saveTimer.Tick += (_, _) =>
		{
			// Stopping first makes a burst of edits produce one save, not one per second.
			_saveTimer.Stop();
			SaveAppData();
		};
		// A save still pending on the timer would be lost at close, so it is cancelled and done at
		// once.
		FormClosing += (_, _) =>
		{
			_saveTimer.Stop();
			SaveAppData();
		};
		FormClosed += (_, _) =>
		{
			try { UnregisterHotKey(Handle, TIMESTAMP_HOTKEY_ID); } catch (Exception) { /* no hotkeys on this host */ }
		};
	}

	private void Form1_Load(object sender, EventArgs e)
	{
		// The assignments below raise change events. richTextBox1_TextChanged and SaveAppData both
		// return early while this flag is set.
		_loading = true;
		startedToolLabel.Text = "App started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

		// A null from LoadForUpdate becomes an empty object, so every setting below falls back to
		// its default.
		JsonObject config = ConfigJsonFile.LoadForUpdate(AppPaths.ConfigPath) ?? new JsonObject();
		// A size of zero or less, or a value that is not a number, falls back to 12. For example,
		// 14.5 is kept and "big" gives 12.
		float fontSize = TryGetValue(config, "LogFontSize", out float size) && size > 0 ? size : DEFAULT_LOG_FONT_SIZE;
		richTextBox1.Font = new Font(richTextBox1.Font.FontFamily, fontSize);
		// Invariant culture writes a period, as in "14.5", whatever the system's decimal separator
		// is.
		fontSizeComboBox.Text = fontSize.ToString(CultureInfo.InvariantCulture);

		if (File.Exists(AppPaths.LogPath))
		{
			richTextBox1.Text = File.ReadAllText(AppPaths.LogPath);
			// The Edited label starts from the file's last write time, not from the time the app
			// started.
			lastEditedLabel.Text = "Edited: " + File.GetLastWriteTime(AppPaths.LogPath).ToString("yyyy-MM-dd HH:mm:ss");
		}
		richTextBox1.ReadOnly = AppSessionLock.IsReadOnly;

		InitializeWolDefaults();
		if (TryGetValue(config, "WolMacAddress", out string mac) && !string.IsNullOrWhiteSpace(mac))
			wolMacTextBox.Text = mac;

		if (TryGetValue(config, "DarkMode", out bool dark) && dark)
		{
			_darkMode = true;
			ThemeManager.ApplyDarkToForm(this);
			cmsLog.Renderer = ThemeManager.CreateDarkMenuRenderer();
			contextMenuStrip.Renderer = ThemeManager.CreateDarkMenuRenderer();
		}

		try
		{
			// A modifier mask of 0 registers plain F9 for the whole system, not only for this
			// window.
			RegisterHotKey(Handle, TIMESTAMP_HOTKEY_ID, 0, (uint)Keys.F9);
		}
		catch (Exception)
		{
			// This host has no global hotkeys; the Timestamp button still works.
		}

		FillPcInfo();
		StartReminderCheck();
		// Going through the click handler also gives the header buttons their active and inactive
		// colours.
		tabLogButton_Click(this, EventArgs.Empty);
		AlignMoreButtonToHeaderRow();
		UpdateLastEditedLabelPosition();
		_loading = false;
	}

	private static bool TryGetValue<T>(JsonObject config, string key, out T value)
	{
		value = default;
		try
		{
			// A missing key gives null and a nested object or array is no JsonValue; both fail the
			// pattern and return false.
			if (config[key] is JsonValue node && node.TryGetValue(out value))
				return true;
		}
		catch (Exception)
		{
			// A value of another type counts as missing.
		}
		return false;
	}

	/// <summary>
	/// Writes the journal to data.log and the log font size and WOL MAC address to config.json,
	/// keeping the other keys of config.json. A read-only session writes nothing.
	/// </summary>
	private void SaveAppData()
	{
		if (_loading || AppSessionLock.IsReadOnly)
			return;

		try
		{
			// The log is written before config is read, so a failure on the config side cannot
			// lose the journal text.
			SafeFile.WriteAllText(AppPaths.LogPath, richTextBox1.Text);

			// Only two keys are set on the loaded object, so keys such as DarkMode survive the
			// rewrite.
			JsonObject config = ConfigJsonFile.LoadForUpdate(AppPaths.ConfigPath);
			if (config == null)
				return;
			config["LogFontSize"] = richTextBox1.Font.Size;
			config["WolMacAddress"] = wolMacTextBox.Text;
			ConfigJsonFile.Write(AppPaths.ConfigPath, config);
		}
		catch (Exception ex)
		{
			// Errors are logged rather than shown, so a failed save does not raise an exception
			// out of the timer tick.
			ErrorLog.Write("Saving the log and settings", ex);
		}
	}

	private void richTextBox1_TextChanged(object sender, EventArgs e)
	{
		if (_loading)
			return;

		lastEditedLabel.Text = "Edited: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		UpdateLastEditedLabelPosition();
		// Stop then Start restarts the full interval. For example, edits at 0.0 s, 0.4 s and 0.9 s
		// give one save at about 1.9 s.
		_saveTimer.Stop();
		_saveTimer.Start();
		// This also queues a rebuild of the reminder list once the edits pause.
		ScheduleReminderRefresh();
	}

	protected override void WndProc(ref Message m)
	{
		// Only this app's hotkey id inserts a timestamp. Every message still goes to base so
		// default handling runs.
		if (m.Msg == WM_HOTKEY && (int)m.WParam == TIMESTAMP_HOTKEY_ID)
			InsertTimestamp();
		base.WndProc(ref m);
	}

	internal void BringAppToFront()
	{
		// Restoring first means Show and Activate raise a visible window rather than a minimized
		// one.
		if (WindowState == FormWindowState.Minimized)
			WindowState = FormWindowState.Normal;
		Show();
		BringToFront();
		Activate();
	}

	private void tabLogButton_Click(object sender, EventArgs e) => ShowPage(tab1, tabLogButton);

	private void tabPcInfoButton_Click(object sender, EventArgs e) => ShowPage(tab2, tabPcInfoButton);

	private void tabToolsButton_Click(object sender, EventArgs e) => ShowPage(tab3, tabToolsButton);

	/// <summary>Selects the page and marks its header button as the active one.</summary>
	private void ShowPage(TabPage page, Button activeButton)
	{
		tabControl1.SelectedTab = page;
		// The colours depend on the theme and on the panel's current background.
		ThemeManager.GetTabHeaderColors(_darkMode, tabHeaderPanel.BackColor,
			out Color active, out Color activeBorder, out Color inactiveBorder, out Color inactiveBack);
		foreach (Button button in new[] { tabLogButton, tabPcInfoButton, tabToolsButton })
		{
			bool isActive = button == activeButton;
			button.BackColor = isActive ? active : inactiveBack;
			button.ForeColor = _darkMode ? ThemeManager.DarkText : SystemColors.ControlText;
			button.FlatAppearance.BorderColor = isActive ? activeBorder : inactiveBorder;
		}
	}

	/// <summary>
	/// Lays out the header's right-hand controls from the right edge leftwards: the font size box
	/// beside the ≡ button, then the Timestamp button, then the Edited label.
	/// </summary>
	private void UpdateLastEditedLabelPosition()
	{
		// Example: a panel 800 wide and a ≡ button 30 wide give right = 765. A box 60 wide then
		// sits at 705, a Timestamp button 80 wide at 625, and a label 100 wide at 521.
		int right = tabHeaderPanel.ClientSize.Width - dataInfoButton.Width - 5;
		fontSizeComboBox.Left = right - fontSizeComboBox.Width;
		timestampButton.Left = fontSizeComboBox.Left - timestampButton.Width;
		lastEditedLabel.Left = timestampButton.Left - lastEditedLabel.Width - 4;
		// Centres the label vertically, since its height differs from the row's.
		lastEditedLabel.Top = (tabHeaderPanel.Height - lastEditedLabel.Height) / 2;
	}

	/// <summary>Keeps the ≡ button at the right edge of the header row.</summary>
	private void AlignMoreButtonToHeaderRow()
	{
		dataInfoButton.Location = new Point(tabHeaderPanel.ClientSize.Width - dataInfoButton.Width, 1);
	}

	private void fontSizeComboBox_DrawItem(object sender, DrawItemEventArgs e)
	{
		e.DrawBackground();
		// Index is -1 when the combo draws with no item, so then only the background and focus
		// rectangle are drawn.
		if (e.Index >= 0)
		{
			TextRenderer.DrawText(e.Graphics, fontSizeComboBox.Items[e.Index].ToString(), e.Font, e.Bounds, e.ForeColor,
				TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
		}
		e.DrawFocusRectangle();
	}

	private void fontSizeComboBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.KeyCode != Keys.Enter)
			return;
		// Suppressing the key press keeps the Enter from reaching the combo box itself.
		e.SuppressKeyPress = true;
		ApplyTypedFontSize();
	}

	private void fontSizeComboBox_Leave(object sender, EventArgs e) => ApplyTypedFontSize();

	/// <summary>
	/// Applies a typed size the way a picked one is applied; text that is no positive number puts
	/// the current size back in the box.
	/// </summary>
	private void ApplyTypedFontSize()
	{
		// Only whole numbers pass. "14.5" fails int.TryParse, so the box reverts to the current
		// size.
		if (!int.TryParse(fontSizeComboBox.Text.Trim(), out int size) || size <= 0)
		{
			fontSizeComboBox.Text = richTextBox1.Font.Size.ToString(CultureInfo.InvariantCulture);
			return;
		}
		// An unchanged size skips the save, so leaving the box without editing it writes nothing.
		if (size == richTextBox1.Font.Size)
			return;
		richTextBox1.Font = new Font(richTextBox1.Font.FontFamily, size);
		SaveAppData();
		UpdateLastEditedLabelPosition();
	}

	private void LogMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
	{
	}

	private void viewToolStripMenuItem_Click(object sender, EventArgs e)
	{
	}

	private void tab3_Click(object sender, EventArgs e)
	{
	}

	private void tabControl1_MouseClick(object sender, MouseEventArgs e)
	{
	}

	private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
	{
	}

	private void ShowQRCodeForSelectedText()
	{
		QRCodePopup.ShowQRCodeForText(richTextBox1.SelectedText, this, _darkMode);
	}

	/// <summary>
	/// Opens the "Find in Log" window: it searches the log and the notes for a term and lists the
	/// hits; choosing a log hit selects it in the log, choosing a note hit opens that note.
	/// </summary>
	private void ShowFindDialog()
	{
		var dlg = new Form
		{
			Text = "Find in Log",
			Size = new Size(520, 360),
			StartPosition = FormStartPosition.CenterParent,
			MinimizeBox = false,
			ShowInTaskbar = false,
			TopMost = AppTopMost.Enabled
		};
		// The names give the controls stable identifiers.
		var termBox = new TextBox { Name = "findTermTextBox", Dock = DockStyle.Fill };
		var findButton = new Button { Name = "findButton", Text = "Find", Dock = DockStyle.Right, Width = 75 };
		var statusLabel = new Label { Name = "findStatusLabel", Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
		var resultList = new ListBox { Name = "findResultsListBox", Dock = DockStyle.Fill, IntegralHeight = false };
		var top = new Panel { Dock = DockStyle.Top, Height = 26 };
		top.Controls.Add(termBox);
		top.Controls.Add(findButton);
		dlg.Controls.Add(resultList);
		dlg.Controls.Add(top);
		dlg.Controls.Add(statusLabel);
		// AcceptButton lets Enter in the term box run the search.
		dlg.AcceptButton = findButton;

		// Each search replaces this list, and the lambdas below capture the variable. List items
		// are added in the same order, so a list index is also a result index.
		var results = new List<SearchResult>();
		findButton.Click += (_, _) =>
		{
			// A blank or whitespace-only term does nothing and keeps the previous results.
			if (termBox.Text.Trim().Length == 0)
				return;
			results = SearchLogAndNotes(termBox.Text.Trim());
			resultList.Items.Clear();
			foreach (SearchResult r in results)
				resultList.Items.Add((r.IsFromNotes ? "Note " + r.FileName : "Log") + ":  " + r.Content);
			statusLabel.Text = results.Count == 0
				? $"\"{termBox.Text.Trim()}\" was not found in the log or the notes."
				: $"{results.Count} result(s)";
		};
		resultList.SelectedIndexChanged += (_, _) =>
		{
			// The check skips the -1 index that a cleared or deselected list reports.
			if (resultList.SelectedIndex >= 0 && resultList.SelectedIndex < results.Count)
				OpenSearchResult(results[resultList.SelectedIndex]);
		};

		if (_darkMode)
			ThemeManager.ApplyDarkToForm(dlg);
		// Focus is set once the window is shown, so typing goes straight into the term box.
		dlg.Shown += (_, _) =>
		{
			dlg.Activate();
			termBox.Focus();
		};
		// The window is modeless, so the log stays editable while the results are open.
		dlg.Show(this);
	}

	/// <summary>Every case-insensitive hit of the term in the log, then in notes/*.rtf.</summary>
	private List<SearchResult> SearchLogAndNotes(string term)
	{
		var results = new List<SearchResult>();
		// The log is searched in memory, so unsaved edits are included.
		AddHits(results, richTextBox1.Text, "data.log", term, false);

		string notesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notes");
		if (Directory.Exists(notesDir))
		{
			// Case-insensitive ordering gives note hits a stable file-name order.
			foreach (string rtfPath in Directory.GetFiles(notesDir, "*.rtf").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
			{
				try
				{
					// A hidden RichTextBox turns each RTF file into plain text. A file that fails
					// to load is logged and skipped.
					using var rtb = new RichTextBox();
					rtb.LoadFile(rtfPath);
					AddHits(results, rtb.Text, Path.GetFileNameWithoutExtension(rtfPath), term, true);
				}
				catch (Exception ex)
				{
					ErrorLog.Write("Searching note " + Path.GetFileName(rtfPath), ex);
				}
			}
		}
		return results;
	}

	private static void AddHits(List<SearchResult> results, string text, string fileName, string term, bool isFromNotes)
	{
		// Each search resumes after the previous hit, so hits do not overlap: "aa" in "aaaa" is
		// found at 0 and 2.
		for (int pos = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); pos >= 0;
			 pos = text.IndexOf(term, pos + term.Length, StringComparison.OrdinalIgnoreCase))
		{
			// Example: in "ab\ncd" a hit at 4 finds the newline at 2, so lineStart is 3. lineEnd
			// is -1, so the line runs to the end and reads "cd". Trim also drops a trailing \r.
			int lineStart = text.LastIndexOf('\n', Math.Max(0, pos - 1)) + 1;
			int lineEnd = text.IndexOf('\n', pos);
			string line = text.Substring(lineStart, (lineEnd < 0 ? text.Length : lineEnd) - lineStart).Trim();
			results.Add(new SearchResult
			{
				FileName = fileName,
				Content = line,
				Position = pos,
				SearchTerm = term,
				IsFromNotes = isFromNotes,
				ReferenceTimestamp = DateTime.TryParseExact(fileName, "yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture,
					DateTimeStyles.None, out DateTime stamp) ? stamp : null
			});
		}
	}

	private void OpenSearchResult(SearchResult result)
	{
		if (result.IsFromNotes)
		{
			// The note opens with the position of its tag in the log, which is -1 when the log
			// holds no such tag.
			string tag = $"[note: {result.FileName}]";
			new ShowNotePopup(_noteEditorFontSize, _darkMode)
				.ShowNoteEditor(result.FileName, richTextBox1.Text.IndexOf(tag, StringComparison.Ordinal), tag, this);
			return;
		}

		tabLogButton_Click(this, EventArgs.Empty);
		// The position is clamped to the current length because the log may have been edited since
		// the search.
		richTextBox1.Select(Math.Min(result.Position, richTextBox1.TextLength), result.SearchTerm.Length);
		richTextBox1.ScrollToCaret();
		richTextBox1.Focus();
	}
}
