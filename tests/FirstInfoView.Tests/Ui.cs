using System.Collections.Concurrent;
using FirstInfoView;

namespace FirstInfoView.Tests;

/// <summary>
/// Runs every UI test on one STA thread with a clean data folder, and drives the real windows.
/// </summary>
internal static class Ui
{
	private static readonly BlockingCollection<Action> Queue = new();

	static Ui()
	{
		var thread = new Thread(() =>
		{
			foreach (Action action in Queue.GetConsumingEnumerable())
				action();
		}) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}

	public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

	/// <summary>Runs the test body on the UI thread after removing the app's data folders.</summary>
	public static void Run(Action body)
	{
		Exception? failure = null;
		using var done = new ManualResetEventSlim();
		Queue.Add(() =>
		{
			try
			{
				foreach (string dir in new[] { "appdata", "notes", "logscreens", "templates" })
				{
					string path = Path.Combine(BaseDir, dir);
					if (Directory.Exists(path))
						Directory.Delete(path, true);
				}
				StartSession();
				body();
			}
			catch (Exception ex)
			{
				failure = ex;
			}
			finally
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
					form.Dispose();
				AppSessionLock.Release();
				done.Set();
			}
		});
		done.Wait();
		if (failure != null)
			throw new Xunit.Sdk.XunitException(failure.ToString());
	}

	/// <summary>Takes the session lock and sets up safe saves the way Program.Main does.</summary>
	public static void StartSession()
	{
		AppDataMigration.MigrateRootFilesToAppData();
		AppSessionLock.Initialize();
		var sessionBackup = new SessionBackup(AppPaths.BackupDir, DateTime.Now);
		SafeFile.BackupPathResolver = AppPaths.GetBackupPath;
		SafeFile.BeforeOverwrite = path => sessionBackup.BackupOnce(path);
	}

	/// <summary>Shows a new main window as Program.Main would.</summary>
	public static Form1 OpenMain()
	{
		var form = new Form1();
		form.Show();
		Pump();
		return form;
	}

	public static void Pump(int milliseconds = 100)
	{
		DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
		do
		{
			Application.DoEvents();
			Thread.Sleep(5);
		} while (DateTime.Now < end);
	}

	/// <summary>
	/// Clicks the control at a point the way a mouse does: button down and up go through the
	/// window procedure, so an exception from a handler takes the path of a real click.
	/// </summary>
	public static void Click(Control control, int x = 5, int y = 5)
	{
		var position = (IntPtr)((y << 16) | x);
		Send(control, 0x201, (IntPtr)1, position);
		Send(control, 0x202, IntPtr.Zero, position);
	}

	/// <summary>Double-clicks the control at a point through the window procedure.</summary>
	public static void DoubleClick(Control control, Point at)
	{
		var position = (IntPtr)((at.Y << 16) | at.X);
		Send(control, 0x201, (IntPtr)1, position);
		Send(control, 0x202, IntPtr.Zero, position);
		Send(control, 0x203, (IntPtr)1, position);
		Send(control, 0x202, IntPtr.Zero, position);
		Pump(50);
	}

	/// <summary>Presses a key on the control through the window procedure.</summary>
	public static void Key(Control control, Keys key)
	{
		control.Focus();
		Send(control, 0x100, (IntPtr)key, IntPtr.Zero);
		Pump(50);
	}

	public static void Send(Control control, int message, IntPtr wParam, IntPtr lParam)
	{
		var wndProc = typeof(NativeWindow).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
			.Single(m => m.Name == "WndProc" && m.GetParameters().Length == 4);
		Type msgType = wndProc.GetParameters()[1].ParameterType;
		wndProc.Invoke(null, new[] { control.Handle, Enum.ToObject(msgType, message), (object)wParam, lParam });
	}

	public static IEnumerable<Control> All(Control root) =>
		root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

	public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

	public static RichTextBox Log(Form1 form) => Find<RichTextBox>(form, "richTextBox1");

	public static ToolStripMenuItem LogMenu(Form1 form, string name) =>
		MenuItems(Log(form).ContextMenuStrip.Items).Single(item => item.Name == name);

	private static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items) =>
		items.OfType<ToolStripMenuItem>().SelectMany(item => new[] { item }.Concat(MenuItems(item.DropDownItems)));

	public static T OpenForm<T>(Func<Form, bool>? match = null) where T : Form =>
		Application.OpenForms.OfType<T>().Last(f => !f.IsDisposed && (match == null || match(f)));

	/// <summary>
	/// Runs the action; every modal window that opens meanwhile (a message box) is read and
	/// closed, unless answer handles it. Returns the text of those windows.
	/// </summary>
	public static string ReadDialogs(Action action, Func<Form, bool>? answer = null, int waitMs = 150)
	{
		var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
		var texts = new List<string>();
		using var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (_, _) =>
		{
			foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !before.Contains(f) && f.Modal).ToList())
			{
				texts.Add(dialog.Text + ": " + string.Join(" ", AllText(dialog)));
				if (answer == null || !answer(dialog))
					dialog.Close();
			}
		};
		timer.Start();
		action();
		for (int waited = 0; waited < waitMs && (waited < 150 || texts.Count == 0); waited += 50)
			Pump(50);
		return string.Join("\n", texts);
	}

	/// <summary>The texts of a window's controls and its own string fields (a message box draws its message).</summary>
	private static IEnumerable<string> AllText(Control control) =>
		control.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
			.Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(control))
			.Concat(control.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(AllText(c))));

	public static string DataFile(string name) => Path.Combine(BaseDir, "appdata", name);
}
