using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace EVRARO;

/// <summary>라이브러리 — 저장 폴더 훑기, 보여 줄 자리(place), 갤러리 칸 채우기.</summary>
public partial class ShotWindow
{
    /// <summary>지금 갤러리가 보이는 자리 — 여럿 고른 줄, 고른 자리, 보던 폴더, 아니면 저장 폴더 전체.</summary>
    private ShotPlace? CurrentPlace => _chosenPlace ?? Places.SelectedItem as ShotPlace
        ?? (_scan is { } scan ? PlaceFor(_shownFolder is { } shown ? scan.Find(shown) ?? scan.Tree : scan.Tree) : null);

    /// <summary>갤러리 칸이 되는 파일 — 그림, 영상, 캔버스.</summary>
    private static bool IsImagePath(string? path) => Extensions.Contains(Path.GetExtension(path ?? "").ToLowerInvariant()) || IsVideoPath(path ?? "") || ShotBoards.IsBoardFile(path);

    /// <summary>라이브러리에 드는 파일 — 그림, 영상, 캔버스.</summary>
    private bool IsListed(string path) => IsImagePath(path) || ShotBoards.IsBoardFile(path);

    /// <summary>
    /// 저장 폴더를 UI 밖에서 다시 훑고 트리·자리·갤러리를 새로 채운다. select 가 있으면 그 파일을 고르고, status 가 있으면 끝에 적는다.
    /// 훑는 사이에 다시 부르면 앞의 것은 버린다.
    /// </summary>
    private async void Reload(string? select = null, string? status = null)
    {
        // OpenLibrary runs first, so a changed save folder resets the cache and state before the
        // scan.
        OpenLibrary();
        var root = Path.GetFullPath(SaveFolder);
        // A newer Reload or a CloseLibrary bumps the generation and cancels the token. This call
        // then drops its result.
        var generation = ++_reloadGeneration;
        _scanCancel?.Cancel();
        var cancel = _scanCancel = new CancellationTokenSource();
        _scanPending = true;
        // Holds the status text from before the scan. A different text afterwards is a notice
        // written in the meantime.
        var said = StatusText.Text;
        LibraryScan scan;
        try
        {
            // With InlineWork the scan runs on the calling thread.
            scan = InlineWork ? LibraryScan.Run(root, IsListed, cancel.Token)
                : await Task.Run(() => LibraryScan.Run(root, IsListed, cancel.Token), cancel.Token);
        }
        catch (OperationCanceledException) { return; }
        if (generation != _reloadGeneration) return;
        // Cleared before the Refresh below, which would otherwise queue its paths straight back
        // into _touchedWhileScanning.
        _scanPending = false;
        var note = status ?? (StatusText.Text != said && StatusText.Text != _counted ? StatusText.Text : null); // 훑는 사이 적힌 알림은 칸 수로 덮지 않는다
        _scan = scan;
        _files = scan.Files.Where(f => IsImagePath(f.FullName)).ToList();
        _boardFiles = ShotBoards.Boards(scan.Files.Where(f => ShotBoards.IsBoardFile(f.FullName))).ToList();
        BuildTree();
        BuildPlaces();
        ShowPlace(select);
        if (_startView) { _startView = false; if (_session == null && _opensWaiting == 0) OpenStartView(); }
        ProbeUnknown();
        // Paths touched during the scan are applied on top of its result, which may predate them.
        if (_touchedWhileScanning.Count > 0)
        {
            var touched = _touchedWhileScanning.ToList();
            _touchedWhileScanning.Clear();
            Refresh(touched.Where(IsListed).ToList());
        }
        if (!Directory.Exists(root) && ShotHost.Common.Prefs.ShotDirectory is not null) OfferMissingRoot(); // 정해 둔 폴더는 정할 때 만들어졌다 · 기본 폴더는 첫 캡처 전엔 아직 없을 뿐이다
        else if (note is not null) StatusText.Text = note;
        // Runs last, so shots taken during the scan and a queued reload work against the new
        // lists.
        ScanFinished();
    }

    /// <summary>
    /// 지금 자리의 파일을 보기 설정(종류·별점·검색)으로 걸러 정렬해 갤러리에 채운다 — 만들어 둔 칸은 다시 쓰고, 고름은 경로로 되살린다.
    /// file 이 있으면 그 파일을 고르고 보인다.
    /// </summary>
    private void ShowPlace(string? file)
    {
        Gallery.ItemsSource ??= _items;
        var place = CurrentPlace;
        var selected = Gallery.SelectedItems.OfType<ShotItem>().Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = _files
            .Where(f => (place is null || place.Filter(f)) && Passes(f))
            .Select(f => _byKey.TryGetValue(KeyOf(f), out var known) ? known : NewItem(f))
            .ToList();
        items.Sort(Comparer);
        _byKey.Clear();
        foreach (var item in items) _byKey[item.Key] = item;
        // Both flags stay up while the list is refilled, so the selection handlers ignore the
        // intermediate changes.
        _syncingGallery = _bulkSelecting = true;
        try
        {
            _items.Clear();
            foreach (var item in items) _items.Add(item);
            foreach (var item in items.Where(i => selected.Contains(i.Path))) Gallery.SelectedItems.Add(item);
        }
        finally { _syncingGallery = _bulkSelecting = false; }
        if (file is not null && items.FirstOrDefault(i => SamePath(i.Path, file)) is { } target)
        {
            Gallery.SelectedItem = target;
            Gallery.ScrollIntoView(target);
        }
        PlaySoon();
        ShowCount();
    }

    /// <summary>자리 목록 — 저장 폴더 전체와 그 바로 아래 폴더들. 고른 자리는 키로 지킨다.</summary>
    private void BuildPlaces()
    {
        var key = (Places.SelectedItem as ShotPlace)?.Key;
        List<ShotPlace> places = _scan is { } scan ? [PlaceFor(scan.Tree), .. scan.Tree.Children.Select(PlaceFor)] : [];
        _choosingPlace = true;
        Places.ItemsSource = places;
        // The previous choice is kept by key. It becomes null when that place is gone.
        Places.SelectedItem = places.FirstOrDefault(p => p.Key == key);
        _choosingPlace = false;
    }

    /// <summary>갤러리의 칸 하나를 고른다 — extend 면 고른 것에 더한다.</summary>
    private void Pick(object item, bool extend)
    {
        if (!extend) Gallery.SelectedItem = item;
        else if (!Gallery.SelectedItems.Contains(item)) Gallery.SelectedItems.Add(item);
        (Gallery.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem)?.Focus();
    }

    /// <summary>상태 줄에 지금 자리와 칸 수를 적는다.</summary>
    private void ShowCount()
        => StatusText.Text = _counted = (CurrentPlace?.Label is { Length: > 0 } label ? label + " · " : "") + $"{_items.Count}장";

    /// <summary>
    /// The last count text written, so Reload can tell its own count from a notice that arrived
    /// during a scan.
    /// </summary>
    private string? _counted;

    /// <summary>여럿 골랐으면 고른 수를, 아니면 칸 수를 적는다.</summary>
    private void ShowSelectionCount()
    {
        if (Gallery.SelectedItems.Count > 1) StatusText.Text = $"{Gallery.SelectedItems.Count}장 고름 · 모두 {_items.Count}장";
        else ShowCount();
    }

    /// <summary>목록 트리 줄이 보일 별점.</summary>
    internal int LibraryRating(string path) => _state?.Rating(path) ?? 0;

    /// <summary>목록 트리의 파일 줄을 연다.</summary>
    internal void ActivateRow(FolderRowItem row) => OpenRow(row);
}
