/*
 * Decides at startup whether this process owns the app.lock file in appdata, must run read-only,
 * or must stop as a duplicate launch, and then enforces that decision. Initialize tries to create
 * the lock exclusively. If that fails, it reads the owner's Hostname, Username, CreatedUtc and
 * ProcessId to choose between taking over, aborting and read-only. IsReadOnly, AbortLaunch,
 * _lockInfo and _lockFilePath are shared by every later call. EnsureWriteAccess and the title
 * timer act on IsReadOnly, ShowInUseMessage names the owner, and Release deletes the file only for
 * a writable session. Initialize must run before the others.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FirstInfoView
{
    /// <summary>
    /// Detects whether another PC is already using the app folder. When another
    /// PC is active, this instance still starts but stays read-only.
    /// </summary>
    internal static class AppSessionLock
    {
        /// <summary>
        /// A same-account lock younger than this counts as a launch still in progress. Example: a
        /// lock created 2 s ago gives the "already opening" message, while one created a minute ago
        /// gives "already running".
        /// </summary>
        private const int DuplicateLaunchThresholdSeconds = 5;
        private const string ReadOnlySuffix = " (Read-only)";

        /// <summary>
        /// Guards Initialize and Release. The title code runs on the UI thread without taking it.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Window handles of forms that already got their TextChanged and FormClosed handlers, so
        /// each form is hooked only once.
        /// </summary>
        private static readonly HashSet<nint> _hookedForms = [];
        private static string? _lockFilePath;
        private static LockInfo? _lockInfo;
        /// <summary>
        /// Set when a lock exists but could not be read, so no owner name is available for the
        /// message.
        /// </summary>
        private static bool _useGenericInUseMessage;
        private static System.Windows.Forms.Timer? _readOnlyTitleTimer;

        /// <summary>
        /// Serialized as the lock file's JSON. The constructor parameters match the property names,
        /// so System.Text.Json uses the constructor when reading, and ProcessId is filled through
        /// its setter.
        /// </summary>
        private sealed class LockInfo
        {
            public string Hostname { get; set; }
            public string Username { get; set; }
            public DateTime CreatedUtc { get; set; }
            public int ProcessId { get; set; }

            public LockInfo(string hostname, string username, DateTime createdUtc)
            {
                Hostname = hostname;
                Username = username;
                CreatedUtc = createdUtc;
            }
        }

        /// <summary>
        /// True when another PC is already using the app folder.
        /// In that case the app stays open, but in read-only mode.
        /// </summary>
        public static bool IsReadOnly { get; private set; }

        /// <summary>
        /// Set when the launch must stop before the main window appears.
        /// The caller should then exit without creating it.
        /// </summary>
        public static bool AbortLaunch { get; private set; }

        /// <summary>
        /// Hostname of the current lock owner, when one could be read.
        /// </summary>
        public static string OwnerHostname => _lockInfo?.Hostname ?? Environment.MachineName;

        /// <summary>
        /// Username of the current lock owner, when one could be read.
        /// </summary>
        public static string OwnerUsername => _lockInfo?.Username ?? Environment.UserName;

        /// <summary>
        /// Creates the lock file. When another PC already owns it, this instance
        /// switches to read-only mode instead of closing.
        ///
        /// A second instance on the very same PC and login never becomes
        /// read-only: it either takes over the lock or stops the launch.
        /// </summary>
        public static void Initialize()
        {
            lock (Sync)
            {
                // Every flag is reset first, so a repeated call starts from a clean state.
                _useGenericInUseMessage = false;
                AbortLaunch = false;
                _lockFilePath = AppPaths.LockPath;
                string localHostname = Environment.MachineName;
                string localUsername = Environment.UserName;

                // This same record is written either by exclusive creation or by the takeover
                // below.
                var localLock = new LockInfo(localHostname, localUsername, DateTime.UtcNow)
                {
                    ProcessId = Environment.ProcessId
                };

                // Creation only succeeds when no lock file exists, so exactly one of several
                // processes starting at once wins.
                if (TryCreateLockFileAtomically(localLock))
                {
                    _lockInfo = localLock;
                    IsReadOnly = false;

                    return;
                }

                // Reached when the lock exists or could not be created for another reason. A lock
                // that a launch at the same moment has created but not yet written reads as empty
                // or locked, so a failed read is tried again for up to a second. Then it gives
                // null, which leads to the generic read-only case at the end.
                LockInfo? existingLock = TryReadLockFile(_lockFilePath);
                for (int attempt = 0; existingLock == null && attempt < 10; attempt++)
                {
                    Thread.Sleep(100);
                    existingLock = TryReadLockFile(_lockFilePath);
                }

                // Same computer and same Windows account, compared without case. This is the
                // account's own lock, so read-only is never chosen on this path.
                if (existingLock != null &&
                    string.Equals(existingLock.Hostname, localHostname, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existingLock.Username, localUsername, StringComparison.OrdinalIgnoreCase))
                {
                    bool recentRun = DateTime.UtcNow - existingLock.CreatedUtc < TimeSpan.FromSeconds(DuplicateLaunchThresholdSeconds);
                    // Without a ProcessId, the lock's age alone decides whether its owner still
                    // runs.
                    bool ownerRunning = existingLock.ProcessId > 0
                        ? IsProcessRunning(existingLock.ProcessId)
                        : recentRun;

                    if (ownerRunning)
                    {
                        // One instance per Windows account. Never both editing
                        // the same files: the second launch just closes.
                        if (recentRun)
                        {
                            ShowAlreadyOpeningMessage();
                        }
                        else
                        {
                            ShowAlreadyRunningMessage();
                        }

                        // The caller checks this flag and exits before the main window is created.
                        AbortLaunch = true;

                        return;
                    }

                    // The owner is gone, so its lock is stale. It is overwritten with this
                    // process's data, and this session becomes writable.
                    TryWriteLockFile(localLock);
                    _lockInfo = localLock;
                    IsReadOnly = false;

                    return;
                }

                // Another computer or another account holds the lock. The app starts read-only and
                // keeps that record, so messages can name the owner.
                if (existingLock != null)
                {
                    _lockInfo = existingLock;
                    IsReadOnly = true;

                    return;
                }

                // The lock exists but its owner is unknown, so the in-use message falls back to
                // the generic wording.
                _lockInfo = null;
                _useGenericInUseMessage = true;
                IsReadOnly = true;
            }
        }

        /// <summary>
        /// Removes the lock file after the app closes, when this PC owned it.
        /// </summary>
        public static void Release()
        {
            lock (Sync)
            {
                if (_readOnlyTitleTimer != null)
                {
                    // Stops the title timer so no tick runs during shutdown.
                    _readOnlyTitleTimer.Stop();
                    _readOnlyTitleTimer.Dispose();
                    _readOnlyTitleTimer = null;
                }

                _hookedForms.Clear();

                // A read-only session leaves the file alone, because another owner holds it.
                if (IsReadOnly || string.IsNullOrWhiteSpace(_lockFilePath))
                {
                    return;
                }

                try
                {
                    if (File.Exists(_lockFilePath))
                    {
                        File.Delete(_lockFilePath);
                    }
                }
                catch
                {
                    // Ignore cleanup failures on shutdown.
                }
            }
        }

        /// <summary>
        /// Explains that another PC is already using the app folder.
        /// </summary>
        public static void ShowInUseMessage(IWin32Window? owner = null)
        {
            // The generic text is used only when Initialize could not read the lock. Otherwise the
            // owner's user and host names are shown.
            string message = _useGenericInUseMessage
                ? "Already in use on another location"
                : "Already in use by " + OwnerUsername + " on " + OwnerHostname;

            if (owner != null)
            {
                MessageBox.Show(owner, message, "Read-only mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using Form topMostOwner = new Form
            {
                StartPosition = FormStartPosition.Manual,
                Size = new Size(1, 1),
                Location = new Point(-32000, -32000),
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                TopMost = true
            };

            // Without an owner window, a 1x1 top-most form outside the visible area is shown
            // modally as the box's parent. The message then appears above other windows even
            // before the main form exists.
            topMostOwner.Load += (_, _) =>
            {
                topMostOwner.Activate();
                topMostOwner.BringToFront();
            };
            // Shown fires once the form is visible. Closing the form after the box returns control
            // from the ShowDialog call below.
            topMostOwner.Shown += (_, _) =>
            {
                MessageBox.Show(topMostOwner, message, "Read-only mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                topMostOwner.Close();
            };

            topMostOwner.ShowDialog();
        }

        /// <summary>
        /// Blocks actions that change the app folder.
        /// </summary>
        public static bool EnsureWriteAccess(IWin32Window? owner = null)
        {
            // Callers use the result to skip a change. It is true when this session may write;
            // otherwise the owner message is shown and false is returned.
            if (!IsReadOnly)
            {
                return true;
            }

            ShowInUseMessage(owner);

            return false;
        }

        /// <summary>
        /// In read-only mode, adds " (Read-only)" to the title of every open
        /// window, right away and then every half second, so that windows
        /// opened later get it as well.
        /// </summary>
        public static void StartReadOnlyTitleEnforcer()
        {
            if (!IsReadOnly)
            {
                return;
            }

            // A second call does nothing while the timer exists. Release sets the timer back to
            // null.
            if (_readOnlyTitleTimer != null)
            {
                return;
            }

            // A Windows Forms timer ticks on the UI thread, so window titles are changed from the
            // thread that owns the windows.
            _readOnlyTitleTimer = new System.Windows.Forms.Timer
            {
                Interval = 500
            };
            _readOnlyTitleTimer.Tick += (_, _) => ApplyReadOnlySuffixToOpenForms();
            _readOnlyTitleTimer.Start();

            // Runs once right away, so already-open windows are marked without waiting for the
            // first 500 ms tick.
            ApplyReadOnlySuffixToOpenForms();
        }

        private static void ApplyReadOnlySuffixToOpenForms()
        {
            if (!IsReadOnly)
            {
                return;
            }

            // Iterates over a snapshot list, so windows that open or close during the loop do not
            // change the collection being walked.
            List<Form> openForms = Application.OpenForms
                .Cast<Form>()
                .Where(f => f != null && !f.IsDisposed)
                .ToList();

            foreach (Form form in openForms)
            {
                EnsureReadOnlySuffix(form);
                HookFormTitle(form);
            }
        }

        private static void HookFormTitle(Form form)
        {
            // Add returns false for a handle already in the set, so the handlers are attached only
            // once per window.
            if (!_hookedForms.Add(form.Handle))
            {
                return;
            }

            // A later title change gets the suffix back at once, instead of on the next tick.
            form.TextChanged += (_, _) => EnsureReadOnlySuffix(form);
            // Removing the handle lets a new window that reuses it be hooked again.
            form.FormClosed += (_, _) => _hookedForms.Remove(form.Handle);
        }

        private static void EnsureReadOnlySuffix(Form form)
        {
            if (string.IsNullOrWhiteSpace(form.Text))
            {
                form.Text = "Read-only";

                return;
            }

            // The ordinal EndsWith check leaves a title that already ends with the suffix, or the
            // "Read-only" title given above, unchanged. The TextChanged handler triggered by this
            // write therefore stops there.
            if (form.Text != "Read-only" && !form.Text.EndsWith(ReadOnlySuffix, StringComparison.Ordinal))
            {
                form.Text += ReadOnlySuffix;
            }
        }

        /// <summary>
        /// Reads an already-open lock file. Returns null when the file is
        /// missing or too broken to tell whose lock it is.
        /// </summary>
        private static LockInfo? TryReadLockFile(string lockFilePath)
        {
            try
            {
                string json = File.ReadAllText(lockFilePath);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                // Any read or JSON error returns null, which Initialize treats as an unknown
                // owner.
                return JsonSerializer.Deserialize<LockInfo>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the lock file only when no other instance has one. False
        /// means the file already exists (or creating it failed for another reason).
        /// </summary>
        private static bool TryCreateLockFileAtomically(LockInfo lockInfo)
        {
            if (string.IsNullOrWhiteSpace(_lockFilePath))
            {
                return false;
            }

            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string json = JsonSerializer.Serialize(lockInfo, options);

                // FileMode.CreateNew fails when the file exists, so checking for the file and
                // creating it happen in one step. FileShare.None keeps other processes out while
                // it is written.
                using var stream = new FileStream(_lockFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);

                writer.Write(json);
                writer.Flush();

                return true;
            }
            catch
            {
                // A lock that exists, a missing folder or an access error all give false.
                // Initialize then goes on to read the existing file.
                return false;
            }
        }

        /// <summary>
        /// Replaces the lock file content after a same-PC stale/busy takeover.
        /// </summary>
        private static bool TryWriteLockFile(LockInfo lockInfo)
        {
            if (string.IsNullOrWhiteSpace(_lockFilePath))
            {
                return false;
            }

            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string json = JsonSerializer.Serialize(lockInfo, options);

                // WriteAllText replaces any content of the existing file with this process's
                // record.
                File.WriteAllText(_lockFilePath, json);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when a process with this id is running and looks like FirstInfoView.
        /// </summary>
        private static bool IsProcessRunning(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has this id.
                using var owner = Process.GetProcessById(processId);

                using var current = Process.GetCurrentProcess();

                // Matching the name against this process's own name guards against an id that
                // another program reused after the owner ended.
                return !owner.HasExited &&
                       string.Equals(owner.ProcessName, current.ProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException covers a process that ended before its state or name
                // could be read.
                return false;
            }
        }

        private static void ShowAlreadyRunningMessage()
        {
            ShowTopMostMessage(
                "FirstInfoView is already running.",
                "Already running",
                MessageBoxButtons.OK,
                MessageBoxDefaultButton.Button1);
        }

        private static void ShowAlreadyOpeningMessage()
        {
            ShowTopMostMessage(
                "FirstInfoView is already opening. Please wait for the application to fully load before opening it again.",
                "Already open",
                MessageBoxButtons.OK,
                MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Shows a message box above other app windows (works when the main form
        /// has not been created yet).
        /// </summary>
        private static DialogResult ShowTopMostMessage(
            string message,
            string caption,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            // Stays None if the box was never shown.
            DialogResult result = DialogResult.None;

            using var topMostOwner = new Form
            {
                StartPosition = FormStartPosition.Manual,
                Size = new Size(1, 1),
                Location = new Point(-32000, -32000),
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                TopMost = true
            };

            topMostOwner.Load += (_, _) =>
            {
                topMostOwner.Activate();
                topMostOwner.BringToFront();
            };
            topMostOwner.Shown += (_, _) =>
            {
                // The box's result is captured inside the Shown handler, because ShowDialog
                // returns only after the hidden form closes.
                result = MessageBox.Show(topMostOwner, message, caption, buttons, MessageBoxIcon.Warning, defaultButton);
                topMostOwner.Close();
            };

            topMostOwner.ShowDialog();

            return result;
        }
    }
}
