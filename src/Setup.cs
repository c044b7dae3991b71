/*
 * Runs a single WPF window that either installs or uninstalls the app for the current user. The
 * mode comes from a /uninstall argument or from running under the uninstaller's file name. Main
 * checks the framework, hooks crash logging and calls Run, which loads the XAML window and wires
 * the buttons; from then on the state string drives OnPrimary, OnSecondary and Show. Install and
 * Uninstall first close the widget and the app through named mutexes and an event, then advance
 * through awaited Step calls on the UI thread while busy blocks closing. An HKCU uninstall entry
 * records the install folder that a later run reads back, and failures go to the temp log and the
 * failed page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

/// <summary>The Cybetra Guard setup program.</summary>
static class Setup
{
    const string AppName = "Cybetra Guard";
    const string Version = "1.1.0";
    /// <summary>
    /// The per-user uninstall entry written by Install; Run reads its InstallLocation back into
    /// installedDir, which decides where uninstall deletes files.
    /// </summary>
    const string RegKey  = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CybetraGuard";
    const string ExeName = "Cybetra Guard.exe";
    const string UninstallerName = "Uninstall.exe";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Windows keeps the user's enabled or disabled choice for Run entries here; SetAutoStart
    /// deletes our value so that stored choice is dropped.
    /// </summary>
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string RunName = "Cybetra Guard";
    /// <summary>
    /// Former names of the app; every per-name cleanup (shortcuts, Run values, exe files) loops
    /// over this list.
    /// </summary>
    static readonly string[] OldNames = new string[0];
    /// <summary>
    /// Case-insensitive membership test, used by Run to redirect a recorded install folder that
    /// carries a former name.
    /// </summary>
    static bool IsOldName(string s)
    {
        foreach (string n in OldNames) if (s.Equals(n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// Removes desktop and Start menu shortcuts for every former name; DeleteFile ignores missing
    /// or locked files, so this never throws.
    /// </summary>
    static void DeleteOldShortcuts()
    {
        foreach (string n in OldNames)
        {
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), n + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), n + ".lnk"));
        }
    }

    /// <summary>
    /// The window loaded from Setup.xaml; Get finds every control through it, so nothing that uses
    /// Get may run before Run assigns it.
    /// </summary>
    static Window win;
    static bool uninstallMode;
    /// <summary>
    /// True while an install or uninstall runs; it blocks Escape, the close button and the Closing
    /// event, and Fail or completion resets it.
    /// </summary>
    static bool busy;
    /// <summary>
    /// Current page key; OnPrimary dispatches on it, and Log records it as the step, writing
    /// "start" while it is still null.
    /// </summary>
    static string state;
    /// <summary>
    /// Read from the registry in Run, falling back to the exe's own folder for uninstall, and
    /// replaced by the chosen folder after a successful install.
    /// </summary>
    static string installedDir;
    /// <summary>
    /// Makes Crashed show its message box at most once, even when several handlers report errors.
    /// </summary>
    static bool crashShown;
    /// <summary>
    /// Either this or widgetWasOpen makes the Finish button start the app with /watch after an
    /// install.
    /// </summary>
    static bool autoStart;
    static bool widgetWasOpen;
    static readonly string LogFile = Path.Combine(Path.GetTempPath(), "Cybetra Guard Setup.log");

    static readonly Brush White = Brushes.White;
    static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(14, 91, 69));      // #0E5B45
    static readonly Brush Faded = new SolidColorBrush(Color.FromArgb(176, 255, 255, 255));   // .68
    static readonly Brush FadedLine = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)); // .5

    /// <summary>Entry point of the setup program.</summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Runs before the crash handlers are hooked, so a missing framework only shows this
        // message and exits.
        if (!HasNet45())
        {
            System.Windows.Forms.MessageBox.Show("Cybetra Guard needs Microsoft .NET Framework 4.5 or newer, which this PC does not have.\n\n" +
                "Install .NET Framework 4.8 from Microsoft's website (search for \"Download .NET Framework 4.8\"), " +
                "then run this setup again.",
                "Cybetra Guard Setup", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // These handlers cover non-UI threads and unobserved task faults; UI-thread errors go to
        // the dispatcher handler set up in Run.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashed(e.ExceptionObject as Exception, true);
        TaskScheduler.UnobservedTaskException += (s, e) => { Log("Unobserved task error", e.Exception); e.SetObserved(); };
        try { Run(args); }
        catch (Exception ex) { Crashed(ex, true); }
    }

    static bool HasNet45()
    {
        try
        {
            // Opening the 32-bit view explicitly makes a 32-bit and a 64-bit process read the same
            // key.
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // A missing key or a Release value that isn't an integer counts as no 4.5, so the
                // method returns false.
                object release = k == null ? null : k.GetValue("Release");
                return release is int && (int)release >= 378389;   // .NET 4.5 or newer
            }
        }
        catch { return true; }   // never block setup over a registry hiccup
    }

    /// <summary>Writes what happened to a log file, with the Windows version, in case setup hits a problem.</summary>
    static void Log(string what, Exception ex)
    {
        try
        {
            // Each entry appends the time, message, Windows name, OS and process bitness, CLR
            // version and current state, then the full exception text. Write failures are ignored,
            // so logging never throws into the error path.
            File.AppendAllText(LogFile, string.Format(
                "[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\nWindows {2}, {3}-bit Windows, {4}-bit process, .NET {5}, step: {6}\r\n{7}\r\n\r\n",
                DateTime.Now, what, WindowsName(), Environment.Is64BitOperatingSystem ? 64 : 32,
                Environment.Is64BitProcess ? 64 : 32, Environment.Version, state ?? "start", ex));
        }
        catch { }
    }

    static string WindowsName()
    {
        try
        {
            // If the key is missing, k is null and the dereference throws, which lands in the
            // fallback to the OS version string.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                return k.GetValue("ProductName") + " (build " + k.GetValue("CurrentBuild") + ")";
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    /// <summary>Shows one clear message when something unexpected happens, saves the details</summary>
    static void Crashed(Exception ex, bool fatal)
    {
        // Logging comes before the shown check, so every error is recorded even after the single
        // message box has appeared.
        Log(fatal ? "Setup stopped because of an error" : "Error", ex);
        if (crashShown) return;
        crashShown = true;
        try
        {
            System.Windows.Forms.MessageBox.Show(
                "Cybetra Guard Setup ran into a problem and has to close:\n\n" +
                (ex == null ? "Unknown error" : ex.Message) +
                "\n\nThe details were saved to:\n" + LogFile +
                "\n\nPlease send that file to support so it can be fixed.",
                "Cybetra Guard Setup", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        catch { }
    }

    static void Run(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        // The copy that Install places in the app folder is named Uninstall.exe, so launching it
        // selects uninstall mode even without the argument.
        uninstallMode = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                     || Path.GetFileName(self).Equals(UninstallerName, StringComparison.OrdinalIgnoreCase);

        // installedDir stays null when no uninstall entry exists, which is how a first install is
        // recognised.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
            if (k != null) installedDir = k.GetValue("InstallLocation") as string;
        // The uninstaller copy sits in the install folder, so its own directory stands in when the
        // registry entry is gone.
        if (uninstallMode && string.IsNullOrEmpty(installedDir)) installedDir = Path.GetDirectoryName(self);

        var app = new Application();
        // UI-thread exceptions are marked handled, so the app keeps running and shows the failed
        // page; if that also throws, the crash box appears and the process exits with code 1.
        app.DispatcherUnhandledException += (s, e) =>
        {
            Log("Error in the setup window", e.Exception);
            e.Handled = true;
            try
            {
                // Clearing busy first lets the user close the window from the failed page.
                busy = false;
                Fail(uninstallMode ? "Uninstall did not finish" : "Installation did not finish", e.Exception);
            }
            catch (Exception ex) { Crashed(ex, true); Environment.Exit(1); }
        };

        // Res looks the resource up by exact manifest name, so these names must match the embedded
        // resources.
        win = (Window)System.Windows.Markup.XamlReader.Load(Res("Setup.xaml"));
        try { win.Icon = BitmapFrame.Create(Res("app.ico")); } catch { }

        // OnLoad caching reads the whole stream during EndInit, so the image stays usable once
        // loading ends.
        var logo = new BitmapImage(); logo.BeginInit(); logo.StreamSource = Res("logo.png"); logo.CacheOption = BitmapCacheOption.OnLoad; logo.EndInit();
        Get<Image>("logo").Source = logo;

        // Welcome picture behind the setup window
        try
        {
            // Any failure loading the photo is ignored and leaves the XAML's own background in
            // place.
            var photo = new BitmapImage(); photo.BeginInit(); photo.StreamSource = Res("setup-bg.jpg"); photo.CacheOption = BitmapCacheOption.OnLoad; photo.EndInit();
            var photoBrush = new ImageBrush(photo) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
            Get<Border>("photo").Background = photoBrush;
        }
        catch { }

        Get<TextBlock>("txtVersion").Text = "Version " + Version;

        // A left click anywhere on the window drags it; DragMove throws if the button is already
        // up, so errors are ignored.
        win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
        win.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape && !busy) win.Close(); };
        // While busy, the window cannot be closed by any route, including Alt+F4.
        win.Closing += (s, e) => { if (busy) e.Cancel = true; };
        Get<Button>("btnClose").Click += (s, e) => win.Close();
        Get<Button>("btnMin").Click += (s, e) => win.WindowState = WindowState.Minimized;
        Get<Button>("btnPrimary").Click += (s, e) => OnPrimary();
        Get<Button>("btnSecondary").Click += (s, e) => OnSecondary();
        Get<Button>("btnBrowse").Click += (s, e) => Browse();

        // Default per-user location under LocalAppData\Programs, used when no earlier install
        // folder is known.
        string sensible = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

        string d = installedDir;
        // A recorded folder carrying a former name becomes a sibling folder with the current name,
        // e.g. C:\Apps\Old\ becomes C:\Apps\ plus the app name. The trailing backslash is trimmed
        // first so GetFileName does not return an empty string.
        if (!string.IsNullOrEmpty(d) && IsOldName(Path.GetFileName(d.TrimEnd('\\'))))
            d = Path.Combine(Path.GetDirectoryName(d.TrimEnd('\\')), AppName);
        Get<TextBox>("tbPath").Text = !string.IsNullOrEmpty(d) ? d : sensible;

        if (uninstallMode)
        {
            Get<TextBlock>("lbl1").Text = "Confirm";
            Get<TextBlock>("lbl2").Text = "Remove";
            Get<TextBlock>("lbl3").Text = "Finish";
            // Uninstall has only three step labels, so the fourth dot and its connecting line are
            // hidden, though SetStep still updates them.
            Get<UIElement>("step4").Visibility = Visibility.Collapsed;
            Get<UIElement>("line3").Visibility = Visibility.Collapsed;
            win.Title = "Uninstall " + AppName;
            Show("uninstall");
        }
        else
        {
            // The update banner appears only when an exe under the current or a former name is
            // found in the recorded folder, not merely when the registry entry exists.
            if (!string.IsNullOrEmpty(installedDir)
                && (File.Exists(Path.Combine(installedDir, ExeName))
                    || OldNames.Any(n => File.Exists(Path.Combine(installedDir, n + ".exe")))))
                Get<UIElement>("bannerUpdate").Visibility = Visibility.Visible;
            Show("welcome");
        }

        // Blocks on the WPF message loop until the window closes.
        app.Run(win);
    }

    /// <summary>Switches to a setup page and updates the buttons and steps.</summary>
    static void Show(string newState)
    {
        // state is set first, so OnPrimary and Log see the new page even while it is still
        // animating.
        state = newState;

        string[] pages = { "pageWelcome", "pageOptions", "pageProgress", "pageDone", "pageUninstall" };
        // Both "progress" and "failed" map to pageProgress; Fail writes its error text onto that
        // same page.
        string active = newState == "welcome" ? "pageWelcome"
                      : newState == "options" ? "pageOptions"
                      : newState == "done"    ? "pageDone"
                      : newState == "uninstall" ? "pageUninstall" : "pageProgress";
        // Only the active page is visible; it fades in over 260 ms while sliding 18 pixels from
        // the right into place over 320 ms.
        foreach (string n in pages)
        {
            UIElement el = Get<UIElement>(n);
            bool on = n == active;
            el.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
            {
                el.Opacity = 0;
                var slide = new TranslateTransform(18, 0);
                el.RenderTransform = slide;
                el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
                slide.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        Button primary = Get<Button>("btnPrimary");
        Button secondary = Get<Button>("btnSecondary");

        // Both buttons and the accent colour are reset first, because each case sets only what
        // differs from that default.
        primary.Visibility = Visibility.Visible;
        secondary.Visibility = Visibility.Visible;
        primary.Background = AccentBrush;
        switch (newState)
        {
            case "welcome":
                SetStep(1);
                primary.Content = "Next";
                secondary.Content = "Cancel";
                break;
            case "options":
                SetStep(2);
                primary.Content = "Install";
                secondary.Content = "Back";
                break;
            case "progress":
                // Uninstall's steps are Confirm, Remove and Finish, so progress is step 2 there.
                // Done passes 4 in uninstall and 5 in install, one past the last shown step, so
                // every visible step gets a tick.
                SetStep(uninstallMode ? 2 : 3);
                primary.Visibility = Visibility.Collapsed;
                secondary.Visibility = Visibility.Collapsed;
                break;
            // There is no SetStep here, so the dots keep whatever the progress page showed.
            case "failed":
                primary.Content = "Close";
                secondary.Visibility = Visibility.Collapsed;
                break;
            case "done":
                SetStep(uninstallMode ? 4 : 5);
                primary.Content = "Finish";
                secondary.Visibility = Visibility.Collapsed;
                break;
            case "uninstall":
                SetStep(1);
                primary.Content = "Uninstall";
                secondary.Content = "Cancel";
                primary.Background = new SolidColorBrush(Color.FromRgb(229, 72, 77));
                break;
        }
        primary.Focus();
    }

    /// <summary>Shows the 1 2 3 4 steps with a tick for the steps already done.</summary>
    static void SetStep(int current)
    {
        for (int i = 1; i <= 4; i++)
        {
            Border dot = Get<Border>("dot" + i);
            TextBlock num = Get<TextBlock>("num" + i);
            TextBlock lbl = Get<TextBlock>("lbl" + i);
            if (i < current)
            {   // done already: a white filled circle with a check mark on it
                dot.Background = White; dot.BorderBrush = White;
                num.FontFamily = new FontFamily("Segoe MDL2 Assets"); num.Text = "\uE73E"; num.Foreground = AccentBrush;
                lbl.Foreground = White; lbl.FontWeight = FontWeights.Normal;
            }
            else if (i == current)
            {   // this is the step being worked on
                dot.Background = White; dot.BorderBrush = White;
                num.FontFamily = new FontFamily("Segoe UI");
                num.Text = i.ToString(); num.Foreground = AccentBrush;
                lbl.Foreground = White; lbl.FontWeight = FontWeights.SemiBold;
            }
            else
            {   // not started yet
                dot.Background = Brushes.Transparent; dot.BorderBrush = FadedLine;
                num.FontFamily = new FontFamily("Segoe UI");
                num.Text = i.ToString(); num.Foreground = Faded;
                lbl.Foreground = Faded; lbl.FontWeight = FontWeights.Normal;
            }
            // Line i joins dot i to dot i+1 and turns white once step i is complete.
            if (i < 4) Get<Border>("line" + i).Background = i < current ? White : FadedLine;
        }
    }

    static void OnPrimary()
    {
        switch (state)
        {
            case "welcome":   Show("options"); break;
            case "options":   Install(); break;
            case "uninstall": Uninstall(); break;
            case "failed":    win.Close(); break;
            case "done":
                // Install has already set installedDir to the chosen folder, so both launches use
                // the new location.
                if (!uninstallMode && Get<CheckBox>("chkLaunch").IsChecked == true)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(Path.Combine(installedDir, ExeName))
                        { UseShellExecute = true, WorkingDirectory = installedDir });
                    }
                    catch { }
                }
                // Auto-start or a widget that CloseWidget found open starts the /watch instance,
                // so after an update the widget is running again.
                if (!uninstallMode && (autoStart || widgetWasOpen))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(Path.Combine(installedDir, ExeName), "/watch")
                        { UseShellExecute = true, WorkingDirectory = installedDir });
                    }
                    catch { }
                }
                // Runs just before closing; the scheduled command waits, so it acts after this
                // process has exited.
                if (uninstallMode) ScheduleSelfCleanup();
                win.Close();
                break;
        }
    }
    static void OnSecondary()
    {
        // Only the options page goes back; on every other page the secondary button closes the
        // window.
        if (state == "options") Show("welcome");
        else win.Close();
    }

    static void Browse()
    {
        using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
        {
            dlg.Description = "Choose where to install " + AppName;
            TextBox path = Get<TextBox>("tbPath");
            // The dialog opens at the parent of the current path, e.g. C:\Apps\X opens at C:\Apps.
            string start = Path.GetDirectoryName(path.Text.TrimEnd('\\'));
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dlg.SelectedPath = start;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string chosen = dlg.SelectedPath;
                // Unless the picked folder already has the app's name (ignoring case and a
                // trailing backslash), that name is appended, so C:\Tools becomes C:\Tools plus
                // the app name.
                if (!Path.GetFileName(chosen.TrimEnd('\\')).Equals(AppName, StringComparison.OrdinalIgnoreCase))
                    chosen = Path.Combine(chosen, AppName);
                path.Text = chosen;
            }
        }
    }

    /// <summary>True when the Cybetra Guard app is currently running, detected by its single-instance mutex.</summary>
    static bool IsAppRunning()
    {
        try
        {
            Mutex m;
            // The app counts as running while its named mutex exists; the handle is opened only
            // for the test and released at once.
            if (!Mutex.TryOpenExisting(@"Local\CybetraGuard.App", out m)) return false;
            m.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// Adds the start-with-Windows entry that runs the given command, or removes it when the command is null.
    /// </summary>
    static void SetAutoStart(string command)
    {
        // CreateSubKey opens the Run key for writing and creates it if absent; a null command
        // removes the value, without error if it is missing.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (command != null) k.SetValue(RunName, command);
            else k.DeleteValue(RunName, false);
            foreach (string n in OldNames) k.DeleteValue(n, false);   // remove the start-with-windows entry from when this app had another name
        }
        try
        {
            // The approved key may not exist, and any failure here is ignored because the Run
            // value has already been handled.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ApprovedKey, true))
                if (k != null) { k.DeleteValue(RunName, false); foreach (string n in OldNames) k.DeleteValue(n, false); }
        }
        catch { }
    }

    /// <summary>
    /// Closes the floating flash-drive widget if it is open and waits until it has gone, so its files can be replaced.
    /// Remembered in widgetWasOpen so setup can reopen it once the update or reinstall is done.
    /// </summary>
    static void CloseWidget()
    {
        Mutex m;
        // If the watcher's mutex is absent, the widget is not open; nothing is signalled and
        // widgetWasOpen keeps its value.
        if (!Mutex.TryOpenExisting(@"Local\CybetraGuard.Watcher", out m)) return;
        m.Dispose();
        widgetWasOpen = true;

        EventWaitHandle quit;
        // Setting the named quit event asks the widget to exit on its own.
        if (EventWaitHandle.TryOpenExisting(@"Local\CybetraGuard.Watcher.Quit", out quit))
        {
            quit.Set();
            quit.Dispose();
        }

        // Wait up to 20 seconds for the widget to clean itself up and let go of its files.
        for (int i = 0; i < 100; i++)
        {
            // Polls every 200 ms; 100 polls make the 20 seconds, and the loop ends early once the
            // mutex is gone. A timeout is not reported, so setup continues either way.
            Thread.Sleep(200);
            if (!Mutex.TryOpenExisting(@"Local\CybetraGuard.Watcher", out m)) break;
            m.Dispose();
        }
    }

    /// <summary>Makes sure Cybetra Guard is closed before files get changed or removed.</summary>
    static bool EnsureAppClosed()
    {
        CloseWidget();
        // Setup never ends the main app itself; it keeps asking until the mutex is gone.
        while (IsAppRunning())
        {
            MessageBoxResult r = System.Windows.MessageBox.Show(win,
                AppName + " is open right now.\n\nClose it, then click OK to continue.",
                win.Title, MessageBoxButton.OKCancel, MessageBoxImage.Information);
            // Any answer but OK cancels, leaving the wizard on its current page with nothing
            // changed.
            if (r != MessageBoxResult.OK) return false;
        }
        return true;
    }

    /// <summary>
    /// async void so the click handler can call it directly; exceptions after the first await are
    /// caught below and turned into the failed page.
    /// </summary>
    static async void Install()
    {
        if (!EnsureAppClosed()) return;

        // Spaces and quotes are stripped, then GetFullPath rejects invalid paths and resolves a
        // relative entry against the current directory.
        string dir = Get<TextBox>("tbPath").Text.Trim();
        dir = dir.Trim('"');
        try { dir = Path.GetFullPath(dir); }
        catch
        {
            System.Windows.MessageBox.Show(win, "Please choose a valid folder.", AppName + " Setup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool wantDesktop = Get<CheckBox>("chkDesktop").IsChecked == true;
        bool wantStart = Get<CheckBox>("chkStart").IsChecked == true;
        // Kept in a field because OnPrimary reads it again on the done page.
        autoStart = Get<CheckBox>("chkAutoStart").IsChecked == true;

        busy = true;
        SetProgressTitles("Installing " + AppName, "This only takes a moment.");
        Show("progress");

        try
        {
            await Step("Preparing...", 8);
            Directory.CreateDirectory(dir);

            await Step("Copying " + AppName + "...", 35);
            string exe = Path.Combine(dir, ExeName);
            // Only IO and access errors are retried, for example while the old exe is still
            // locked; any other error fails the install at once.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (Stream src = Res("app.exe"))
                    using (FileStream dst = File.Create(exe)) src.CopyTo(dst);
                    break;
                }
                catch (Exception copyEx) when (copyEx is IOException || copyEx is UnauthorizedAccessException)
                {
                    if (attempt >= 75) throw;   // about 15 seconds, then give up
                    await Task.Delay(200);      // wait and try again
                }
            }

            string self = Assembly.GetExecutingAssembly().Location;
            string uninst = Path.Combine(dir, UninstallerName);
            // When setup is already running as the Uninstall.exe in the target folder, the copy
            // onto itself is skipped.
            if (!string.Equals(Path.GetFullPath(self), uninst, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninst, true);

            await Step("Creating shortcuts...", 62);
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
            string startLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
            // Unticked shortcuts are deleted, so a reinstall with different choices removes
            // shortcuts left from before.
            if (wantDesktop) MakeShortcut(desktopLnk, exe, dir); else DeleteFile(desktopLnk);
            if (wantStart) MakeShortcut(startLnk, exe, dir); else DeleteFile(startLnk);

            await Step("Setting up flash drive protection...", 74);
            // The Run value is the quoted exe path followed by /watch; passing null removes it.
            SetAutoStart(autoStart ? "\"" + exe + "\" /watch" : null);

            await Step("Registering with Windows...", 88);
            // These HKCU values list the app in Settings > Apps for this user; UninstallString
            // runs the copied uninstaller with /uninstall, which Run recognises.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "Cybetra Technology");
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + uninst + "\" /uninstall");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // The size is in kilobytes: both files' bytes summed, divided by 1024, at least 1.
                // For example, 300000 + 150000 bytes gives 439.
                k.SetValue("EstimatedSize", (int)Math.Max(1, (new FileInfo(exe).Length + new FileInfo(uninst).Length) / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            await Step("All done", 100);
            await Task.Delay(350);

            // Recorded only after every step succeeded, so the done page launches from the new
            // folder.
            installedDir = dir;
            busy = false;
            Get<TextBlock>("doneTitle").Text = AppName + " is ready";
            string where = wantDesktop ? "You will find its icon on your desktop"
                         : wantStart ? "You will find it in the Start menu"
                         : "It was installed to " + dir;
            Get<TextBlock>("doneSub").Text = where + ". To remove it later, use Settings > Apps.";
            Show("done");
        }
        catch (Exception ex)
        {
            Log("Install failed", ex);
            // Fail resets busy and shows the message; files written by earlier steps stay in
            // place.
            Fail("Installation did not finish", ex);
        }
    }

    static async void Uninstall()
    {
        if (!EnsureAppClosed()) return;

        // A ticked box means remove everything; an unticked or indeterminate box keeps the data
        // folder.
        bool keepLog = Get<CheckBox>("chkRemoveLog").IsChecked != true;   // ticked = remove everything, including history and quarantine

        busy = true;
        SetProgressTitles("Removing " + AppName, "This only takes a moment.");
        Show("progress");

        try
        {
            await Step("Removing shortcuts...", 20);
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk"));

            await Step("Removing files...", 55);
            DeleteOldShortcuts();
            // Only the exe files are deleted from the install folder; Uninstall.exe is still
            // running and is removed later by ScheduleSelfCleanup.
            if (!string.IsNullOrEmpty(installedDir))
            {
                DeleteFile(Path.Combine(installedDir, ExeName));
                foreach (string n in OldNames) DeleteFile(Path.Combine(installedDir, n + ".exe"));
            }

            // The app subfolder of the per-user data folder is always emptied of files, while the
            // rest is deleted only when the user chose to remove everything.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
            string app = Path.Combine(data, "app");
            if (Directory.Exists(app))
            {
                foreach (string f in Directory.GetFiles(app)) DeleteFile(f);
                TryRemoveEmptyDir(app);
            }
            if (!keepLog && Directory.Exists(data))
            {
                try { Directory.Delete(data, true); } catch { }
            }
            // When history was kept, the data folder stays unless it is now empty.
            TryRemoveEmptyDir(data);

            await Step("Removing it from Settings > Apps...", 85);
            // Passing false means a missing uninstall key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            SetAutoStart(null);

            await Step("All done", 100);
            await Task.Delay(350);

            busy = false;
            Get<TextBlock>("doneTitle").Text = AppName + " was removed";
            Get<TextBlock>("doneSub").Text = keepLog
                ? "The app and its shortcuts are gone. Quarantine and history were kept."
                : "The app, its shortcuts, quarantine and history are gone. Thanks for using it.";
            // Hidden because there is no app left to launch.
            Get<UIElement>("chkLaunch").Visibility = Visibility.Collapsed;
            Show("done");
        }
        catch (Exception ex)
        {
            Log("Uninstall failed", ex);
            Fail("Uninstall did not finish", ex);
        }
    }

    /// <summary>Removes the installed copy after Uninstall.exe has finished, using a delayed ping.</summary>
    static void ScheduleSelfCleanup()
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string selfDir = Path.GetDirectoryName(self);
        // Acts only when this exe sits in the install folder, i.e. it is the Uninstall.exe copy; a
        // setup run from elsewhere leaves itself alone.
        if (string.IsNullOrEmpty(installedDir) || !selfDir.Equals(installedDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;

        // Three pings wait about two seconds so this process can exit and release its file; cmd
        // then deletes the exe and removes the folder, which rmdir without /s does only if it is
        // empty.
        string args = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\" & rmdir \"" + selfDir + "\"";
        var psi = new ProcessStartInfo("cmd.exe", args)
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
        try { Process.Start(psi); } catch { }
    }

    static void SetProgressTitles(string title, string sub)
    {
        Get<TextBlock>("progTitle").Text = title;
        Get<TextBlock>("progSub").Text = sub;
        // Clearing the animation is needed before setting Value, since an active animation would
        // keep overriding the local value.
        Get<ProgressBar>("prog").BeginAnimation(RangeBase.ValueProperty, null);
        Get<ProgressBar>("prog").Value = 0;
        Get<TextBlock>("progPct").Text = "0%";
    }

    /// <summary>Updates the progress bar and the text under it.</summary>
    static async Task Step(string text, double pct)
    {
        Get<TextBlock>("progText").Text = text;
        Get<TextBlock>("progPct").Text = ((int)pct) + "%";
        // The bar animates to pct over 420 ms, and the 480 ms delay lets it finish before the
        // caller's next step. Each await yields to the UI thread so the text and bar repaint.
        Get<ProgressBar>("prog").BeginAnimation(RangeBase.ValueProperty,
            new DoubleAnimation(pct, TimeSpan.FromMilliseconds(420))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        await Task.Delay(480);
    }

    static void Fail(string title, Exception ex)
    {
        busy = false;
        Get<TextBlock>("progTitle").Text = title;
        // The exception's own message is shown to the user; the full details are in the log.
        Get<TextBlock>("progSub").Text = ex.Message;
        Get<TextBlock>("progText").Text = "Nothing else was changed after this step.";
        Show("failed");
    }

    /// <summary>Creates a shortcut file</summary>
    static void MakeShortcut(string lnk, string target, string workDir)
    {
        // Creates the WScript.Shell COM object by ProgID and works with the shortcut through late
        // binding; Save writes the .lnk file.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        dynamic sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        sc.TargetPath = target;
        sc.WorkingDirectory = workDir;
        sc.IconLocation = target + ",0";
        sc.Description = "Flash drive protection";
        sc.Save();
    }

    /// <summary>
    /// Never throws: missing files are skipped and delete errors are ignored, so cleanup continues
    /// past locked files.
    /// </summary>
    static void DeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    static void TryRemoveEmptyDir(string dir)
    {
        // Deletes the folder only when it has no files or subfolders; any error leaves it in
        // place.
        try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
        catch { }
    }

    // Helpers

    static Stream Res(string name)
    {
        // GetManifestResourceStream returns null for an unknown name.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    static T Get<T>(string name) where T : class
    {
        // Returns null when no element has that name or it is of another type.
        return win.FindName(name) as T;
    }
}
