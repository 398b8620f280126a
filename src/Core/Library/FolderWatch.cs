/*
 * Keeps one FileSystemWatcher per root folder and forwards its events to the callbacks given to
 * the constructor. Watch reconciles the dictionary against the wanted roots: watchers for roots no
 * longer wanted are disposed, and new existing roots get one. A rename calls movedOut first, then
 * changed for both paths. Root keys compare case-insensitively.
 */
using System.IO;

namespace EVRARO;

/// <summary>
/// 폴더의 바뀜을 지켜본다 — 파일이 생기고 바뀌고 지워지면 changed(경로), 이름이 바뀌거나 옮겨지면 movedOut(옛, 새)와 두 경로의 changed.
/// 알림을 놓쳤으면(버퍼 넘침) changed("*").
/// </summary>
public sealed class FolderWatch(Action<string> changed, bool includeSubfolders, Action<string, string> movedOut) : IDisposable
{
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>roots 만 지켜보게 한다 — 빠진 폴더는 놓고 새 폴더는 건다.</summary>
    public void Watch(IEnumerable<string> roots)
    {
        var wanted = roots.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the keys, so removing entries inside the loop does not break the
        // enumeration.
        foreach (var gone in _watchers.Keys.Where(k => !wanted.Contains(k)).ToList())
        {
            _watchers[gone].Dispose();
            _watchers.Remove(gone);
        }
        // Roots that are missing, or whose watcher throws one of the caught exceptions, are left
        // out and tried again on the next Watch call.
        foreach (var root in wanted.Where(r => !_watchers.ContainsKey(r) && Directory.Exists(r)))
        {
            try
            {
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = includeSubfolders,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    InternalBufferSize = 64 * 1024,
                };
                watcher.Created += (_, e) => changed(e.FullPath);
                watcher.Changed += (_, e) => changed(e.FullPath);
                watcher.Deleted += (_, e) => changed(e.FullPath);
                watcher.Renamed += (_, e) =>
                {
                    movedOut(e.OldFullPath, e.FullPath);
                    changed(e.OldFullPath);
                    changed(e.FullPath);
                };
                watcher.Error += (_, _) => changed("*");
                watcher.EnableRaisingEvents = true;
                _watchers[root] = watcher;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers.Values) watcher.Dispose();
        _watchers.Clear();
    }
}
