using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace AX.Ui.Shell;

/// <summary>파일을 탐색기로 끌어내고, 폴더 사이로 끌어 옮긴다.</summary>
public static class FileDrag
{
    /// <summary>파일 목록(FileDrop)을 실은 끌기 데이터 — extra 로 창 안에서만 읽는 형식을 더 싣는다.</summary>
    public static DataObject Data(string[] paths, Action<DataObject> extra)
    {
        var data = new DataObject();
        var list = new StringCollection();
        list.AddRange(paths);
        data.SetFileDropList(list);
        extra(data);
        return data;
    }

    public static void Start(DependencyObject source, DataObject data) =>
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);

    /// <summary>바깥에서 끌어 온 파일 — Shift 면 이동, 그밖엔 복사(원본은 그 자리에 남는다).</summary>
    public static DragDropEffects FromOutside(DragEventArgs e) =>
        (e.KeyStates & DragDropKeyStates.ShiftKey) != 0 && (e.KeyStates & DragDropKeyStates.ControlKey) == 0 && (e.AllowedEffects & DragDropEffects.Move) != 0
            ? DragDropEffects.Move : DragDropEffects.Copy;

    /// <summary>창 안에서 끈 것 — Ctrl 이면 복사, 그밖엔 이동.</summary>
    public static DragDropEffects Inside(DragEventArgs e) =>
        (e.KeyStates & DragDropKeyStates.ControlKey) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
}

/// <summary>탐색기에서 보기 · 기본 프로그램으로 열기 — 실패하면 까닭을 돌려준다.</summary>
public static class ShellReveal
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr pidl);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(IntPtr folder, uint count, IntPtr[] items, uint flags);

    /// <summary>탐색기를 열어 파일들을 골라 보여 준다 — 폴더마다 창 하나.</summary>
    public static string? Reveal(string[] paths)
    {
        var found = paths.Select(Path.GetFullPath).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (found.Count == 0) return "찾지 못했습니다 · " + string.Join(", ", paths.Select(Path.GetFileName));
        foreach (var group in found.GroupBy(p => Path.GetDirectoryName(p) ?? p, StringComparer.OrdinalIgnoreCase))
        {
            var folder = ILCreateFromPathW(group.Key);
            var items = group.Select(ILCreateFromPathW).ToArray();
            try
            {
                var code = SHOpenFolderAndSelectItems(folder, (uint)items.Length, items, 0);
                if (code != 0) return $"탐색기를 열지 못했습니다 · 0x{code:X}";
            }
            finally
            {
                foreach (var item in items) ILFree(item);
                ILFree(folder);
            }
        }
        return null;
    }

    /// <summary>파일을 연결된 기본 프로그램으로 연다.</summary>
    public static string? OpenDefault(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Win32Exception ex)
        {
            return "열지 못했습니다 · " + ex.Message;
        }
    }
}
