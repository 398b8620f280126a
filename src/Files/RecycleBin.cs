using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;

namespace AX.Ui.Shell;

/// <summary>Windows 휴지통으로 보내고(SHFileOperation) 되살린다($Recycle.Bin 의 $I·$R 짝).</summary>
public static partial class RecycleBin
{
    /// <summary>
    /// Field order and the Unicode string marshalling follow the shell's SHFILEOPSTRUCTW, so fields
    /// must not be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public IntPtr Owner;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public bool Aborted;
        public IntPtr NameMappings;
        public string? Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOp op);

    private const uint Delete = 3;
    private const ushort Silent = 0x4, NoConfirmation = 0x10, AllowUndo = 0x40, NoErrorUi = 0x400;

    /// <summary>하나를 휴지통으로 — 못 보내면 IOException, 사용자가 그만두면 OperationCanceledException.</summary>
    public static void Send(string path, Window owner) => Send(path, new WindowInteropHelper(owner).Handle);

    private static void Send(string path, IntPtr owner)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full) && !Directory.Exists(full)) throw new FileNotFoundException("찾지 못했습니다", full);
        // The shell reads From as a list ended by a double null, so the extra "\0\0" ends a
        // one-item list.
        var op = new ShFileOp { Owner = owner, Func = Delete, From = full + "\0\0", Flags = AllowUndo | NoConfirmation | Silent | NoErrorUi };
        var code = SHFileOperation(ref op);
        // The cancel check comes first, so a user cancel becomes OperationCanceledException even
        // when the return code is nonzero.
        if (op.Aborted) throw new OperationCanceledException();
        if (code != 0) throw new IOException($"휴지통으로 보내지 못했습니다 · {Path.GetFileName(full)} (0x{code:X})", code switch { 0x78 => 5, 0xB7 => 206, _ => code }); // DE_ACCESSDENIEDSRC·DE_ERROR_MAX(경로가 김)는 Win32 번호와 겹치거나 다르다
    }

    /// <summary>여럿을 한 번에 — 보낸 것, 못 보낸 것(경로, 까닭), 휴지통에 안 들어가 아주 지운 것(모두 전체 경로).</summary>
    public static Task<(List<string> Sent, List<(string Path, string Error)> Failed, List<string> Deleted)> SendManyAsync(IReadOnlyList<string>? paths, Window owner)
    {
        // The window handle is read here on the caller's thread. The worker thread then only
        // handles the raw IntPtr.
        var handle = new WindowInteropHelper(owner).Handle;
        return Task.Run(() =>
        {
            (List<string> Sent, List<(string, string)> Failed, List<string> Deleted) result = ([], [], []);
            foreach (var path in paths ?? [])
            {
                var full = Path.GetFullPath(path);
                try
                {
                    // Fits has to run before Send, because after a successful send the path no
                    // longer exists and its size cannot be measured.
                    var fits = Fits(full);
                    Send(full, handle);
                    result.Sent.Add(full);
                    if (!fits) result.Deleted.Add(full);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
                {
                    // A failure is recorded together with its message, and the loop moves on to
                    // the remaining paths.
                    result.Failed.Add((full, EVRARO.FileErrors.Describe(ex)));
                }
            }
            return result;
        });
    }

    /// <summary>휴지통에 들어갈 크기인지 — 고정 디스크에서 드라이브의 5% 이하만 들어간다고 본다(넘치면 아주 지워진다).</summary>
    public static bool Fits(string? path)
    {
        if (path is null) return false;
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\")) return false; // 네트워크 자리에는 휴지통이 없다(DriveInfo 도 받지 않는다)
        var drive = new DriveInfo(Path.GetPathRoot(full)!);
        if (drive.DriveType != DriveType.Fixed) return false;
        long size = File.Exists(full) ? new FileInfo(full).Length
            : Directory.Exists(full) ? new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        // One twentieth is 5%. Example: on a 500 GB drive, items up to 25 GB count as fitting.
        return size <= drive.TotalSize / 20;
    }

    /// <summary>이 경로에서 가장 최근에 보낸 것을 제자리로 되살린다 — 휴지통에 없으면 false.</summary>
    public static bool Restore(string path)
    {
        var full = Path.GetFullPath(path);
        // Each user's deleted items sit under a folder named with that user's SID on the same
        // drive as the original path.
        var bin = Path.Combine(Path.GetPathRoot(full)!, "$Recycle.Bin", WindowsIdentity.GetCurrent().User!.Value);
        if (!Directory.Exists(bin)) return false;
        var info = Directory.EnumerateFiles(bin, "$I*")
            .Select(i => (File: i, Read: ReadInfo(File.ReadAllBytes(i))))
            .Where(x => x.Read is { } r && string.Equals(r.Path, full, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Read!.Value.Deleted)
            .Select(x => x.File).FirstOrDefault();
        if (info is null) return false;
        // The $R item shares the name after the two-character prefix, so "$IAB12.txt" pairs with
        // "$RAB12.txt".
        var data = Path.Combine(bin, "$R" + Path.GetFileName(info)[2..]);
        if (!File.Exists(data) && !Directory.Exists(data)) return false;
        // An existing item at the original path is never overwritten. The restore stops with an
        // IOException instead.
        if (File.Exists(full) || Directory.Exists(full)) throw new IOException("같은 이름이 이미 있습니다 · " + Path.GetFileName(full));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        LibraryFiles.MoveTo(data, full);
        File.Delete(info);
        return true;
    }
}

/// <summary>한 창에 묶여 파일을 하나씩 휴지통으로 보낸다.</summary>
public sealed class Recycler(Window owner)
{
    /// <summary>
    /// A null path throws FileNotFoundException, the same exception type Send uses for a missing
    /// file.
    /// </summary>
    public void Send(string? path) => RecycleBin.Send(path ?? throw new FileNotFoundException("찾지 못했습니다"), owner);
}
