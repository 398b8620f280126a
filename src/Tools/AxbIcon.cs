/*
 * Maps the .axb extension under the current user's Software\Classes to a ProgId whose open command
 * starts this executable with the file path, and removes that mapping on uninstall. Both methods
 * notify the shell afterwards and log registry access failures instead of throwing.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AX.Ui.Shell;

/// <summary>.axb(보드) 파일 형식 — 현재 사용자 몫으로 걸어 두어 탐색기에서 보드를 열면 AXI 가 연다.</summary>
public static class AxbIcon
{
    const string ProgId = "AXI.Board";

    /// <summary>등록이 이 실행 파일을 가리키지 않으면 새로 적고 탐색기에 알린다.</summary>
    public static void EnsureFileType()
    {
        if (Environment.ProcessPath is not { } exe) return;
        // Quoting keeps paths with spaces intact; %1 becomes the opened file.
        string command = $"\"{exe}\" \"%1\"";
        try
        {
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            // When the open command and the extension mapping already match this executable,
            // nothing is written and the shell is not notified.
            using (var open = classes.OpenSubKey($@"{ProgId}\shell\open\command"))
            using (var known = classes.OpenSubKey(".axb"))
                if (open?.GetValue(null) as string == command && known?.GetValue(null) as string == ProgId) return;
            using (var ext = classes.CreateSubKey(".axb")) ext.SetValue(null, ProgId);
            using (var prog = classes.CreateSubKey(ProgId)) prog.SetValue(null, "AXI 보드");
            using (var icon = classes.CreateSubKey($@"{ProgId}\DefaultIcon")) icon.SetValue(null, $"\"{exe}\",0");
            using (var cmd = classes.CreateSubKey($@"{ProgId}\shell\open\command")) cmd.SetValue(null, command);
            SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            CrashGuard.Log("axb-type", ex);
        }
    }

    /// <summary>지울 때: 이 등록을 뗀다(.axb 가 다른 프로그램을 가리키면 그대로 둔다).</summary>
    public static void Remove()
    {
        try
        {
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            // The false argument makes a missing key a no-op rather than an error.
            classes.DeleteSubKeyTree(ProgId, false);
            bool ours;
            // The extension key is removed only while it still names this ProgId, so another
            // program's claim on .axb stays.
            using (var known = classes.OpenSubKey(".axb")) ours = known?.GetValue(null) as string == ProgId;
            if (ours) classes.DeleteSubKeyTree(".axb", false);
            SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            CrashGuard.Log("axb-type", ex);
        }
    }

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
