using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace PELTAVIA.Diag;

/// <summary>UI 스레드가 놓친 예외를 잡는다 — 적어 두고, 보고서를 남기고, 창에 한 줄 알린 뒤 계속 돈다. 프로세스가 무너질 때는 비상 처리를 부른다.</summary>
public static class CrashGuardUi
{
    public static void Install(Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            CrashGuard.Log("ui", e.Exception);
            ProblemReporter.Keep(e.Exception);
            EVRARO.ShotHost.Window?.Tell("문제가 생겨 기록해 두었습니다 · " + e.Exception.Message);
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            CrashGuard.Log("crash", ex);
            if (ex is not null) ProblemReporter.Keep(ex);
            CrashGuard.RunEmergency(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashGuard.Log("task", e.Exception);
            e.SetObserved();
        };
    }
}

/// <summary>문제 보고 — 마지막 문제를 설정 폴더의 reports/last.txt 로 남기고, 다음 시작에 한 번 보여 준다.</summary>
public static class ProblemReporter
{
    static string ReportFile => Path.Combine(AX.Base.SettingsFolder.Default, "reports", "last.txt");
    static string SeenFile => Path.Combine(AX.Base.SettingsFolder.Default, "reports", "seen.txt");

    /// <summary>보고서를 남긴다 — 때, 판, 운영체제, 예외.</summary>
    public static void Keep(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ReportFile)!);
            File.WriteAllText(ReportFile, $"{DateTime.Now:O}\nAXI {BuildInfo.Version}\n{Environment.OSVersion}\n\n{ex}");
        }
        catch (Exception failed) when (failed is IOException or UnauthorizedAccessException) { CrashGuard.Log("report", failed); }
    }

    /// <summary>시작하지 못했을 때: 보고서를 남기고, quiet 가 아니면 사람에게 알린다.</summary>
    public static void StartupFailed(Exception ex, bool quiet)
    {
        Keep(ex);
        if (!quiet)
            MessageBox.Show($"AXI 를 시작하지 못했습니다.\n\n{ex.Message}\n\n기록: {ReportFile}", "AXI", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>앱이 한가해지면 아직 보여 주지 않은 마지막 보고서를 열어 볼지 묻는다.</summary>
    public static void CheckInBackground() => _ = Task.Run(() =>
    {
        try
        {
            if (!File.Exists(ReportFile) || (File.Exists(SeenFile) && File.GetLastWriteTime(SeenFile) >= File.GetLastWriteTime(ReportFile))) return;
            File.WriteAllText(SeenFile, DateTime.Now.ToString("O"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (MessageBox.Show("지난번 AXI 에 문제가 있었습니다. 기록을 열어 볼까요?", "AXI", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            try { Process.Start(new ProcessStartInfo(ReportFile) { UseShellExecute = true })?.Dispose(); }
            catch (System.ComponentModel.Win32Exception ex) { CrashGuard.Log("report-open", ex); }
        }, DispatcherPriority.ApplicationIdle);
    });
}

/// <summary>개발 빌드의 창 제목에 "(개발)" 을 붙여 설치본과 헷갈리지 않게 한다.</summary>
public static class DevTitle
{
    public static void Install()
    {
        if (!BuildInfo.IsDev) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window { Title: var title } window && !title.EndsWith(" (개발)", StringComparison.Ordinal)) window.Title = title + " (개발)";
        }));
    }
}
