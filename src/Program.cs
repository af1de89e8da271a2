namespace FirstInfoView;

internal static class Program
{
	/// <summary>
	/// Starts the app in the order the start-up classes ask for: error handlers first, then the
	/// data migration and the session lock (naming its owner in a read-only start), then safe saves
	/// with one session backup per file.
	/// </summary>
	[STAThread]
	private static void Main()
	{
		ErrorLog.InstallGlobalHandlers();
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);

		if (!AppDataMigration.CheckNoOlderInstanceRunning() || !AppDataMigration.MigrateRootFilesToAppData())
			return;

		AppSessionLock.Initialize();
		if (AppSessionLock.AbortLaunch)
			return;
		if (AppSessionLock.IsReadOnly)
			AppSessionLock.ShowInUseMessage();

		var sessionBackup = new SessionBackup(AppPaths.BackupDir, DateTime.Now);
		SafeFile.BackupPathResolver = AppPaths.GetBackupPath;
		SafeFile.BeforeOverwrite = path => sessionBackup.BackupOnce(path);

		AppSessionLock.StartReadOnlyTitleEnforcer();
		try
		{
			Application.Run(new Form1());
		}
		finally
		{
			AppSessionLock.Release();
		}
	}
}
