/*
 * Runs the screenshot library view for the current save folder. OpenLibrary builds the per-folder
 * thumbnail cache, library state with ratings, thumbnail loader and folder watchers, and
 * CloseLibrary tears them down and saves state. Watcher callbacks are marshalled to the dispatcher
 * and go into Touch, which batches paths for ApplyTouched. ApplyTouched either patches single
 * cards through Refresh or asks ReloadSoon for a full rescan, spaced out from the previous scan.
 * PNG sizes are measured on a background task, and arrow-key navigation walks either the masonry
 * layout or a plain grid.
 */
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AX.Shot;
using AX.Ui;
using Microsoft.Win32;

namespace EVRARO;

public partial class ShotWindow
{
   /// <summary>
   /// The crash hook and the recovery-failure logger are registered only while _emergency is still
   /// null. The gallery, Loaded and Closed handlers are added on every call.
   /// </summary>
   private void HookLibrary()
   {
      if (_emergency is null)
      {
         // On an emergency, every pending recovery copy of the workspace is flushed to disk.
         _emergency = CrashGuard.OnEmergency("shot", _ =>
         {
            ShotWorkspace.Recovery.FlushAll();
         });
         ShotWorkspace.Recovery.Failed += ex => CrashGuard.Log("shot-recover", ex);
      }
      Gallery.PreviewKeyDown += OnGalleryKeyDown;
      Gallery.SelectionChanged += (_, _) =>
      {
         // The anchor moves only on a single selection, so a Shift range built from several items
         // keeps extending from the last single pick.
         if (Gallery.SelectedItems.Count == 1)
         {
            _anchor = Gallery.SelectedIndex;
         }
      };
      Loaded += (_, _) => QueueRecoveryOffer();
      Closed += (_, _) => CloseLibrary();
   }

   /// <summary>저장 폴더가 바뀌었으면 캐시·상태·썸네일 로더·감시를 새로 만들고, 저장 폴더 감시를 건다.</summary>
   private void OpenLibrary()
   {
      // The root is made absolute and compared case-insensitively, so the same folder written two
      // ways does not rebuild the library.
      var root = Path.GetFullPath(SaveFolder);
      if (_cache is null || !string.Equals(_cache.Root, root, StringComparison.OrdinalIgnoreCase))
      {
         // The previous folder's watchers, loader and cards are released, and its state is saved,
         // before the new objects replace them.
         CloseLibrary();
         _cache = new ThumbCache(root);
         _cache.Load();
         _state = new LibraryState(root);
         _state.Load();
         _latestPending = true;
         _regroupFolder = ShotHost.Common.ShotCaptureDirectory;
         _loader = new ThumbLoader(_cache, Dispatcher);
         // These static fields are shared by every folder row, so tree rows load thumbnails
         // through this folder's loader.
         FolderRowItem.Loader = _loader;
         FolderRowItem.ThumbRoot = _cache.Root;
         _loader.Evicted += OnThumbMemoryEvicted;
         // Hidden changes are dropped before marshalling, using the root captured here. Each
         // change that remains is handed to Touch on the dispatcher.
         _watch = new FolderWatch(path =>
            {
               if (HiddenChange(root, path))
               {
                  return;
               }
               Dispatcher.BeginInvoke(() => { Touch(path); });
            },
            includeSubfolders: true,
            movedOut: (from, to) => { Dispatcher.BeginInvoke(() => { MovedOutside(from, to); }); });
         WatchRoot(root);
      }
      // This runs on every call, even when the folder did not change. The watch set is reapplied
      // only if the folder exists.
      _state?.EnsureMarker();
      if (Directory.Exists(root))
      {
         _watch?.Watch(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root });
      }
   }

   /// <summary>로더가 메모리 예산을 넘겨 원본을 놓았을 때 그 사실을 카드와 창의 표에 알린다.</summary>
   private void OnThumbEvicted(string key)
   {
      // Unlike OnThumbMemoryEvicted, this releases the card and row for the key without checking
      // which image they hold.
      if (_byKey.TryGetValue(key, out var item))
      {
         item.Release();
      }
      if (FolderRowItem.Held.Remove(key, out var row))
      {
         row.ReleaseThumb();
      }
   }

   /// <summary>로더가 놓은 이미지를 아직 쥐고 있는 카드와 행만 그 이미지를 놓게 한다.</summary>
   private void OnThumbMemoryEvicted(string key, System.Windows.Media.Imaging.BitmapSource image)
   {
      // A card may already show a newer image under the same key. It is released only when it
      // holds the exact bitmap the loader dropped.
      if (_byKey.TryGetValue(key, out var item) && item.Holds(image))
      {
         item.Release();
      }
      if (FolderRowItem.Held.TryGetValue(key, out var row) && row.Holds(image))
      {
         FolderRowItem.Held.Remove(key);
         row.ReleaseThumb();
      }
   }

   /// <summary>저장 폴더의 이름이 바뀌거나 지워지면 바로 따라간다.</summary>
   private void WatchRoot(string root)
   {
      // The parent folder is watched, not the root, because the events of interest are the root's
      // own rename or deletion in its parent.
      _rootWatch?.Dispose();
      _rootWatch = null;
      var parent = Path.GetDirectoryName(root);
      // A drive root has no parent, and a parent may be missing. In either case no root watch is
      // kept.
      if (parent is null || parent.Length == 0 || !Directory.Exists(parent))
      {
         return;
      }
      try
      {
         var watcher = new FileSystemWatcher(parent)
         {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.DirectoryName,
         };
         watcher.Renamed += (_, e) =>
         {
            if (SamePath(e.OldFullPath, root))
            {
               // Watcher events arrive off the UI thread, so following the new name is posted to
               // the dispatcher.
               Dispatcher.BeginInvoke(() => { FollowRoot(root, e.FullPath, renamedOutside: true); });
            }
         };
         watcher.Deleted += (_, e) =>
         {
            if (SamePath(e.FullPath, root))
            {
               Dispatcher.BeginInvoke(() => { RootGone(root); });
            }
         };
         // If creating the watcher throws one of the caught errors, _rootWatch stays null and the
         // root is simply not followed.
         watcher.EnableRaisingEvents = true;
         _rootWatch = watcher;
      }
      catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
      {
      }
   }

   /// <summary>감시 핸들과 예약을 놓고 상태를 디스크에 남긴다.</summary>
   private void CloseLibrary()
   {
      // Pending scans, reload and probe work and batched notifications are stopped first. The
      // watchers and the loader are disposed next, and then the cards and rows drop their images.
      _reloadGeneration++;
      _scanCancel?.Cancel();
      _reloadTimer?.Stop();
      _reloadAgain = false;
      _takenDuringScan.Clear();
      _added.Clear();
      _probe?.Cancel();
      _probe = null;
      _touchTimer?.Stop();
      _touched.Clear();
      _scanPending = false;
      _touchedWhileScanning.Clear();
      _watch?.Dispose();
      _watch = null;
      _rootWatch?.Dispose();
      _rootWatch = null;
      _loader?.Dispose();
      _loader = null;
      FolderRowItem.Loader = null;
      foreach (var held in FolderRowItem.Held.Values)
      {
         held.ReleaseThumb();
      }
      FolderRowItem.Held.Clear();
      foreach (var item in _byKey.Values)
      {
         item.Release();
      }
      _byKey.Clear();
      // Cached keys are tied to paths under the old root, so they are cleared with the cards.
      _keys.Clear();
      _cache = null;
      // The debounced rating save is stopped and replaced by a direct save, so a rating made less
      // than 500 ms ago is still written.
      _ratingSave?.Stop();
      // 평점이 중간 저장 간격 안에 묻히지 않도록 디스크에 남긴다.
      _state?.Save();
      _state = null;
      _relayout?.Stop();
   }

   /// <summary>
   /// Same test as the two-argument overload, measured against the current SaveFolder.
   /// </summary>
   private static bool InHiddenFolder(string path)
   {
      return InHiddenFolder(SaveFolder, path);
   }

   /// <summary><paramref name="path"/> 가 <paramref name="root"/> 아래의 점으로 시작하는 폴더 안에 있는지.</summary>
   private static bool InHiddenFolder(string root, string path)
   {
      // Example: root C:\S and path C:\S\.trash\a.png give parts [".trash", "a.png"]. The last
      // part, the file name, is skipped, so only ".trash" is tested and the result is true. A path
      // outside the root starts with "..", which is excluded.
      var rel = Path.GetRelativePath(root, path);
      var parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      for (var i = 0; i < parts.Length - 1; i++)
      {
         if (parts[i].StartsWith('.') && parts[i] != "..")
         {
            return true;
         }
      }
      return false;
   }

   /// <summary>숨김 폴더 속 변경과 점으로 시작하는 파일의 변경은 걸러낸다. "*" 는 전체 변경이므로 지나간다.</summary>
   private static bool HiddenChange(string root, string path)
   {
      // "*" means the whole folder changed, so it is never filtered out. Otherwise a hidden folder
      // or a file name starting with a dot is filtered out.
      return path != "*" && (InHiddenFolder(root, path) || Path.GetFileName(path).StartsWith('.'));
   }

   /// <summary>점으로 시작하거나 숨김·시스템 속성이 있는 폴더.</summary>
   private static bool IsHiddenFolder(DirectoryInfo dir)
   {
      return dir.Name.StartsWith('.') || (dir.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
   }

   /// <summary>같은 파일은 같은 키를 내는데, 한 번 내면 길이·쓴 시각이 같은 동안 기억해 둔 것을 돌려준다. 표 전체를 훑을 때마다 키 문자열을 새로 만들지 않는다.</summary>
   private string KeyOf(FileInfo file)
   {
      // The cached key is reused only while both length and write time match. Rewriting the file
      // changes one of them and forces a new key.
      var ticks = file.LastWriteTimeUtc.Ticks;
      if (_keys.TryGetValue(file.FullName, out var cached) && cached.size == file.Length && cached.ticks == ticks)
      {
         return cached.key;
      }
      var key = ThumbCache.Key(file.FullName, file.Length, file.LastWriteTimeUtc);
      _keys[file.FullName] = (file.Length, ticks, key);
      return key;
   }

   /// <summary>파일 하나의 카드를 만든다. 비율이 알려지면 다시 배치한다.</summary>
   private ShotItem NewItem(FileInfo file)
   {
      var key = KeyOf(file);
      var folder = _state?.RelativeOf(file.DirectoryName ?? "") ?? "";
      // With no state open the folder is "" and the rating is 0. The cached metadata may be null
      // for a file not yet probed.
      var item = new ShotItem(file, key, _loader, _cache?.Find(key), folder, _state?.Rating(file.FullName) ?? 0, OnRated);
      // Once a card learns its aspect ratio the layout is refreshed. Videos also schedule
      // playback.
      item.RatioKnown += _ =>
      {
         RelayoutSoon();
         if (item.IsVideo)
         {
            PlaySoon();
         }
      };
      return item;
   }

   private void OnRated(ShotItem item, int stars)
   {
      _state?.SetRating(item.Path, stars);
      // The tree row for the same path, if any, redraws its stars. The save itself is debounced.
      _treeRows.FirstOrDefault(r => SamePath(r.FullPath, item.Path))?.Rerate();
      SaveStateSoon();
   }

   /// <summary>
   /// Every call restarts the 500 ms timer, so a burst of ratings is saved once, 500 ms after the
   /// last one.
   /// </summary>
   private void SaveStateSoon()
   {
      if (_ratingSave is null)
      {
         _ratingSave = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
         _ratingSave.Tick += (_, _) => FlushRatings();
      }
      _ratingSave.Stop();
      _ratingSave.Start();
   }

   /// <summary>
   /// It saves only while a save is pending, meaning the timer is running. Calling it with nothing
   /// pending does nothing.
   /// </summary>
   private void FlushRatings()
   {
      var timer = _ratingSave;
      if (timer is not { IsEnabled: true })
      {
         return;
      }
      timer.Stop();
      _state?.Save();
   }

   /// <summary>
   /// Outside the library view nothing is arranged. The timer is not restarted while running, so
   /// the arrange happens 100 ms after the first request in a burst.
   /// </summary>
   private void RelayoutSoon()
   {
      if (_view.Mode != ShotViewMode.Library)
      {
         return;
      }
      if (_relayout is null)
      {
         _relayout = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
         _relayout.Tick += (_, _) =>
         {
            _relayout.Stop();
            (_panel ??= FindPanel(Gallery))?.InvalidateArrange();
         };
      }
      if (!_relayout.IsEnabled)
      {
         _relayout.Start();
      }
   }

   /// <summary>아직 재지 않은 PNG 의 크기를 백그라운드에서 재어 캐시에 적는다.</summary>
   private void ProbeUnknown()
   {
      // Any earlier probe is cancelled. The file and key list is built here on the calling thread,
      // so the task reads only its own copy and never touches _keys.
      _probe?.Cancel();
      var cache = _cache;
      if (cache is null)
      {
         return;
      }
      var files = _files.Select(f => (path: f.FullName, key: KeyOf(f))).ToList();
      // The token is captured locally, so this task checks its own cancellation and not that of a
      // later probe.
      var cancel = _probe = new CancellationTokenSource();
      Task.Run(() =>
      {
         try
         {
            var probed = 0;
            foreach (var (path, key) in files)
            {
               if (cancel.IsCancellationRequested)
               {
                  return;
               }
               // Files already measured and videos are skipped. Only PNGs are measured here.
               if (cache.Probed(key) || IsVideoPath(path))
               {
                  continue;
               }
               var probe = ShotFile.ProbePng(path);
               cache.Note(key, new ThumbCache.Meta(probe.Width, probe.Height, probe.Edited));
               probed++;
            }
            if (cancel.IsCancellationRequested)
            {
               return;
            }
            // The UI is told only when something new was measured. Cancellation is checked again
            // on the dispatcher because a newer probe or a close may have come in between.
            if (probed > 0)
            {
               Dispatcher.BeginInvoke(() =>
               {
                  if (!cancel.IsCancellationRequested)
                  {
                     ProbeDone();
                  }
               }, DispatcherPriority.Background);
            }
         }
         catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
         {
            CrashGuard.Log("shot-probe", ex);
         }
      }, cancel.Token);
   }

   /// <summary>잰 크기를 카드에 반영하고, 비율로 정렬하거나 묶는 중이면 다시 보여 준다.</summary>
   private void ProbeDone()
   {
      var cache = _cache;
      if (cache is null)
      {
         return;
      }
      // Every card whose key now has metadata takes the measured size.
      foreach (var item in _items)
      {
         var found = cache.Find(item.Key);
         if (found.HasValue)
         {
            item.Apply(found.Value);
         }
      }
      // Only sorting by ratio or grouping by aspect depends on the sizes, so only those views are
      // rebuilt.
      if (_view.Sort is ShotSortKey.Ratio or ShotSortKey.AspectGroup)
      {
         ShowPlace(null);
      }
   }

   /// <summary>감시가 보내오는 변경을 300 ms 동안 모아 한 번에 적용한다. 알림이 이어져도 <see cref="TouchMaxWait"/> 보다 오래 미루지 않는다.</summary>
   private void Touch(string path)
   {
      if (_watch is null)
      {
         return; // 감시가 꺼진 동안의 알림은 받지 않는다.
      }
      // The path is recorded even when the timer is not postponed below, so it is still applied on
      // the next tick.
      _touched.Add(path);
      if (_touchTimer is null)
      {
         _touchTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(300) };
         _touchTimer.Tick += (_, _) => { ApplyTouched(); };
      }
      // 처음 예약한 때부터 TouchMaxWait 가 지나면 새 알림이 와도 더 미루지 않는다.
      if (!_touchTimer.IsEnabled)
      {
         _touchSince = DateTime.UtcNow;
      }
      else if (DateTime.UtcNow - _touchSince > TouchMaxWait)
      {
         return;
      }
      _touchTimer.Stop();
      _touchTimer.Start();
   }

   private void ApplyTouched()
   {
      _touchTimer?.Stop();
      // The batch is copied and cleared first, so notifications that arrive while it is applied
      // start a new batch.
      var paths = _touched.ToList();
      _touched.Clear();
      if (_watch is null)
      {
         return;
      }
      // 방금 더한 파일이 보낸 알림은 건너뛴다.
      paths.RemoveAll(JustAdded);
      if (paths.Count == 0)
      {
         return;
      }
      // A full reload happens for a batch larger than RefreshMany, for "*", or for an unlisted
      // path whose folder appeared or vanished compared with the last scan.
      if (paths.Count > RefreshMany || paths.Any(p => p == "*" || (!IsListed(p) && FolderChanged(p))))
      {
         ReloadSoon();
         return;
      }
      // Only listed paths are patched. Other unlisted paths are ignored.
      Refresh(paths.Where(IsListed).ToList());
   }

   /// <summary>카드가 어긋났다는 신호를 한 번씩 모아 검사한다. 검사가 도는 동안 또 오면 곧장 검사하지 않고, 검사가 끝난 다음에 한 번 더 준다.</summary>
   private void ReloadSoon()
   {
      // While a scan is running, the request is only noted. ScanFinished replays it.
      if (_scanPending)
      {
         _reloadAgain = true;
         return;
      }
      // Example: the last scan ended at 10:00:00.0, ReloadGap is 2 s and it is now 10:00:00.5. The
      // wait is 1.5 s, so the timer is used instead of reloading at once.
      var wait = _lastScanDone + ReloadGap - DateTime.UtcNow;
      if (wait <= TimeSpan.Zero)
      {
         _reloadTimer?.Stop();
         Reload(null);
         return;
      }
      if (_reloadTimer is null)
      {
         _reloadTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
         _reloadTimer.Tick += (_, _) =>
         {
            _reloadTimer.Stop();
            // On the tick the decision is made again, since a scan may have started or finished
            // meanwhile.
            ReloadSoon();
         };
      }
      // A timer that is already running keeps its interval, so repeated requests do not push the
      // reload later.
      if (_reloadTimer.IsEnabled)
      {
         return;
      }
      _reloadTimer.Interval = wait;
      _reloadTimer.Start();
   }

   private void ScanFinished()
   {
      // This time starts the ReloadGap. Files taken during the scan are added before a pending
      // reload is replayed.
      _lastScanDone = DateTime.UtcNow;
      if (_takenDuringScan.Count > 0)
      {
         var taken = _takenDuringScan.ToArray();
         _takenDuringScan.Clear();
         AddTaken(taken);
      }
      if (!_reloadAgain)
      {
         return;
      }
      _reloadAgain = false;
      ReloadSoon();
   }

   /// <summary>방금 더한 파일의 길이·쓴 시각을 잠시 기억해, 그 파일이 보낸 알림을 건너뛰게 한다.</summary>
   private void NoteAdded(string[] paths)
   {
      var now = DateTime.UtcNow;
      // Expired entries are pruned on every call, so the map holds only files added within
      // AddedQuiet.
      foreach (var gone in _added.Where(a => a.Value.till < now).Select(a => a.Key).ToList())
      {
         _added.Remove(gone);
      }
      foreach (var p in paths)
      {
         var info = new FileInfo(p);
         if (info.Exists)
         {
            _added[p] = (info.Length, info.LastWriteTimeUtc.Ticks, now + AddedQuiet);
         }
      }
   }

   /// <summary>
   /// A notification is skipped only while the file is within its quiet period and unchanged. A
   /// later write changes its length or time and passes through.
   /// </summary>
   private bool JustAdded(string path)
   {
      if (!_added.TryGetValue(path, out var seen))
      {
         return false;
      }
      if (seen.till < DateTime.UtcNow)
      {
         _added.Remove(path);
         return false;
      }
      var info = new FileInfo(path);
      return info.Exists && info.Length == seen.size && info.LastWriteTimeUtc.Ticks == seen.ticks;
   }

   /// <summary>폴더가 생기거나 사라져 훑어 둔 폴더 목록과 어긋나는지.</summary>
   private bool FolderChanged(string path)
   {
      // True when a folder exists that the scan does not know (created), or the scan knows one
      // that no longer exists (deleted). For a plain file both sides are false.
      var rel = _state?.RelativeOf(path);
      var known = rel is not null && _scan?.Find(rel) is not null;
      return Directory.Exists(path) != known;
   }

   /// <summary>바뀐 파일의 카드만 빼고 다시 넣는다. 선택은 경로로 되살린다.</summary>
   private void Refresh(IReadOnlyCollection<string> paths, string? select = null)
   {
      if (paths.Count == 0)
      {
         return;
      }
      if (_scanPending)
      {
         _touchedWhileScanning.UnionWith(paths);
      }
      // The library is opened or reopened here, so caches match the current SaveFolder before
      // cards are built.
      OpenLibrary();
      var place = CurrentPlace;
      // Cards are recreated below, so the selection is remembered by path and not by object.
      var selected = Gallery.SelectedItems.OfType<ShotItem>().Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
      // The trailing separator keeps C:\Shots2\a.png from counting as inside C:\Shots.
      var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(SaveFolder)) + Path.DirectorySeparatorChar;
      var boardsChanged = false;
      var count = 0;
      FileInfo? newFile = null;
      foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
      {
         count++;
         // Every existing entry for the path is removed first. removed == 0 later marks the file
         // as new.
         var removed = _files.RemoveAll(f => string.Equals(f.FullName, path, StringComparison.OrdinalIgnoreCase));
         if (removed > 0)
         {
            CountFile(path, -removed);
         }
         if (ShotBoards.IsBoardFile(path))
         {
            _boardFiles.RemoveAll(f => string.Equals(f.FullName, path, StringComparison.OrdinalIgnoreCase));
            boardsChanged = true;
         }
         for (var i = _items.Count - 1; i >= 0; i--)
         {
            if (string.Equals(_items[i].Path, path, StringComparison.OrdinalIgnoreCase))
            {
               _byKey.Remove(_items[i].Key);
               _items.RemoveAt(i);
            }
         }
         var file = new FileInfo(path);
         // Deleted, unlisted, hidden or outside files stop here after removal, which is how a
         // deletion is applied.
         if (!file.Exists || !IsListed(path) || InHiddenFolder(path) || !file.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
         {
            continue;
         }
         if (ShotBoards.IsBoardFile(path))
         {
            _boardFiles.Add(file);
         }
         // Board files are kept even when they are not images, but only images become files and
         // cards.
         if (!IsImagePath(path))
         {
            continue;
         }
         _files.Add(file);
         CountFile(path, 1);
         if (removed == 0)
         {
            newFile = file;
         }
         var key = KeyOf(file);
         var cache = _cache;
         // A single new PNG is measured synchronously, so its card starts with a known size.
         if (cache is not null && !cache.Probed(key) && !IsVideoPath(path))
         {
            var probe = ShotFile.ProbePng(path);
            cache.Note(key, new ThumbCache.Meta(probe.Width, probe.Height, probe.Edited));
         }
         if ((place is null || place.Filter(file)) && Passes(file))
         {
            var item = NewItem(file);
            var at = 0;
            // Linear insertion after every item that compares less than or equal keeps equal items
            // in arrival order.
            while (at < _items.Count && Comparer(_items[at], item) <= 0)
            {
               at++;
            }
            _items.Insert(at, item);
            _byKey[item.Key] = item;
         }
      }
      if (boardsChanged)
      {
         _boardFiles = ShotBoards.Boards(_boardFiles).ToList();
      }
      // The tree is rebuilt unless exactly one path was processed, it was a new file, and
      // InsertTreeRow placed it.
      if (_scan is not null && (count != 1 || newFile is null || !InsertTreeRow(newFile)))
      {
         BuildTree();
      }
      BuildPlaces();
      if (select is not null)
      {
         var target = _items.FirstOrDefault(i => string.Equals(i.Path, select, StringComparison.OrdinalIgnoreCase));
         if (target is not null)
         {
            Gallery.SelectedItem = target;
            Gallery.ScrollIntoView(target);
         }
      }
      else
      {
         // The old selection is restored onto the new cards, adding only paths not already
         // selected. The flags are cleared in finally even if adding fails.
         _syncingGallery = true;
         try
         {
            _bulkSelecting = true;
            var already = Gallery.SelectedItems.OfType<ShotItem>().ToHashSet();
            foreach (var item in _items)
            {
               if (selected.Contains(item.Path) && !already.Contains(item))
               {
                  Gallery.SelectedItems.Add(item);
               }
            }
         }
         finally
         {
            _syncingGallery = _bulkSelecting = false;
         }
      }
      ShowCount();
   }

   /// <summary>라이브러리 보기에서 화살표·Home·End·Page 키로 카드 사이를 옮긴다. Shift 를 누르면 기준 카드부터 범위로 고른다.</summary>
   private void OnGalleryKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
   {
      if (_view.Mode != ShotViewMode.Library)
      {
         return;
      }
      var modifiers = Keyboard.Modifiers;
      // Only plain keys and Shift are handled. Ctrl and Alt combinations, and an empty library,
      // are left to the list box.
      if (_items.Count == 0 || modifiers is not (ModifierKeys.None or ModifierKeys.Shift))
      {
         return;
      }
      var panel = _panel ??= FindPanel(Gallery);
      // The focused card wins over SelectedIndex. Both can give -1 when nothing is current.
      var current = Keyboard.FocusedElement is ListBoxItem { DataContext: ShotItem focused }
         ? _items.IndexOf(focused)
         : Gallery.SelectedIndex;
      var last = _items.Count - 1;
      var layout = panel?.Layout;
      int? target;
      // The masonry layout is used only when it has one entry per card. Otherwise plain grid
      // arithmetic is used.
      if (layout is not null && layout.Count == _items.Count)
      {
         var from = Math.Max(0, current);
         target = e.Key switch
         {
            Key.Left => from - 1,
            Key.Right => current < 0 ? 0 : from + 1,
            Key.Up => layout.Step(from, 0, -1),
            Key.Down => layout.Step(from, 0, 1),
            Key.Home => 0,
            Key.End => last,
            Key.PageUp or Key.PageDown => Page(layout, from, e.Key == Key.PageDown ? 1 : -1, panel!.ViewportHeight),
            _ => null,
         };
      }
      else
      {
         var columns = Math.Max(1, panel?.Columns ?? 1);
         var rowHeight = panel?.CellSize is { IsEmpty: false } cell ? cell.Height : 1d;
         // Example: a 600-pixel viewport and 200-pixel rows give 3 rows, so a page is 12 cards
         // with 4 columns.
         var pageStep = columns * Math.Max(1, (int)((panel?.ViewportHeight ?? 0d) / rowHeight));
         target = e.Key switch
         {
            Key.Left => current - 1,
            Key.Right => current + 1,
            Key.Up => current - columns >= 0 ? current - columns : current,
            Key.Down => current + columns <= last ? current + columns : current / columns < last / columns ? last : current,
            Key.Home => 0,
            Key.End => last,
            Key.PageUp => current - pageStep,
            Key.PageDown => current + pageStep,
            _ => null,
         };
      }
      if (target is not int next)
      {
         return;
      }
      e.Handled = true;
      // With nothing current, any key selects the first card. Otherwise the target is clamped to
      // the card range.
      next = current < 0 ? 0 : Math.Clamp(next, 0, last);
      if (Keyboard.Modifiers == ModifierKeys.Shift)
      {
         // An anchor out of range, for example after cards were removed, falls back to the current
         // card.
         var anchor = _anchor >= 0 && _anchor <= last ? _anchor : Math.Max(0, current);
         _bulkSelecting = true;
         Gallery.SelectedItems.Clear();
         for (var i = Math.Min(anchor, next); i <= Math.Max(anchor, next); i++)
         {
            Gallery.SelectedItems.Add(_items[i]);
         }
         _bulkSelecting = false;
         ShowSelectionCount();
         _anchor = anchor;
      }
      else
      {
         Gallery.SelectedItem = _items[next];
      }
      Gallery.ScrollIntoView(_items[next]);
      // Focus is moved at Loaded priority, after ScrollIntoView has had a chance to create the
      // container.
      Dispatcher.BeginInvoke(() => (Gallery.ItemContainerGenerator.ContainerFromIndex(next) as ListBoxItem)?.Focus(), DispatcherPriority.Loaded);
   }

   /// <summary>벽돌 배치에서 화면 높이만큼 떨어진 카드까지 한 칸씩 옮긴다. 더 갈 곳이 없으면 거기서 멈춘다.</summary>
   private static int Page(MasonryLayout masonry, int from, int direction, double viewport)
   {
      // It steps one card at a time until the vertical distance from the start reaches the
      // viewport height, at least 1. An edge stops it where Step returns the same index.
      var top = masonry[from].Top;
      var at = from;
      do
      {
         var step = masonry.Step(at, 0, direction);
         if (step == at)
         {
            return at;
         }
         at = step;
      }
      while (Math.Abs(masonry[at].Top - top) < Math.Max(1d, viewport));
      return at;
   }

   private static ThumbPanel? FindPanel(System.Windows.DependencyObject root)
   {
      return VisualFind.Child<ThumbPanel>(root);
   }

   /// <summary>
   /// The prompt is posted at ApplicationIdle, so it appears after the window has finished loading
   /// work.
   /// </summary>
   private void QueueRecoveryOffer()
   {
      if (_recoveryAsked)
      {
         return;
      }
      Dispatcher.BeginInvoke(new Action(AskRecovery), DispatcherPriority.ApplicationIdle);
   }

   /// <summary>비상 저장본이 남았는지 한 번만 묻는다.</summary>
   private void AskRecovery()
   {
      // Checked again because several offers may have been queued before the first one ran.
      if (_recoveryAsked)
      {
         return;
      }
      // The flag is set before asking, so a failure is logged and shown once and the question is
      // not repeated.
      _recoveryAsked = true;
      try
      {
         OfferRecovery();
      }
      catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
      {
         CrashGuard.Log("shot-recover", ex);
         StatusText.Text = "비상 저장본을 확인하지 못했습니다 · " + FileErrors.Describe(ex);
      }
   }
}
