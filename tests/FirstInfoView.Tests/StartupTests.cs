/*
 * Covers start-up around the session lock file, the global error handler, moving old files from
 * the program folder into the data folder, and the backups made on save. Lock files are written as
 * JSON with host, user, creation time in UTC and process id. StartProgram calls the private Main
 * by reflection so the real start sequence runs. A lock from this computer and user either refuses
 * a second start or is taken over when stale, and a lock from elsewhere gives a read-only session.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FirstInfoView.Tests;

public class StartupTests
{
	/// <summary>
	/// The id of the test process, written into locks that must look held by a running process.
	/// </summary>
	private static readonly int Pid = System.Diagnostics.Process.GetCurrentProcess().Id;

	private static void WriteLock(string host, string user, DateTime createdUtc, int processId) =>
		File.WriteAllText(AppPaths.LockPath, JsonSerializer.Serialize(new { Hostname = host, Username = user, CreatedUtc = createdUtc, ProcessId = processId }));

	/// <summary>
	/// Starts the program through Program.Main, hands its main window to use once it shows and then
	/// closes it. Returns the text of the boxes the start showed.
	/// </summary>
	private static string StartProgram(Action<Form1> use)
	{
		var main = typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
		Exception? failure = null;
		bool used = false;
		// The window only shows while Main is still running, so a 100 ms timer tick finds it,
		// stops itself, runs use and closes the window.
		using var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (_, _) =>
		{
			Form1? form = Application.OpenForms.OfType<Form1>().FirstOrDefault(f => f.Visible);
			if (form == null)
				return;
			timer.Stop();
			try
			{
				use(form);
			}
			catch (Exception ex)
			{
				// A failure inside the tick is kept and rethrown after Main returns, and the
				// window is still closed so that Main can end.
				failure = ex;
			}
			used = true;
			form.Close();
		};
		timer.Start();
		string shown = Ui.ReadDialogs(() => main.Invoke(null, null));
		if (failure != null)
			throw new Xunit.Sdk.XunitException(failure.ToString());
		// used stays false when the main window never became visible, for example when the start
		// was refused.
		Assert.True(used);
		return shown;
	}

	[Fact]
	public void Second_start_by_the_same_user_is_refused_and_the_lock_goes_when_the_first_closes()
	{
		Ui.Run(() =>
		{
			// The first instance holds the lock; a second start finds it.
			Assert.True(File.Exists(AppPaths.LockPath));
			// A minute-old lock with this process id reads as a running instance. One created just
			// now reads as a start that is still opening.
			WriteLock(Environment.MachineName, Environment.UserName, DateTime.UtcNow.AddMinutes(-1), Pid);
			Assert.Contains("FirstInfoView is already running.", Ui.ReadDialogs(AppSessionLock.Initialize));
			Assert.True(AppSessionLock.AbortLaunch);

			WriteLock(Environment.MachineName, Environment.UserName, DateTime.UtcNow, Pid);
			Assert.Contains("already opening", Ui.ReadDialogs(AppSessionLock.Initialize));
			Assert.True(AppSessionLock.AbortLaunch);

			// The first instance closes.
			AppSessionLock.Release();
			Assert.False(File.Exists(AppPaths.LockPath));
		});
	}

	[Fact]
	public void Stale_lock_of_this_computer_is_taken_over_and_the_start_shows_no_box()
	{
		Ui.Run(() =>
		{
			// An hour-old lock whose process id is expected to match no running process is treated
			// as stale, so the start rewrites it with this process id.
			WriteLock(Environment.MachineName, Environment.UserName, DateTime.UtcNow.AddHours(-1), int.MaxValue);
			string shown = StartProgram(form =>
			{
				Assert.False(AppSessionLock.IsReadOnly);
				using var taken = JsonDocument.Parse(File.ReadAllText(AppPaths.LockPath));
				Assert.Equal(Pid, taken.RootElement.GetProperty("ProcessId").GetInt32());
			});
			Assert.Equal("", shown);
		});
	}

	[Fact]
	public void Lock_of_another_computer_names_its_owner_once_and_gives_a_read_only_session_that_writes_nothing()
	{
		Ui.Run(() =>
		{
			WriteLock("OTHER-PC", "someone", DateTime.UtcNow.AddMinutes(-5), 4242);
			// The lock bytes are kept to show the read-only session never rewrote the lock.
			byte[] lockBefore = File.ReadAllBytes(AppPaths.LockPath);
			string shown = StartProgram(form =>
			{
				var log = Ui.Log(form);
				// The pumps before and after typing allow time for a delayed save, so the missing
				// config and log files show that nothing was written.
				Ui.Pump(600);
				Assert.EndsWith(" (Read-only)", form.Text);
				Assert.True(log.ReadOnly);
				log.Text = "typed in a read-only session";
				Ui.Pump(1300);
			});

			// The owner must be named in exactly one box, not once per check.
			Assert.Single(Regex.Matches(shown, "Already in use by someone on OTHER-PC"));
			Assert.False(File.Exists(AppPaths.ConfigPath));
			Assert.False(File.Exists(AppPaths.LogPath));
			Assert.Equal(lockBefore, File.ReadAllBytes(AppPaths.LockPath));
		});
	}

	[Fact]
	public void Unreadable_lock_gives_the_generic_read_only_message()
	{
		Ui.Run(() =>
		{
			File.WriteAllText(AppPaths.LockPath, "not json");
			string shown = StartProgram(_ => Assert.True(AppSessionLock.IsReadOnly));
			Assert.Contains("Already in use on another location", shown);
		});
	}

	[Fact]
	public void Exception_in_a_UI_handler_is_logged_with_the_version_and_shown_and_the_app_goes_on()
	{
		Ui.Run(() =>
		{
			ErrorLog.InstallGlobalHandlers();
			var form = Ui.OpenMain();
			var button = new Button();
			button.Click += (_, _) => throw new InvalidOperationException("handler failed");
			form.Controls.Add(button);

			string shown = Ui.ReadDialogs(() => Ui.Click(button));

			string log = File.ReadAllText(AppPaths.ErrorLogPath);
			Assert.Contains("handler failed", shown);
			Assert.Contains("[" + AppVersion.Version + "]", log);
			Assert.Contains("handler failed", log);
			Assert.True(form.Visible);
		});
	}

	[Fact]
	public void Legacy_files_beside_the_exe_move_into_appdata_and_an_existing_target_wins()
	{
		Ui.Run(() =>
		{
			// Files beside the executable use the old layout. A data.log already exists in the
			// data folder, so the old copy is parked in a legacy- folder under backups instead of
			// replacing it.
			string Legacy(string name) => Path.Combine(Ui.BaseDir, name);
			File.WriteAllText(Legacy("config.json"), "{\"LogFontSize\": 16}");
			File.WriteAllText(Legacy("data.log"), "old journal");
			File.WriteAllText(Legacy("config.json.backup.1"), "{}");
			File.WriteAllText(AppPaths.LogPath, "current journal");

			Assert.True(AppDataMigration.MigrateRootFilesToAppData());

			Assert.False(File.Exists(Legacy("config.json")));
			Assert.False(File.Exists(Legacy("data.log")));
			Assert.Equal("{\"LogFontSize\": 16}", File.ReadAllText(AppPaths.ConfigPath));
			Assert.True(File.Exists(Path.Combine(AppPaths.BackupDir, "config.json.backup.1")));
			Assert.Equal("current journal", File.ReadAllText(AppPaths.LogPath));
			string parked = Directory.GetDirectories(AppPaths.BackupDir, "legacy-*").Single();
			Assert.Equal("old journal", File.ReadAllText(Path.Combine(parked, "data.log")));
		});
	}

	[Fact]
	public void Saves_go_through_SafeFile_with_one_session_backup_and_nothing_left_beside_the_file()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var log = Ui.Log(form);
			// Each round sets the log text and closes the window, which saves it, then opens a new
			// window.
			foreach (string text in new[] { "first", "second", "third" })
			{
				log.Text = text;
				form.Close();
				form = Ui.OpenMain();
				log = Ui.Log(form);
			}

			Assert.Equal("third", File.ReadAllText(AppPaths.LogPath));
			// Only one data.log backup may exist and it holds "first", so the later sessions
			// neither added nor replaced one.
			Assert.Equal("first", File.ReadAllText(Directory.GetFiles(AppPaths.BackupDir, "data.log.*.bak").Single()));
			Assert.Single(Directory.GetFiles(AppPaths.BackupDir, "config.json.*.bak"));
			// Temporary and backup files must not remain in the data folder itself.
			Assert.DoesNotContain(Directory.GetFiles(AppPaths.DataDir), f => f.EndsWith(".tmp") || f.EndsWith(".bak"));
		});
	}
}
