using System.IO;
using System.Windows;
using Velopack;
using AX.Shot;

namespace EVRARO;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        /* First, before anything else runs: the Velopack hooks.
           Install and update both refresh the installed state; uninstall
           cleans up before the files go. */
        VelopackApp.Build()
            /* An update is applied when the tool exits, not on the next start. */
            .SetAutoApplyOnStartup(false)
            .OnAfterInstallFastCallback(_ => AppUpdate.Installed())
            .OnAfterUpdateFastCallback(_ => AppUpdate.Installed())
            .OnBeforeUninstallFastCallback(_ => AppUpdate.Uninstalling())
            .Run();

        /* Started from setup's chooser: nothing to run here. */
        if (Environment.GetEnvironmentVariable("AX_SETUP_CHOOSER") == "1") { return; }

        /* Update-related launches that end the process once handled. */
        if (AppUpdate.Watch(args)) { return; }

        if (UpdateFinish.HandOff(args)) { return; }

        if (AppUpdate.RunSelfTest(args)) { return; }

        if (AppUpdate.Relaunch(args)) { return; }

        /* --check-package <extracted-folder> [--installed]: checks the files of
           an extracted package and reports through the exit code. */
        if (args.Length >= 2 && args[0] == "--check-package")
        {
            Environment.ExitCode = PackageFilesCheck.Run(args[1], args.Contains("--installed"));
            return;
        }

        ShotApp app = new();
        /* Loads the application's XAML; there is no generated entry point. */
        app.InitializeComponent();
        app.Run();
    }
}

public partial class ShotApp
{
    private ToolHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuardUi.Install(this);
        DevTitle.Install();
        try { await StartAsync(e.Args); }
        catch (Exception ex)
        {
            CrashGuard.Log("startup", ex);
            ProblemReporter.StartupFailed(ex, false);
            Shutdown(1);
        }
    }

    private async Task StartAsync(string[] args)
    {
        Bench.Mark("startup");
        List<string> rest = [.. args];
        IReadOnlyList<string>? send = ToolArgs.TakeSend(rest);   /* a send block is taken out before the other arguments are read */
        args = [.. rest];

        string? shot = null; string? frame = null; string? file = null; bool tray = false;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                case "--tray": tray = true; break;
                case "--shot": shot = Next(); break;
                case "--frame": frame = Next(); break;
                case "--tool": Next(); break;    /* unused */
                default:
                    if (!arg.StartsWith("--", StringComparison.Ordinal) && file is null && System.IO.File.Exists(arg)) { file = arg; }
                    break;
            }
            string? Next() => i + 1 < args.Length ? args[++i] : null;
        }

        /* One message describes this launch: a send block, a taken shot, a file
           to open, or just activation; the frame goes with each. */
        ToolMessage msg = send is { Count: > 0 } words
            ? ToolMessage.Send([.. words.Select(Path.GetFullPath)]) with { Frame = frame }
            : shot is null
                ? file is null
                    ? ToolMessage.Activate with { Frame = frame }
                    : new ToolMessage("open", Path.GetFullPath(file), null, null, null, frame)
                : new ToolMessage("shot-taken", Path.GetFullPath(shot), null, null, true, frame);

        /* A tray start that cannot become the host just ends. Otherwise the
           launch is handed to the running instance; if that fails the host is
           claimed again, and a last hand-off is tried before shutting down. */
        _host = ToolHost.Claim("axi", secondaryOk: true);
        if (_host is null && tray) { Shutdown(); return; }

        if (_host is null)
        {
            bool handedOff = !ToolHost.Denied && await ToolLauncher.HandOffAsync("axi", msg, 3, 250);
            if (!handedOff) { _host = ToolHost.Claim("axi", secondaryOk: true); }

            if (_host is null)
            {
                if (!handedOff) { await SecondInstance.HandOffAsync("axi", msg); }
                Shutdown();
                return;
            }
        }

        ShotHost.Init();
        _host.Listen(m => Dispatcher.BeginInvoke(() => ShotHost.OnToolMessage(m)));

        /* Tell the other tools the host changed. */
        ToolSignal.Post(ToolSignalKind.HostChanged);

        ShotHost.StartHotkeys();                         /* the process owns this */
        if (!StartupSmoke.Active)
        {
            ShotTray.Start(() => ShotHost.CaptureAsync(last: false));
        }
        if (ShotTray.Active) { ShotHost.ReadTrayUpdate(); }
        if (!StartupSmoke.Active) { ShotSnipper.Prewarm(); }
        /* The Explorer file type, registered once the app is idle so it
           does not delay the first window. */
        if (!StartupSmoke.Active) { _ = Dispatcher.BeginInvoke(AxbIcon.EnsureFileType, System.Windows.Threading.DispatcherPriority.ApplicationIdle); }
        ShotHost.StartUpdateTimer();                     /* every launch checks for updates, not just tray sessions */

        /* Tray start: no window until something is captured or asked for. */
        if (tray && ShotTray.Active) { return; }

        ShotWindow? window = ShotHost.Show(frame);
        if (window is not null) { ShotHost.AttachSignals(window); }
        if (shot is not null || file is not null || send is { Count: > 0 }) { ShotHost.OnToolMessage(msg); }
        ProblemReporter.CheckInBackground();
    }

    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e)
    {
        FlushShots();
        base.OnSessionEnding(e);
    }

    private static void FlushShots()
    {
        ShotWindow.CommitTyping();
        try { ShotBoards.FlushAll(); } catch (Exception ex) { CrashGuard.Log("shot-board-flush", ex); }
        ShotWorkspace.Recovery.FlushAll();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        FlushShots();
        ShotTray.Stop();
        ShotHost.StopHotkeys();
        _host?.Dispose(); _host = null;

        /* The host is gone: tell the other tools. */
        ToolSignal.Post(ToolSignalKind.HostChanged);
        if (!AppUpdate.ApplyOnExit())
        {
            /* No update to apply: a pending reopen starts the tool again. */
            ToolMessage? reopen = ShotHost.Reopen;
            if (reopen is not null) { if (ToolTable.Find("axi") is { } self) { ToolLauncher.Launch(self, ToolLauncher.ArgsFor(reopen)); } }
        }
        base.OnExit(e);
    }
}
