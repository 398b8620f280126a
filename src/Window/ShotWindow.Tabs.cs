/*
 * Lines up inspector icons on a shared vertical centre 25 px in from the card's right edge, and
 * handles the list and tree scrub toggles and the send-to lists. It also runs document tabs: chips
 * in a strip for docked tabs plus floating panes. One live editor element, LiveDoc, is moved into
 * whichever host shows the active tab. Every other tab shows a cached bitmap that is rendered from
 * its scene or snapped from the live view. _activeTab, _dockedTab, _floats and _loose are shared
 * by these methods. KeepTabPicture saves the active tab's view centre and zoom, and RestoreTabView
 * puts them back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow
{
	void AlignRightEdge()
	{
		// Right replaces only the right side of a Thickness, keeping the other three as set in
		// markup.
		CaptureBar.Padding = Right(CaptureBar.Padding, 8);
		StatusRow.Margin = Right(StatusRow.Margin, 8);
		InspectorBody.Margin = Right(InspectorBody.Margin, 0);
		double border = ColorCard.BorderThickness.Right;
		Border[] heads = [ColorCardHead, PropertiesCardHead, LayersCardHead];
		// Card headers get the padding that puts their icons at the ColorDockToggle centre line.
		foreach (var head in heads) head.Padding = Right(head.Padding, ToGlyph(ColorDockToggle, border));
		LayersFooter.Padding = Right(LayersFooter.Padding, ToGlyph(LayerDeleteButton, border));
		InspectorHeader.Margin = InspectorHeaderMargin(_inspectorOpen);
		AlignHueBar();

		AlignInspectorScrolls();
		// The viewport width changes when a vertical scroll bar appears or disappears, and that
		// shifts content, so alignment is recomputed then.
		PropertiesScroll.ScrollChanged += (_, e) => { if (e.ViewportWidthChange != 0) AlignInspectorScrolls(); };
		LayersScroll.ScrollChanged += (_, e) => { if (e.ViewportWidthChange != 0) AlignInspectorScrolls(); };
	}

	/// <summary>
	/// 25 minus half the arrow width: a 10 px arrow gives 20.
	/// </summary>
	double InnerEdge => 25 - ColorDockArrow.Width / 2;

	void AlignInspectorScrolls()
	{
		double border = ColorCard.BorderThickness.Right;
		// Removing the border and any visible scroll bar width keeps the content edge fixed
		// whether or not the bar shows. Max clamps the margin at 0.
		PropertiesStack.Margin = Right(PropertiesStack.Margin, Math.Max(0, InnerEdge - border - BarWidth(PropertiesScroll)));
		LayersBody.Margin = Right(LayersBody.Margin, GlyphPad(ToggleWidth, border + BarWidth(LayersScroll) - 4 + 2));
	}

	/// <summary>
	/// The scroll bar width is the gap between the control's width and its viewport, counted only
	/// while the bar is visible.
	/// </summary>
	static double BarWidth(System.Windows.Controls.ScrollViewer scroll)
		=> scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? Math.Max(0, scroll.ActualWidth - scroll.ViewportWidth) : 0;

	void AlignHueBar()
	{
		var hue = _dockHueBar;
		// The hue bar may not exist yet, and this is then a no-op.
		if (hue == null) return;
		double fromCardEdge = ColorCard.BorderThickness.Right + ColorDockBody.Padding.Right;
		hue.Margin = Right(hue.Margin, GlyphPad(hue.Width, fromCardEdge));
	}

	// 탭의 여닫힘은 이 하나의 값으로만 적용된다. 열기는 X를, 닫기는 가운데를 비운다.
	Thickness InspectorHeaderMargin(bool open)
		=> open ? new Thickness(12, 0, ToGlyph(InspectorToggle, 0), 0) : new Thickness(6, 0, 6, 0);

	// 세로 중앙이 25px(중심 경로)와 만나는 아이콘의 좌우 여백.
	//
	// 왼쪽 여백은 카드 안쪽(12)에서 아이콘 중심(25)까지의 거리라 아이콘 크기와 무관하고, 오른쪽이
	// 읽는 폭만 바뀐다. 그래서 왼쪽을 기준으로 두고 오른쪽만 키우되, 기준과 폭을 같은 곳에서
	// 읽어 둘이 어긋나지 않게 한다 — 한쪽만 폭을 따르면 아이콘이 중심에서 벗어난다.
	static double ToGlyph(FrameworkElement icon, double fromEdge)
		=> GlyphPad(WidthOf(icon), fromEdge + icon.Margin.Right);

	/// <summary>
	/// An explicit Width is used as it stands. An auto-sized control is measured instead, and its
	/// margins are taken off because DesiredSize includes them.
	/// </summary>
	static double WidthOf(FrameworkElement icon)
	{
		if (!double.IsNaN(icon.Width)) return icon.Width;
		// 폭을 비워 크기를 내용에 맡긴 컨트롤은 측정해서 읽는다.
		icon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		return icon.DesiredSize.Width - icon.Margin.Left - icon.Margin.Right;
	}

	/// <summary>
	/// Left padding that centres a glyph at 25 px: width 16 from edge 4 gives 25 − 4 − 8 = 13. A
	/// glyph too wide to fit gives 0.
	/// </summary>
	static double GlyphPad(double width, double fromEdge)
		=> Math.Max(0, 25 - fromEdge - width / 2);

	static Thickness Right(Thickness t, double right)
		=> new(t.Left, t.Top, right, t.Bottom);

	/// <summary>
	/// The saved view text carries the scrub flag along with the view setting.
	/// </summary>
	string ViewText => ScrubSetting.With(_view.ToString(), _listScrub);
	string TreeViewText => ScrubSetting.With(_treeView.ToString(), _treeScrub);

	void ReadListScrub(string saved)
	{
		_listScrub = ScrubSetting.Read(saved);
		// The flag is stored and also pushed to ThumbScrub under the list key, so thumbnails
		// follow the saved choice.
		ThumbScrub.SetOn("axi-list", _listScrub);
	}

	void ReadTreeScrub(string saved)
	{
		_treeScrub = ScrubSetting.Read(saved);
		ThumbScrub.SetOn("axi-tree", _treeScrub);
	}

	void OnViewScrubCheck(object sender, RoutedEventArgs e)
	{
		// Does nothing while _syncingView is set, so checkbox changes made from code are not saved
		// back.
		if (_syncingView) return;
		_listScrub = ViewScrub.IsChecked == true;
		ThumbScrub.SetOn("axi-list", _listScrub);
		// Only the list toggle calls PickPlaying; the tree toggle just saves.
		PickPlaying();
		SaveViewSoon();
	}

	void OnTreeScrubCheck(object sender, RoutedEventArgs e)
	{
		if (_syncingTreeView) return;
		_treeScrub = TreeScrub.IsChecked == true;
		ThumbScrub.SetOn("axi-tree", _treeScrub);
		SaveTreeViewSoon();
	}

	/// <summary>
	/// True only when list scrub is on, the view is Gallery and the item has a scrub path.
	/// </summary>
	bool ScrubsFirst(ShotItem item)
		=> _listScrub && _view.Mode == ShotViewMode.Gallery && item.ScrubPath != null;

	void HookSend()
	{
		// Each pane is registered with the function that lists its selected paths.
		_send = new SendPanes(Launcher)
			.Watch(this)
			.Add(FolderTree, TreeSendPaths)
			.Add(Gallery, GallerySendPaths);
		Launcher.Notice += (_, text) => StatusText.Text = text;
	}

	/// <summary>
	/// Root rows are excluded, and the paths follow the tree's display order, not the order of
	/// selection.
	/// </summary>
	List<string> TreeSendPaths()
		=> FolderTree.Items.OfType<FolderRowItem>().Where(r => !r.IsRoot && FolderTree.SelectedItems.Contains(r)).Select(r => r.FullPath).ToList();

	List<string> GallerySendPaths()
	{
		// Items are matched by identity, and the result follows the gallery's display order.
		var selected = new HashSet<object>(Gallery.SelectedItems.Cast<object>(), ReferenceEqualityComparer.Instance);
		return Gallery.Items.OfType<ShotItem>().Where(selected.Contains).Select(i => i.Path).ToList();
	}

	// 컨텍스트 메뉴의 한 줄. 보낼 곳이 없으면 아예 보이지 않는다.
	void AddSendLine(ContextMenu menu, IReadOnlyList<string> paths)
	{
		// With no paths not even the separator is added, so the menu stays unchanged.
		if (paths.Count == 0) return;
		menu.Items.Add(new Separator());
		menu.Items.Add(Launcher.SendMenu(paths));
	}

	// 이웃 앱이 보낸 그림을 받아 연다.
	internal void ReceiveSent(IReadOnlyList<string> paths)
	{
		// Before the window has loaded, the call is deferred to Loaded. The handler removes
		// itself, so it runs once.
		if (!IsLoaded)
		{
			RoutedEventHandler once = null;
			once = (_, _) =>
			{
				Loaded -= once;
				ReceiveSent(paths);
			};
			Loaded += once;
			return;
		}
		// A single path opens straight in the editor. Zero, several or null paths go to the start
		// board, and the images are added at Loaded priority, after the board is laid out.
		if (paths != null && paths.Count == 1)
		{
			OpenFromTool(paths[0]);
			return;
		}
		CloseEditor();
		OpenStartBoard();
		Dispatcher.BeginInvoke(new Action(() => { foreach (var sent in paths ?? []) AddImage(sent); EditorChanged("추가했어요"); }), System.Windows.Threading.DispatcherPriority.Loaded);
	}

	static Brush Frozen(byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
		brush.Freeze();
		return brush;
	}

	// ── 탭 ────────────────────────────────────────────

	void BuildDocTabs()
	{
		// The tab strip and the drop band share the same drag handlers, so both accept tab drops.
		foreach (FrameworkElement target in new System.Windows.FrameworkElement[] { DocTabBar, TabDropBand })
		{
			target.DragEnter += OnTabBarDragOver;
			target.DragOver += OnTabBarDragOver;
			target.DragLeave += (_, _) => SetDockHint(false);
			target.Drop += OnTabBarDrop;
		}
		// Delta is subtracted, so a wheel turn down (negative delta) scrolls the strip to the
		// right.
		DocTabBar.PreviewMouseWheel += (_, e) => { e.Handled = true; DocTabScroll.ScrollToHorizontalOffset(DocTabScroll.HorizontalOffset - e.Delta); };
		// Resizing the document area pulls every floating pane back inside it.
		DocArea.SizeChanged += (_, _) => { foreach (var tab in _floats) KeepFloatInside(tab.Float); };
		DocTabBar.MouseMove += OnTabBarMouseMove;
		DocTabBar.MouseLeftButtonUp += OnTabBarMouseUp;
		// Lost capture drops the recorded press, so a later move does not start a tab drag.
		DocTabBar.LostMouseCapture += (_, _) => _tabPress = null;
		DocArea.MouseLeftButtonDown += OnDocAreaPress;
		Editor.MouseMove += OnFloatDragMove;
		Editor.MouseLeftButtonUp += OnFloatDragUp;
		Editor.LostMouseCapture += (_, _) => EndFloatDrag();
	}

	/// <summary>
	/// The tab is found by session, and its image is set only if it has none. A tab that is not
	/// found leaves _activeTab null and returns null.
	/// </summary>
	DocTab PlaceTab(ShotSession session, BitmapSource image)
	{
		var tab = FindDoc(t => t.Session == session);
		if (tab != null)
		{
			if (tab.Image == null) tab.Image = image;
			if (tab.Float == null) _dockedTab = tab;
		}
		// A loose snapshot matters only while a floating tab is active, so it is cleared
		// otherwise.
		if (tab?.Float == null) _loose = null;
		_activeTab = tab;
		ShowLive(tab);
		RenderTabs();
		return tab;
	}

	void OnDocAreaPress(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		// Acts only when the active tab floats and the press hit the docked picture or the bare
		// area.
		if (_activeTab?.Float == null || (e.OriginalSource != DockedPicture && e.OriginalSource != DocArea)) return;
		e.Handled = true;
		(string path, BitmapSource fresh) loose;
		// A loose snapshot reopens its file in the editor. Without one, the press switches back to
		// the docked tab.
		if (_loose is { } value) loose = value;
		else
		{
			if (_dockedTab is { } docked) ShowTab(docked);
			return;
		}
		_editor?.CommitText();
		OpenEditorThen(loose.path, null, () => FollowDoc(loose.path));
	}

	void MoveLive(System.Windows.Controls.Panel host)
	{
		// A WPF element has one parent, so LiveDoc is taken from its old host before being added
		// to the new one.
		if (LiveDoc.Parent == host) return;
		(LiveDoc.Parent as System.Windows.Controls.Panel)?.Children.Remove(LiveDoc);
		// In DocArea it goes in at index 1, so the first child stays drawn beneath it.
		if (host == DocArea) host.Children.Insert(1, LiveDoc);
		else host.Children.Add(LiveDoc);
	}

	void ShowLive(DocTab tab)
	{
		MoveLive(tab?.Float is { } f ? f.Body : DocArea);
		PaintViews();
	}

	/// <summary>
	/// Docked tabs are searched before floating ones.
	/// </summary>
	DocTab FindDoc(Predicate<DocTab> match) => _tabs.Find(match) ?? _floats.Find(match);

	void AddTab(ShotSession session)
	{
		// Only the first document becomes a tab here; once a tab is active, this does nothing.
		if (_activeTab != null) return;
		var tab = new DocTab { Session = session, Image = Board.BaseImage };
		_tabs.Add(tab);
		_activeTab = _dockedTab = tab;
		PaintViews();
		RenderTabs();
		if (!session.Scene.IsBoard) ShowOriginalSize(tab);
	}

	/// <summary>
	/// Boards are fitted to the view, and images are centred on their frame at zoom 1.
	/// </summary>
	void ShowOriginalSize(DocTab tab)
	{
		if (tab.Session.Scene.IsBoard)
		{
			Editor.UpdateLayout();
			Board.FitToView();
			return;
		}
		tab.View = (tab.Session.Scene.Frame.Center, 1);
		RestoreTabView(tab);
	}

	void KeepTabPicture()
	{
		// Nothing is saved before the board has a size, since its centre would be meaningless.
		if (Board.ActualWidth <= 0) return;
		if (_activeTab is not { } tab)
		{
			// With no active tab, a loose snapshot is kept only when floating panes exist and the
			// session has a path.
			_loose = (_floats.Count > 0 && _session?.Path is { } path && SnapLive() is { } snap) ? (path, snap) : null;
			return;
		}
		// Stores the scene point under the board's centre with the zoom. The snapshot is taken
		// only when floating panes could show it.
		tab.View = (Board.ToScene(new Point(Board.ActualWidth / 2, Board.ActualHeight / 2)), Board.Zoom);
		tab.Picture = _floats.Count > 0 ? SnapLive() : null;
	}

	// 보이는 그림을 지금 창 그대로 찍는다.
	BitmapSource SnapLive()
	{
		// The size is in device-independent units and is scaled by DPI: 800×600 at 150% gives a
		// 1200×900 pixel bitmap.
		double w = LiveDoc.ActualWidth, h = LiveDoc.ActualHeight;
		if (w < 1 || h < 1) return null;
		var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
		var visual = new System.Windows.Media.DrawingVisual();
		// Drawing through a VisualBrush at the origin puts LiveDoc at 0,0 whatever its position in
		// the window.
		using (var dc = visual.RenderOpen()) dc.DrawRectangle(new System.Windows.Media.VisualBrush(LiveDoc), null, new Rect(0, 0, w, h));
		var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int) Math.Ceiling(w * dpi.DpiScaleX), (int) Math.Ceiling(h * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
		bitmap.Render(visual);
		bitmap.Freeze();
		return bitmap;
	}

	void RestoreTabView(DocTab tab)
	{
		// A tab with no stored view keeps the board as it is.
		if (tab.View is not (var center, var zoom)) return;
		// 서 있지 않은 컨트롤의 Viewbox에 줌을 침 — 출렁임이 보인다.
		Editor.UpdateLayout();
		// If layout still leaves the board at zero width, the view is applied at Loaded priority,
		// and only if the tab is still active by then.
		if (Board.ActualWidth > 0)
		{
			Board.ShowView(center, zoom);
			return;
		}
		Dispatcher.BeginInvoke(new Action(() => { if (_activeTab == tab) Board.ShowView(center, zoom); }), System.Windows.Threading.DispatcherPriority.Loaded);
	}

	static void ShowPicture(System.Windows.Controls.Image view, DocTab tab)
	{
		view.Source = PictureOf(tab);
		// Board previews are scaled to fit, and images are shown at their natural size.
		view.Stretch = tab.Session.Scene.IsBoard ? Stretch.Uniform : Stretch.None;
	}

	void PaintViews()
	{
		// The loose snapshot shows only while the active tab floats.
		var loose = _activeTab?.Float != null ? _loose : null;
		// The docked picture stands in for the docked tab while another tab is active.
		bool showDocked = loose == null && _activeTab != null && _dockedTab is { } docked && docked != _activeTab;
		if (showDocked) ShowPicture(DockedPicture, _dockedTab);
		else
		{
			DockedPicture.Source = loose?.image;
			DockedPicture.Stretch = Stretch.None;
		}
		DockedPicture.Visibility = showDocked || loose != null ? Visibility.Visible : Visibility.Collapsed;
		// Cached snapshots of docked tabs that are not shown are dropped; PictureOf rebuilds them
		// when they are needed.
		foreach (var tab in _tabs) if (tab != _dockedTab) tab.Picture = null;
		foreach (var tab in _floats)
		{
			var float_ = tab.Float;
			bool active = tab == _activeTab;
			if (active) float_.Picture.Source = null; // 살아 있는 캔버스와 겹쳐 그리지 않는다.
			else ShowPicture(float_.Picture, tab);
			float_.Picture.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
			float_.Root.BorderBrush = active ? FloatOn : FloatLine;
			float_.Title.Foreground = active ? TabTextOn : TabText;
			// The active float is raised above the others by giving it the next value of a counter
			// that only grows.
			if (active && Panel.GetZIndex(float_.Root) != _floatTop) Panel.SetZIndex(float_.Root, ++_floatTop);
		}
	}

	/// <summary>
	/// Built once and cached in Picture: a board preview for boards, a rendered scene for images.
	/// </summary>
	static BitmapSource PictureOf(DocTab tab)
		=> tab.Picture ??= tab.Session.Scene.IsBoard
			? ShotBoards.Preview(tab.Session.Scene)
			: ShotPainter.Render(tab.Session.Scene, tab.Image, null);

	/// <summary>
	/// Untitled sessions show the placeholder name, and unsaved changes add " *".
	/// </summary>
	static string TabName(DocTab tab)
		=> (tab.Session.Path is { } path ? System.IO.Path.GetFileName(path) : "새 캔버스") + (tab.Session.Dirty ? " *" : "");

	void RenderTabs()
	{
		// All chips are rebuilt, so every label reflects the current name and active state.
		DocTabs.Children.Clear();
		foreach (var tab in _tabs) DocTabs.Children.Add(TabChip(tab));
		// 활성 탭이 열 밖에 있으면, 보여 주는 것과 붙는 것이 어긋나 "지금 보는 문서"가 비어 보인다.
		var shown = DocTabs.Children.OfType<Border>().FirstOrDefault(c => c.Tag == _dockedTab);
		if (shown != null)
			Dispatcher.BeginInvoke(new Action(() => shown.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);
	}

	// 이름은 파일명이라 만드는 자리를 더 만들지 않는다 — 여닫기·이름 바꾸기가 모두 닿는다.
	void RefreshTabNames()
	{
		RenderTabs();
		foreach (var tab in _floats) tab.Float.Title.Text = TabName(tab);
	}

	// 경로를 모르면 새 캔버스다. 전체 경로는 툴팁으로만 눈에 둔다.
	UIElement TabChip(DocTab tab)
	{
		bool active = tab == _activeTab;
		var label = new System.Windows.Controls.TextBlock
		{
			Text = TabName(tab), FontSize = 11.5, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
			Foreground = active ? TabTextOn : TabText,
		};
		tab.Label = label;
		var row = new System.Windows.Controls.DockPanel { LastChildFill = true };
		var close = CloseButton(() => CloseTab(tab, true));
		System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
		row.Children.Add(close);
		row.Children.Add(label);
		var chip = new Border
		{
			Child = row, Padding = new Thickness(10, 0, 4, 0), Background = active ? TabOn : Brushes.Transparent,
			BorderBrush = TabLine, BorderThickness = new Thickness(0, 0, 1, 0), ToolTip = tab.Session.Path, Tag = tab,
		};
		// The press records the tab and point and captures the mouse, so the tab bar's move and up
		// handlers can tell a click from a drag.
		chip.MouseLeftButtonDown += (_, e) =>
		{
			e.Handled = true;
			_tabPress = (tab, e.GetPosition(DocTabBar));
			DocTabBar.CaptureMouse();
		};
		// 마우스 가운데 버튼으로도 닫는다(웹브라우저 관례).
		chip.MouseDown += (_, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) { e.Handled = true; CloseTab(tab, true); } };
		return chip;
	}

	Button CloseButton(Action click)
	{
		var icon = new System.Windows.Shapes.Path
		{
			Data = (Geometry) FindResource("Icon.Close"), Width = 9, Height = 9, Stretch = Stretch.Uniform,
			Stroke = (Brush) FindResource("EdIcon"), StrokeThickness = 1.3,
		};
		var button = new Button
		{
			Content = new Border { Child = icon, Background = Brushes.Transparent, Width = 20, Height = 20 },
			Padding = new Thickness(0), MinHeight = 0, MinWidth = 0, Margin = new Thickness(4, 0, 0, 0),
			Focusable = false, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "닫기", VerticalAlignment = VerticalAlignment.Center,
			Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)) },
		};
		icon.HorizontalAlignment = HorizontalAlignment.Center;
		icon.VerticalAlignment = VerticalAlignment.Center;
		button.Click += (_, _) => click();
		return button;
	}

	// 이름을 바꿀 경로가 정해지면 탭 줄이 따라간다.
	void SyncTabName()
	{
		// Only the active tab is updated, and text is written only when it differs.
		if (_activeTab is not { } tab) return;
		string name = TabName(tab);
		if (tab.Label is { } label && label.Text != name) label.Text = name;
		if (tab.Float is { } f && f.Title.Text != name) f.Title.Text = name;
	}

	void ShowTab(DocTab tab)
	{
		// Choosing the active tab is a no-op. Boards go through ShowBoard, while images attach
		// their session and then update the status and the folder tree.
		if (tab == _activeTab) return;
		_editor?.CommitText();
		if (tab.Session.Scene.IsBoard)
		{
			ShowBoard(tab.Session);
			return;
		}
		AttachSession(tab.Session, tab.Image);
		if (Board.BaseImage is { } img) StatusText.Text = EditorStatus(tab.Session, img);
		if (tab.Session.Path is { } path) FollowDoc(path);
	}

	// 탐색기가 펼치지 않은 하위 폴더의 그림이어도 트리를 그 폴더까지 펼친다.
	void FollowDoc(string path)
	{
		// Runs only when the file's folder lies under the current root, which RelativeOf reports.
		if (_state?.RelativeOf(System.IO.Path.GetDirectoryName(path) ?? "") is { } folder) FollowFolder(folder, path);
	}
}
