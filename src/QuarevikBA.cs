/*
 * A WiX Burn bootstrapper application that detects an installed Quarevik MSI, plans and applies an
 * install, update, repair or removal, and downloads the MSI itself when Burn can't find it. Run
 * captures the UI dispatcher, reads the command line and release.json, wires the engine events,
 * shows the window for full or passive display and starts detection. It then blocks in the
 * dispatcher loop until something shuts it down, and quits with ExitCode. Detection sets Mode, and
 * DetectComplete either hands over to the window or plans straight away. Planning runs on a pool
 * thread, PlanComplete applies, and ApplyComplete ends in Finish. CancelRequested is shared across
 * threads and is polled by every progress callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// BootstrapperCore's factory creates the application named here, in the assembly that
// BootstrapperCore.config names.
[assembly: BootstrapperApplication(typeof(TalveVia.QuarevikBA))]

namespace TalveVia
{
    /// <summary>What detection found, and so which pages the window offers.</summary>
    public enum Mode { Install, Update, Same, Newer, Uninstall }

    /// <summary>
    /// The custom bootstrapper application: one setup window for first installs, updates,
    /// reinstalls and removal.
    /// </summary>
    public class QuarevikBA : BootstrapperApplication
    {
        /// <summary>
        /// Detection and source-resolution handlers compare against this id and ignore events for
        /// any other package.
        /// </summary>
        public const string MsiPackageId = "QuarevikMsi";

        // The UI thread's dispatcher, captured in Run while we're still on that thread.
        public Dispatcher UiDispatcher;
        /// <summary>
        /// Stays null for quiet or silent runs; Ui and the detect, plan, error and finish handlers
        /// take their headless path when it is null.
        /// </summary>
        public SetupWindow Window;
        public ReleaseInfo Release;
        public string BaFolder;

        /// <summary>
        /// Defaults to Install, the first enum member, when detection reports no related or present
        /// package.
        /// </summary>
        public Mode Mode;
        public string InstalledVersion, BundleVersion;
        public LaunchAction PlannedAction;
        public bool LaunchAfter;
        public int WaitPid;                 // the launcher that handed over, 0 if there was none
        /// <summary>
        /// The UI sets it while engine callbacks and the download progress callback read it from
        /// other threads.
        /// </summary>
        public volatile bool CancelRequested;

        /// <summary>
        /// Set to 0 on success, 1602 when cancelled, 1603 on failure, or 1638 when a headless run
        /// finds a newer version installed.
        /// </summary>
        public int ExitCode;                // what the bundle itself returns

        PackageDownloader downloader;
        /// <summary>
        /// Counts ResolveSource requests since the last StartPlan, which resets it.
        /// </summary>
        int resolveAttempts;
        /// <summary>
        /// Path of the MSI already downloaded, reused on later source requests while the file still
        /// exists.
        /// </summary>
        string downloadedMsi;

        protected override void Run()
        {
            // Before anything touches the network.
            SystemChecks.EnableModernTls();
            // Engine events arrive on other threads, so window updates are marshalled through this
            // dispatcher.
            UiDispatcher = Dispatcher.CurrentDispatcher;

            BaFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            BundleVersion = Engine.VersionVariables["WixBundleVersion"].ToString();
            ParseArgs(Command.GetCommandLineArgs());
            Log("Talvevia " + BundleVersion + " starting: action " + Command.Action +
                ", display " + Command.Display);

            // If loading fails, Release stays null: PackageIsLocal reports false and
            // OnResolveSource refuses to download.
            try { Release = ReleaseInfo.Load(Path.Combine(BaFolder, "release.json")); }
            catch (Exception e) { Log("Release information unavailable: " + e.Message); }

            // Handlers are attached before Detect so that detection callbacks find them.
            WireEvents();

            if (Command.Display == Display.Full || Command.Display == Display.Passive)
            {
                Window = new SetupWindow(this);
                // Closing the window ends Dispatcher.Run below, so the bundle then quits with the
                // current ExitCode.
                Window.Closed += (s, e) => UiDispatcher.InvokeShutdown();
                Window.Show();
            }

            Engine.Detect();

            // Shutdown comes from closing the window, from a headless run that finds a newer
            // version, or from a headless Finish.
            Dispatcher.Run();            // returns once the dispatcher has been shut down
            Engine.Quit(ExitCode);
        }

        void ParseArgs(string[] args)
        {
            foreach (string raw in args ?? new string[0])
            {
                // Removes surrounding quotes, so "\"-launch\"" is matched too.
                string a = raw.Trim().Trim('"');
                if (a.Equals("-launch", StringComparison.OrdinalIgnoreCase))
                    LaunchAfter = true;
                else if (a.StartsWith("-waitpid=", StringComparison.OrdinalIgnoreCase))
                {
                    int pid;
                    // Substring(9) skips the nine characters of "-waitpid=", so "-waitpid=4711"
                    // gives 4711; a non-numeric value leaves WaitPid at 0.
                    if (int.TryParse(a.Substring(9), out pid)) WaitPid = pid;
                }
            }
        }

        public void Log(string message)
        {
            Engine.Log(LogLevel.Standard, "TalveVia: " + message);
        }

        public string LogFolder
        {
            get
            {
                try
                {
                    // Logs go next to Burn's own log; if the variable is unset, empty or throws,
                    // the temp folder is used instead.
                    string log = Engine.StringVariables["WixBundleLog"];
                    if (!string.IsNullOrEmpty(log)) return Path.GetDirectoryName(log);
                }
                catch (Exception) { }
                return Path.GetTempPath();
            }
        }

        // ---- chain variables -------------------------------------------------

        public string InstallFolder
        {
            // FormatString expands any Burn variable references in the stored value before it is
            // used as a path.
            get { return Engine.FormatString(Engine.StringVariables["InstallFolder"]); }
            set { Engine.StringVariables["InstallFolder"] = value; }
        }

        public bool DesktopShortcut
        {
            get { return Engine.StringVariables["DesktopShortcut"] == "1"; }
            // False is stored as an empty string; the getter treats only the exact value "1" as
            // true.
            set { Engine.StringVariables["DesktopShortcut"] = value ? "1" : ""; }
        }

        public bool StartMenuShortcut
        {
            get { return Engine.StringVariables["StartMenuShortcut"] == "1"; }
            set { Engine.StringVariables["StartMenuShortcut"] = value ? "1" : ""; }
        }

        public string InstalledExe
        {
            // Depends on the formatted InstallFolder; Finish and LaunchQuarevik both use it.
            get { return Path.Combine(InstallFolder, "Quarevik Client.exe"); }
        }

        /// <summary>
        /// Whether the Quarevik package was shipped next to this setup.
        /// </summary>
        public bool PackageIsLocal
        {
            get
            {
                if (Release == null) return false;
                try
                {
                    // The MSI is looked for in the folder the setup was launched from; any
                    // failure, such as an unset variable, counts as not local.
                    string source = Engine.StringVariables["WixBundleOriginalSource"];
                    string local = Path.Combine(Path.GetDirectoryName(source), Release.MsiName);
                    return File.Exists(local);
                }
                catch (Exception) { return false; }
            }
        }

        void WireEvents()
        {
            DetectRelatedMsiPackage += (s, e) =>
            {
                if (e.PackageId != MsiPackageId) return;
                InstalledVersion = e.Version.ToString();
                // A major upgrade becomes Update and keeps the installed folder and shortcuts, a
                // downgrade becomes Newer, and any other operation leaves Mode unchanged.
                if (e.Operation == RelatedOperation.MajorUpgrade)
                {
                    Mode = Mode.Update;
                    KeepCurrentChoices(e.ProductCode);
                }
                else if (e.Operation == RelatedOperation.Downgrade)
                    Mode = Mode.Newer;
                Log("Found Quarevik " + e.Version + " (" + e.Operation + ", " +
                    (e.PerMachine ? "all users" : "this user") + ")");
            };

            DetectPackageComplete += (s, e) =>
            {
                if (e.PackageId != MsiPackageId) return;
                Log("Quarevik package state: " + e.State);
                // The Newer check keeps a downgrade verdict from being overwritten; a plain
                // present package means the same version, hence BundleVersion.
                if (e.State == PackageState.Present && Mode != Mode.Newer)
                {
                    // Simply present: running the MSI again refreshes the files.
                    Mode = Mode.Same;
                    InstalledVersion = BundleVersion;
                }
            };

            DetectComplete += (s, e) =>
            {
                // An explicit uninstall request overrides whatever detection found.
                if (Command.Action == LaunchAction.Uninstall) Mode = Mode.Uninstall;
                Log("Detect complete: mode " + Mode + ", status 0x" + e.Status.ToString("X8"));

                if (Window != null)
                {
                    // With a window, the user picks the next step, so nothing is planned here.
                    UiDispatcher.BeginInvoke((Action)(() => Window.OnDetected(e.Status)));
                    return;
                }

                // A passive or silent run: carry the request straight through.
                LaunchAction a = Mode == Mode.Uninstall ? LaunchAction.Uninstall
                    : (Mode == Mode.Same ? LaunchAction.Repair : LaunchAction.Install);
                // Without a window, a newer installed version ends the run without planning
                // anything.
                if (Mode == Mode.Newer)
                {
                    Log("A newer Quarevik is installed; nothing to do.");
                    ExitCode = 1638;            // ERROR_PRODUCT_VERSION
                    UiDispatcher.InvokeShutdown();
                    return;
                }
                StartPlan(a);
            };

            PlanPackageBegin += (s, e) => Log("Plan " + e.PackageId + ": " + e.State);

            PlanComplete += (s, e) =>
            {
                // A negative status is a failing HRESULT; Finish reports it and Apply is skipped.
                if (e.Status < 0)
                {
                    Finish(e.Status, "Setup couldn't plan the installation.");
                    return;
                }
                IntPtr hwnd = IntPtr.Zero;
                // The handle is read synchronously on the UI thread and passed to Apply as the
                // parent window; it stays IntPtr.Zero when headless.
                if (Window != null) UiDispatcher.Invoke((Action)(() => hwnd = Window.Handle));
                Engine.Apply(hwnd);
            };

            ApplyBegin += (s, e) => Ui(w => w.OnStage(Stage.Preparing, "Preparing installation"));

            ResolveSource += OnResolveSource;

            CacheAcquireProgress += (s, e) =>
            {
                Ui(w => w.OnCacheProgress(e.OverallPercentage));
                // Setting Result.Cancel asks Burn to stop; checking the flag in each progress
                // callback is what makes the Cancel button take effect.
                if (CancelRequested) e.Result = Result.Cancel;
            };

            CacheComplete += (s, e) =>
                Ui(w => w.OnStage(Stage.Installing, "Installing Quarevik"));

            ExecuteMsiMessage += (s, e) =>
            {
                // Only action-start messages reach the window, as the current step's text.
                if (e.MessageType == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.InstallMessage.ActionStart)
                    Ui(w => w.OnMsiAction(e.Message));
                if (CancelRequested) e.Result = Result.Cancel;
            };

            ExecuteProgress += (s, e) =>
            {
                Ui(w => w.OnExecuteProgress(e.OverallPercentage));
                if (CancelRequested) e.Result = Result.Cancel;
            };

            Error += (s, e) =>
            {
                Log("Error " + e.ErrorCode + " in " + e.PackageId + ": " + e.ErrorMessage);
                // Errors are always logged but shown only in full display mode.
                if (Window != null && Command.Display == Display.Full)
                    Ui(w => w.OnErrorText(e.ErrorMessage));
            };

            // Success and failure both go through Finish, which sets the exit code.
            ApplyComplete += (s, e) => Finish(e.Status, null);
        }

        void KeepCurrentChoices(string productCode)
        {
            // What the installed package was given at install time: changing the folder or the
            // shortcuts is part of a reinstall, not of an update.
            try
            {
                // Reads the installed product by its product code; if that throws, the folder
                // variable is left as it was.
                var existing = new ProductInstallation(productCode);
                string folder = existing.InstallLocation;
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    // The trailing backslash is removed so that a folder from Windows Installer
                    // looks like one typed by the user.
                    InstallFolder = folder.TrimEnd('\\');
                    Log("Keeping the install folder " + InstallFolder);
                }
            }
            catch (Exception e) { Log("Couldn't read the installed folder: " + e.Message); }

            // The shortcut choices mirror the .lnk files currently on this user's desktop and in
            // the Programs folder.
            string desktop = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quarevik Client.lnk");
            string programs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quarevik Client", "Quarevik Client.lnk");
            DesktopShortcut = File.Exists(desktop);
            StartMenuShortcut = File.Exists(programs);
            Log("Keeping shortcuts: desktop " + DesktopShortcut + ", Start menu " + StartMenuShortcut);
        }

        void Ui(Action<SetupWindow> action)
        {
            if (Window == null) return;
            // BeginInvoke doesn't wait, so engine threads never block on the UI; the action sees
            // Window when it runs.
            UiDispatcher.BeginInvoke((Action)(() => action(Window)));
        }

        // ---- actions ---------------------------------------------------------

        public void StartPlan(LaunchAction action)
        {
            PlannedAction = action;
            // Resetting these lets a plan start again after a cancelled or failed attempt.
            CancelRequested = false;
            resolveAttempts = 0;
            // Keep planning off the UI thread; the window stays live for cancel and for the outcome.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Order matters: wait for the handing-over launcher, close any client still
                // running from the install folder, and only then plan.
                if (WaitPid > 0) WaitForLauncher();
                // Close a running Quarevik Client before Windows Installer tallies files in use.
                CloseRunningLauncher();
                Log("Planning " + action + " into " + InstallFolder);
                Engine.Plan(action);
            });
        }

        void WaitForLauncher()
        {
            try
            {
                var process = Process.GetProcessById(WaitPid);
                Ui(w => w.OnStage(Stage.Preparing, "Waiting for Quarevik Client to close"));
                // After 60 seconds setup logs this and carries on regardless.
                if (!process.WaitForExit(60000))
                    Log("The launcher (pid " + WaitPid + ") is still running after 60 s");
            }
            catch (ArgumentException) { }   // already gone
        }

        void CloseRunningLauncher()
        {
            // Each process SystemChecks.RunningFrom reports for the install folder is asked to
            // close.
            foreach (Process process in SystemChecks.RunningFrom(InstallFolder))
            {
                try
                {
                    Log("Asking Quarevik Client (pid " + process.Id + ") to close");
                    process.CloseMainWindow();
                    // CloseMainWindow only sends a close request; after 20 seconds setup moves on
                    // and leaves files in use to Windows Installer.
                    if (!process.WaitForExit(20000))
                        Log("Quarevik Client didn't close; Windows Installer will ask about files in use");
                }
                catch (Exception e) { Log("Couldn't close Quarevik Client: " + e.Message); }
            }
        }

        void OnResolveSource(object sender, ResolveSourceEventArgs e)
        {
            Log("Burn needs the source for " + e.PackageOrContainerId + "/" + e.PayloadId +
                " (looked in " + e.LocalSource + ")");
            // Only the Quarevik MSI can be downloaded; other payloads, a missing release, or a
            // third request abort.
            if (e.PackageOrContainerId != MsiPackageId || Release == null || ++resolveAttempts > 2)
            {
                e.Result = Result.Abort;
                Ui(w => w.OnErrorText("The Quarevik package couldn't be found or downloaded."));
                return;
            }

            try
            {
                // A retry request reuses the file already downloaded instead of fetching it again.
                if (downloadedMsi == null || !File.Exists(downloadedMsi))
                {
                    Ui(w => w.OnStage(Stage.Downloading, "Downloading Quarevik"));
                    // Each release version gets its own work folder under the temp directory.
                    string work = Path.Combine(Path.GetTempPath(), "TalveVia", Release.Version);
                    downloader = new PackageDownloader(Release, work, Log);
                    var started = DateTime.UtcNow;
                    downloadedMsi = downloader.Download((done, total, status) =>
                    {
                        // Cancellation is passed to the downloader; an OperationCanceledException
                        // from Download becomes Result.Cancel below.
                        if (CancelRequested) downloader.Cancelled = true;
                        double elapsed = (DateTime.UtcNow - started).TotalSeconds;
                        Ui(w => w.OnDownload(done, total, elapsed, status));
                    });
                    Ui(w => w.OnStage(Stage.Verifying, "Verifying the package"));
                }
                // This points Burn at the downloaded file, and Retry makes Burn resolve the
                // payload again from there.
                Engine.SetLocalSource(e.PackageOrContainerId, e.PayloadId, downloadedMsi);
                e.Result = Result.Retry;
            }
            catch (OperationCanceledException)
            {
                e.Result = Result.Cancel;
            }
            catch (Exception ex)
            {
                Log("Download failed: " + ex.Message);
                Ui(w => w.OnErrorText(ex.Message));
                e.Result = Result.Abort;
            }
        }

        // ---- wrap-up ---------------------------------------------------------

        void Finish(int status, string message)
        {
            Log("Finished " + PlannedAction + " with status 0x" + status.ToString("X8"));
            bool ok = status >= 0;
            // A reported success still counts as a failure if the client executable is missing
            // after anything other than an uninstall.
            if (ok && PlannedAction != LaunchAction.Uninstall && !File.Exists(InstalledExe))
            {
                ok = false;
                message = "Windows Installer reported success, but Quarevik Client.exe isn't in " +
                          InstallFolder + ".";
                // -1 is not the cancelled HRESULT, so this case ends with 1603; a status of
                // -2147023673, which is 0x800704C7, gives 1602.
                status = -1;
            }
            // 0x800704C7 is the cancelled HRESULT: report a user exit, otherwise a fatal error.
            ExitCode = ok ? 0 : (status == -2147023673 ? 1602 : 1603);

            if (Window != null)
            {
                // With a window, the window shows the outcome and handles launching and closing.
                Ui(w => w.OnFinished(ok, status, message));
                return;
            }
            // Headless: launch only after a success with -launch, then end the dispatcher loop so
            // Run can quit.
            if (ok && LaunchAfter) LaunchQuarevik();
            UiDispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Starts the freshly installed client.
        /// </summary>
        public bool LaunchQuarevik()
        {
            try
            {
                string exe = InstalledExe;
                // A missing executable returns false without throwing.
                if (!File.Exists(exe)) { Log("Not launching: " + exe + " is missing"); return false; }
                // Started through the shell, with its own folder as the working directory.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                Log("Started " + exe);
                return true;
            }
            catch (Exception e)
            {
                Log("Couldn't start Quarevik: " + e.Message);
                return false;
            }
        }
    }
}
