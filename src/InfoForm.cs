using System.Globalization;

namespace FirstInfoView;

/// <summary>One screenshot of the log: a PNG in logscreens named after its [image: ...] tag.</summary>
internal sealed record ScreenshotRecord(string Reference, DateTime Timestamp, string Source, int? Quality, long SizeBytes, byte[] ImageData);

/// <summary>The screenshots that pasted images left in logscreens.</summary>
internal static class TrackerScreenshotStore
{
	/// <summary>Raised after a screenshot was deleted.</summary>
	public static event Action? Changed;

	private static string Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logscreens");

	public static List<ScreenshotRecord> LoadScreenshots()
	{
		if (!Directory.Exists(Folder))
			return [];

		return Directory.GetFiles(Folder, "*.png")
			.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
			.Select(path =>
			{
				string reference = Path.GetFileNameWithoutExtension(path);
				var info = new FileInfo(path);
				DateTime timestamp = DateTime.TryParseExact(reference, "yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture,
					DateTimeStyles.None, out DateTime stamp) ? stamp : info.LastWriteTime;
				return new ScreenshotRecord(reference, timestamp, "Pasted in log", null, info.Length, File.ReadAllBytes(path));
			})
			.ToList();
	}

	/// <summary>Deletes the PNG of that reference; false when it is not there.</summary>
	public static bool DeleteScreenshotByReference(string reference)
	{
		string path = Path.Combine(Folder, reference + ".png");
		if (string.IsNullOrWhiteSpace(reference) || !File.Exists(path))
			return false;

		File.Delete(path);
		Changed?.Invoke();
		return true;
	}
}

/// <summary>
/// The data info window (≡): lists the screenshots the log knows and opens the viewer at the
/// chosen one. Only one is open at a time.
/// </summary>
internal sealed class InfoForm : Form
{
	private static InfoForm? s_instance;

	private readonly ListBox _list;
	private List<ScreenshotRecord> _records = [];

	public static void ShowWindow(Form1 owner)
	{
		if (s_instance is { IsDisposed: false })
		{
			if (s_instance.WindowState == FormWindowState.Minimized)
				s_instance.WindowState = FormWindowState.Normal;
			s_instance.BringToFront();
			s_instance.Activate();
			return;
		}

		s_instance = new InfoForm(owner.IsDarkMode);
		s_instance.Show(owner);
	}

	private InfoForm(bool darkMode)
	{
		Text = "Data info";
		Size = new Size(460, 360);
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		TopMost = AppTopMost.Enabled;

		var title = new Label { Text = "Screenshots in the log", Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
		_list = new ListBox { Name = "screenshotListBox", Dock = DockStyle.Fill, IntegralHeight = false };
		_list.SelectedIndexChanged += (_, _) => OpenSelected();
		_list.DoubleClick += (_, _) => OpenSelected();
		Controls.Add(_list);
		Controls.Add(title);

		if (darkMode)
			ThemeManager.ApplyDarkToForm(this);

		Action reload = ReloadList;
		TrackerScreenshotStore.Changed += reload;
		Disposed += (_, _) =>
		{
			TrackerScreenshotStore.Changed -= reload;
			s_instance = null;
		};
		ReloadList();
	}

	private void ReloadList()
	{
		_records = TrackerScreenshotStore.LoadScreenshots();
		_list.Items.Clear();
		if (_records.Count == 0)
			_list.Items.Add("There are no screenshots in the log.");
		foreach (ScreenshotRecord r in _records)
			_list.Items.Add($"{r.Timestamp:yyyy-MM-dd HH:mm:ss}   [image: {r.Reference}]");
	}

	private void OpenSelected()
	{
		int index = _list.SelectedIndex;
		if (index >= 0 && index < _records.Count)
			ScreenshotViewerForm.ShowViewer(this, _records, index);
	}
}
