/*
 * Drives the screenshot editor's tool strip and its document opening. Grouped tool buttons show
 * the tool currently chosen for their group (_groupTool). Their menu opens from the corner
 * triangle, a right click or a held press, and SyncTools keeps the buttons' checked state in step
 * with the editor's tool. Opening runs through OpenEditorThen, which routes boards, videos and
 * already-open sessions, or else decodes off the window thread via LoadThen and LoadDoc. ShowDoc
 * then registers the session and AttachSession swaps it in. _openGeneration rises on every open,
 * attach and close, so a load that finishes after a newer request is dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Point = System.Windows.Point;

namespace EVRARO;

public partial class ShotWindow : Window
{
		private void LoadChipColors()
		{
			// A transparent saved color counts as unset. The foreground goes into both the board
			// and capture default sets, and the background only to the editor.
			var fore = EVRARO.Shot.ShotColor.TryParse(ShotHost.Shot.Pick("fore"), out var f) && !f.IsTransparent;
			var back = EVRARO.Shot.ShotColor.TryParse(ShotHost.Shot.Pick("back"), out var b) && !b.IsTransparent;
			if (fore) _boardDefaults = _boardDefaults with { Stroke = f };
			if (fore) _captureDefaults = _captureDefaults with { Stroke = f };
			if (back) _editor!.BackgroundColor = b;
		}

		/// <summary>
		/// Always copies the editor's foreground into both default sets and the chips. It saves the
		/// colors only when the editor is not sampling, and I/O or permission errors while saving
		/// are swallowed so the color change still stands.
		/// </summary>
		private void OnColorsChanged()
		{
			var ed = _editor!;
			var f = ed.ForegroundColor;
			_boardDefaults = _boardDefaults with { Stroke = f };
			_captureDefaults = _captureDefaults with { Stroke = f };
			SyncColorChips();
			if (ed.IsSampling) return;
			try
			{
				ShotHost.Shot.SetPick("fore", f.ToString());
				ShotHost.Shot.SetPick("back", ed.BackgroundColor.ToString());
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		// 도구 그림 + 칸의 오른쪽 아래 작은 삼각형(여러 도구의 칸 표시) + 길게 누르기.
		private RadioButton GroupRadio(EVRARO.Shot.ShotTool[] group)
		{
			var icon = new System.Windows.Shapes.Path
			{
				Style = (Style)FindResource("Icon"),
				Width = 15,
				Height = 15,
				Stretch = System.Windows.Media.Stretch.Uniform
			};
			var flyout = new System.Windows.Shapes.Path
			{
				Data = (System.Windows.Media.Geometry)FindResource("Icon.Flyout"),
				Width = 4,
				Height = 4,
				Stretch = System.Windows.Media.Stretch.Fill,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
				VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
				Margin = new Thickness(0, 0, -6, -6)
			};
			flyout.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("(TextElement.Foreground)") { RelativeSource = System.Windows.Data.RelativeSource.Self });
			var stack = new Grid { Width = 15, Height = 15 };
			stack.Children.Add(icon);
			stack.Children.Add(flyout);
			// Tag keeps the icon Path so ShowGroupTool can later swap its geometry when the
			// group's tool changes.
			var button = new RadioButton { Style = (Style)FindResource("ToolButton"), GroupName = "ShotTools", Content = stack };
			button.Tag = icon;
			// _syncingTool is set while SyncTools moves IsChecked, so this handler does not pick
			// the tool back into the editor.
			button.Checked += (_, _) =>
			{
				if (!_syncingTool) _editor!.PickTool(_groupTool[group]);
			};
			// Checked does not fire for a button that is already checked, so a click on the active
			// group tool re-picks it here.
			button.Click += (_, _) =>
			{
				if (_editor!.Tool == _groupTool[group]) _editor.PickTool(_groupTool[group]);
			};
			// A press held 400 ms opens the group menu. The timer stops itself so the menu opens
			// once per press.
			var hold = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
			hold.Tick += (_, _) =>
			{
				hold.Stop();
				OpenGroupMenu(button, group);
			};
			// 작은 삼각형을 겨냥하지 않고도 3면(오른쪽 아래 삼각형 · 오른쪽 클릭 · 길게 누르기) 모두 메뉴가 열린다.
			button.PreviewMouseLeftButtonDown += (_, e) =>
			{
				var p = e.GetPosition(button);
				// The bottom-right 11 × 11 corner of the button opens the menu at once. For a
				// 30-wide, 30-high button that is X ≥ 19 and Y ≥ 19; the event is marked handled
				// so the press does not also check the button.
				if (p.X >= button.ActualWidth - 11 && p.Y >= button.ActualHeight - 11)
				{ e.Handled = true; OpenGroupMenu(button, group); return; }
				hold.Start();
			};
			// Releasing the button or leaving it cancels the hold, so a normal click never opens
			// the menu.
			button.PreviewMouseLeftButtonUp += (_, _) => hold.Stop();
			button.MouseLeave += (_, _) => hold.Stop();
			button.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenGroupMenu(button, group); };
			ShowGroupTool(button, group);
			return button;
		}

		private void ShowGroupTool(RadioButton button, EVRARO.Shot.ShotTool[] group)
		{
			// Tools entries are (tool, icon key, name, tip). First throws if the group's current
			// tool has no entry.
			var (_, key, name, tip) = Tools.First(x => x.Item1 == _groupTool[group]);
			((System.Windows.Shapes.Path)button.Tag).Data = (System.Windows.Media.Geometry)FindResource(key);
			// The tooltip lists, for each tool in the group, the part of its name before the first
			// " · ".
			button.ToolTip = name + " · " + tip + "\n오른쪽 아래 삼각형 · 오른쪽 클릭 · 길게 누르기로 "
				+ string.Join(" · ", group.Select(t => Tools.First(x => x.Item1 == t).Item3.Split(" · ", StringSplitOptions.None)[0]));
		}

		private void OpenGroupMenu(RadioButton button, EVRARO.Shot.ShotTool[] group)
		{
			// The menu is built fresh on each opening, so its check mark always reflects the
			// group's current tool.
			var menu = new System.Windows.Controls.ContextMenu
			{
				PlacementTarget = button,
				Placement = System.Windows.Controls.Primitives.PlacementMode.Right
			};
			foreach (var tool in group)
			{
				var (_, key, name, tip) = Tools.First(x => x.Item1 == tool);
				var item = new MenuItem
				{
					Header = name.Split(" · ", StringSplitOptions.None)[0],
					InputGestureText = tip.Split(" · ", StringSplitOptions.None)[0],
					IsCheckable = true,
					IsChecked = tool == _groupTool[group],
					Icon = IconPath(key, 16),
					ToolTip = name
				};
				// Picking from the menu makes the tool the group's shown tool, selects it in the
				// editor, then SyncTools redraws the button and checks it.
				item.Click += (_, _) =>
				{
					SetGroupTool(group, tool);
					_editor!.PickTool(tool);
					SyncTools();
				};
				menu.Items.Add(item);
			}
			menu.IsOpen = true;
		}

		// 도구 글리프: key 의 그림에 key.Fill 색 조각이 있으면 합친 경로로 만들고 채움을 획 색(Stroke)에 묶는다.
		private System.Windows.Shapes.Path IconPath(string key, double size)
		{
			var p = new System.Windows.Shapes.Path { Style = (Style)FindResource("Icon"), Width = size, Height = size, Stretch = System.Windows.Media.Stretch.Uniform };
			var baseData = (System.Windows.Media.Geometry)FindResource(key);
			// Without a key.Fill resource the glyph is just the plain geometry.
			var colored = TryFindResource(key + ".Fill") as System.Windows.Media.Geometry;
			if (colored == null) { p.Data = baseData; return p; }
			// 본체 조각은 채우지 않고 색 조각만 채워 한 경로로 합친다.
			var merged = new System.Windows.Media.PathGeometry();
			// Figures of the base geometry are left unfilled and those of the colored piece are
			// filled. Each figure is cloned before IsFilled is set on it.
			foreach (var (src, fill) in new (System.Windows.Media.Geometry, bool)[] { (baseData, false), (colored, true) })
				foreach (var fig in System.Windows.Media.PathGeometry.CreateFromGeometry(src).Figures)
				{ var f = fig.Clone(); f.IsFilled = fill; merged.Figures.Add(f); }
			merged.Freeze();
			p.Data = merged;
			p.StrokeThickness = 1;
			// Fill is bound to the path's own Stroke, so the colored pieces follow whatever stroke
			// color the Icon style gives.
			p.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("Stroke") { RelativeSource = System.Windows.Data.RelativeSource.Self });
			return p;
		}

		// 그룹에 속하지 않은 도구 하나.
		private RadioButton ToolRadio(string icon, string tip)
		{
			var button = new RadioButton
			{
				Style = (Style)FindResource("ToolButton"),
				ToolTip = tip,
				Content = IconPath(icon, 15)
			};
			button.GroupName = "ShotTools";
			return button;
		}

		// 도구 칸의 구분선.
		private static Border Divider() => new()
		{
			Width = 18, Height = 1,
			Margin = new Thickness(0, 6, 0, 6),
			Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x2E, 0x2E))
		};

	// 도구 칸의 선택 상태를 에디터의 도구에 맞춘다.
	private void SyncTools()
		{
			if (_editor == null) return;
			// Suppresses the buttons' Checked handlers while IsChecked is changed below.
			_syncingTool = true;
			var g = GroupOf(_editor.Tool);
			// When the editor's tool belongs to a group but is not that group's shown tool, the
			// group switches to it and its button icon is redrawn.
			if (g != null && _editor.Tool != _groupTool[g])
			{
				SetGroupTool(g, _editor.Tool);
				ShowGroupTool(_toolButtons[_editor.Tool], g);
			}
			// Grouped tools share one button in _toolButtons, hence Distinct. A button is checked
			// when any tool mapped to it is the editor's tool.
			foreach (var button in _toolButtons.Values.Distinct())
				button.IsChecked = _toolButtons.Any(t => t.Value == button && t.Key == _editor.Tool);
			_syncingTool = false;
			RefreshProperties();
		}

		// === 여는 창 ===

		// 불러오기를 창 스레드 밖에서 한다 · OpenWaitMs 안에 끝나면 바로 열고, 아니면 "여는 중…"을 띄웠다가 끝난 뒤 연다.
		private void LoadThen<T>(int generation, string? path, Func<T> load, Action<T> apply)
		{
			// The window thread waits up to OpenWaitMs. A fast load is applied right away with no
			// status change.
			var job = OffUi(load);
			if (job.Wait(OpenWaitMs)) { apply(job.Result); return; }
			// Records the path and generation so a second request for the same file can join this
			// load.
			if (path != null) _openingPath = (path, generation);
			_openKeepTree = _keepTreeFocus;
			// _opensWaiting counts slow loads still pending. The "Opening" status is cleared only
			// by the last one, and only if nothing else has replaced it.
			_opensWaiting++;
			StatusText.Text = Opening;
			job.ContinueWith(done => Dispatcher.BeginInvoke(() =>
			{
				if (--_opensWaiting == 0 && StatusText.Text == Opening) StatusText.Text = "";
				// Cleared only if no newer open has taken _openingPath since.
				if (_openingPath is { } p && p.Generation == generation) _openingPath = null;
				// Actions queued by duplicate requests are taken out either way, but they run only
				// when this load is still current.
				var after = _openingAfter;
				_openingAfter = null;
				// A newer open, attach or close has happened, or the window is closed: the result
				// is dropped.
				if (generation != _openGeneration || _closed) return;
				_keepTreeFocus = _openKeepTree;
				// The tree-focus choice captured when the load began holds only while apply runs.
				try { apply(done.Result); }
				finally { _keepTreeFocus = false; }
				after?.Invoke();
			}), TaskScheduler.Default);
		}

		// 불러오기의 창 스레드 바깥 몫: 파일에서 스케치·그림을 풀고(ShotFile.Extract) 아직 캔버스에 올라가지 않은 그림을 해석한다.
		private static DocLoad LoadDoc(string path, System.Windows.Media.Imaging.BitmapSource? captured, byte[]? known)
		{
			try
			{
				// The disk stamp is read before the bytes.
				var s0 = EVRARO.Shot.ShotFile.Stamp(path);
				var bytes = known ?? File.ReadAllBytes(path);
				var emb = EVRARO.Shot.ShotFile.Extract(bytes);
				// A board scene is only flagged, so the window thread reopens it as a board file.
				if (emb?.Scene is { IsBoard: true }) return new DocLoad(null, null, null, null, null, true, false, null);
				if (emb?.BasePng is { } embedded)
					return new DocLoad(EVRARO.Shot.ShotPainter.DecodePng(embedded), emb.Scene, embedded, s0, emb.Problems, false, false, null);
				// 우리 조각은 있는데 스케치도 그림도 풀지 못한 파일은 PNG 로 읽지 않고 읽지 못함으로 돌린다.
				if (EVRARO.Shot.ShotFile.HasOurChunks(bytes)) return new DocLoad(null, null, null, null, null, false, true, null);
				// A supplied capture is used instead of decoding the bytes.
				var image = captured ?? EVRARO.Shot.ShotPainter.DecodePng(bytes);
				// If the bytes are not a PNG, the decoded image is re-encoded as PNG.
				var png = EVRARO.Shot.PngChunks.IsPng(bytes) ? bytes : EVRARO.Shot.ShotPainter.EncodePng(image); // 스케치가 없는 PNG 자체가 입력 데이터다
				return new DocLoad(image, EVRARO.Shot.ShotScene.Empty(image.PixelWidth, image.PixelHeight), png, s0, null, false, false, null);
			}
			catch (Exception e) { return new DocLoad(null, null, null, null, null, false, false, e); }
		}

		// 내보낸 그림·디스크 파일·보드.
		private void OpenEditor(string path, System.Windows.Media.Imaging.BitmapSource? captured = null)
		{
			OpenEditorThen(path, captured, null);
		}

		private void OpenEditorThen(string path, System.Windows.Media.Imaging.BitmapSource? captured, Action? after, byte[]? png = null)
		{
			_editor?.CommitText();
			// A repeat request for a file still loading only narrows the keep-tree-focus flag
			// (AND) and chains its after action onto the pending load.
			if (_openingPath is { } open && open.Generation == _openGeneration && SamePath(open.Path, path))
			{ _openKeepTree &= _keepTreeFocus; _openingAfter += after; return; } // 같은 파일은 한 번만 · 느린 드라이브에서 열기 단추를 두 번 누른 것
			var gen = ++_openGeneration;
			// 보드 파일은 종류를 내용으로 가려낸다(EVRARO.Shot.ShotBoards.IsBoardFile).
			if (EVRARO.Shot.ShotBoards.IsBoardFile(path)) { OpenBoardFile(path, after); return; }
			if (IsVideoPath(path))
			{
				var info = ShellReveal.OpenDefault(path); // 동영상: 창으로 틀지 않고 기본 프로그램으로 연다
				if (info != null) Tell(info);
				after?.Invoke();
				return;
			}
			var session = EVRARO.Shot.ShotWorkspace.Find(path);
			// 이미 열어 둔 작도는 기억한 바탕 그림을 그대로 쓴다.
			if (session is not null && Bases.FirstOrDefault(b => ReferenceEquals(b.Session, session)).Image is { } kept)
			{ ShowDoc(session, new DocLoad(kept, null, null, null, null, false, false, null), after); return; }
			// A capture must be frozen to be read from the loading thread. One that cannot be
			// frozen is dropped and the file is decoded instead.
			if (captured is { IsFrozen: false }) { if (captured.CanFreeze) captured.Freeze(); else captured = null; }
			if (session is null) LoadThen(gen, path, () => LoadDoc(path, captured, png), load => ShowDoc(path, load, after));
			else { var base0 = session.BasePng; LoadThen(gen, path, () => { try { return new DocLoad(EVRARO.Shot.ShotPainter.DecodePng(base0), null, null, null, null, false, false, null); } catch (Exception e) { return new DocLoad(null, null, null, null, null, false, false, e); } }, load => ShowDoc(session, load, after)); }
		}

		private void ShowDoc(string path, DocLoad load, Action? after)
		{
			if (load.IsBoard) { OpenBoardFile(path, after); return; }
			// 도형 묶음을 읽지 못한 파일: 창에 올리지 않고 보낸다.
			if (load.Unreadable)
			{ StatusText.Text = "작도 데이터를 읽지 못해 열지 않습니다(깨졌거나 새 판에서 저장한 파일) · 파일은 그대로 둡니다"; after?.Invoke(); return; }
			var session = EVRARO.Shot.ShotWorkspace.Find(path);
			// A session is created and kept only when none is registered for the path and the load
			// produced both a scene and a base PNG.
			if (session is null && load.Scene is { } scene && load.BasePng is { } basePng)
			{ session = new EVRARO.Shot.ShotSession(scene, basePng, path) { DiskStamp = load.Stamp }; EVRARO.Shot.ShotWorkspace.Keep(session); }
			ShowDoc(session, load, after);
		}

		// 불러오기 결과를 보여 준다.
		private void ShowDoc(EVRARO.Shot.ShotSession? session, DocLoad load, Action? after)
		{
			try
			{
				// Rethrown so the filtered catch below can handle known failures.
				if (load.Error != null) throw load.Error;
				// With no session or no image nothing is shown, but after still runs.
				if (session != null && load.Image is { } image)
				{
					Remember(session, image);
					AttachSession(session, image);
					StatusText.Text = EditorStatus(session, image)
						+ (load.Problems is { } problems && problems.Count > 0 ? " · " + string.Join(" · ", problems) : "");
				}
			}
			// 알려진 실패(잠김 · 잘림 · 긴 경로 · 용량)는 창을 닫지 않고 상태줄에 글로 남긴다 · 그 밖은 버그라 삼키지 않는다.
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException or System.IO.InvalidDataException or ArgumentException or OverflowException or InvalidOperationException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
			{
				StatusText.Text = "열지 못했습니다 · " + FileErrors.Describe(ex);
			}
			// Runs after success and after the known failures; any other exception propagates and
			// skips it.
			after?.Invoke();
		}

		private static string EditorStatus(EVRARO.Shot.ShotSession session, System.Windows.Media.Imaging.BitmapSource image)
		{
			// The shape count is mentioned only when the scene has elements.
			var shapes = session.Scene.Elements.Length > 0 ? $" · 도형 {session.Scene.Elements.Length}개 이어서" : "";
			return $"작도 · {image.PixelWidth} × {image.PixelHeight}{shapes} · V 선택 · R 네모 · O 동그라미 · A 화살표 · T 글자 · M 영역 선택 · Shift+M 모자이크 · Ctrl+Z 되돌리기";
		}

		private void AttachSession(EVRARO.Shot.ShotSession session, System.Windows.Media.Imaging.BitmapSource image)
		{
			// Invalidates any load still pending, so it cannot replace this session.
			_openGeneration++;
			FinishAdjust();
			var previous = _session;
			if (previous != null)
			{
				// The outgoing tab's picture is kept before the session is detached.
				KeepTabPicture();
				DetachSession();
			}
			bool board = session.Scene.IsBoard;
			// 보드의 작도 도구는 보드 기억칸이, 그 밖에는 불려 온 기억칸이 쥔다.
			_editor!.Defaults = board ? _boardDefaults : _captureDefaults;
			_session = session;
			// 앞 세션은 새 세션을 잡은 뒤에 놓는다.
			if (previous != null) ReleaseIfUnused(previous);
			Editor.Visibility = Visibility.Visible;

			var tab = PlaceTab(session, image);
			(EVRARO.Shot.Vec2, double)? start = tab?.View;
			// The tab's saved view comes first, then the board's remembered view.
			if (start == null && board && EVRARO.Shot.ShotBoards.ViewOf(session) is { } v) start = (v.Center, v.Zoom);
			// 기억한 보기로 열 때는 Board 의 크기가 먼저 정해져 있어야 한다.
			if (start.HasValue) Editor.UpdateLayout();
			Board.Attach(session, image, start);
			_editor.Attached();
			AddTab(session);
			session.Changed += OnSessionChanged;
			// 보드는 기억한 보기로 · 아직 크기가 없으면 레이아웃 뒤에 맞춘다.
			if (board && EVRARO.Shot.ShotBoards.ViewOf(session) is { } view)
			{
				// A Board with no width yet gets its view at Loaded priority, and only if the same
				// session is still attached then.
				if (Board.ActualWidth > 0) Board.ShowView(view.Center, view.Zoom);
				else Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_session, session)) Board.ShowView(view.Center, view.Zoom); }, System.Windows.Threading.DispatcherPriority.Loaded);
			}
			ExportButton.ToolTip = board
				? "내보내기 · Ctrl+Shift+E · 보드를 그림 파일(PNG · JPG)로 뽑는다\n도형 전체 + 여백을 1:1 로(아주 넓으면 6400만 픽셀 안으로 줄여) · .axb 는 그대로 남는다"
				: "내보내기 · Ctrl+Shift+E · 작도를 그림 파일(PNG · JPG)로 뽑는다\n도형 데이터가 없는 깨끗한 그림 · 다른 프로그램 · 메신저에 줄 때";
			if (tab != null) RestoreTabView(tab);
			UpdateTitle();
			UpdateLockButton();
			// Focus stays in the tree when the open asked to keep it there.
			if (!_keepTreeFocus) Board.Focus();
		}

		private void DetachSession()
		{
			if (_session == null) return;
			FinishAdjust();
			RememberBoardView(); // 에디터·캔버스가 아직 보드를 쥐고 있다
			// 보드와 그림은 작도 기본값을 따로 기억한다.
			if (ShowingBoard) _boardDefaults = _editor!.Defaults;
			else if (_editor != null) _captureDefaults = _editor.Defaults;
			// Unhooked before detaching so the old session's changes no longer reach this window.
			_session.Changed -= OnSessionChanged;
			_editor?.Detaching();
			Board.Detach();
			_session = null;
			UpdateLockButton();
		}

		// 보드의 현재 보기(가운데·배율·크기)를 기억한다.
		private void RememberBoardView()
		{
			// Does nothing for non-board documents or before the Board has a size.
			if (!ShowingBoard || Board.ActualWidth <= 0) return;
			// The viewport's pixel center is converted into scene coordinates.
			var center = Board.ToScene(new Point(Board.ActualWidth / 2, Board.ActualHeight / 2));
			EVRARO.Shot.ShotBoards.RememberView(_session, new(center, Board.Zoom, Board.ActualWidth, Board.ActualHeight));
		}

		// 세션의 바탕 그림을 최근 8개까지 기억한다.
		private static void Remember(EVRARO.Shot.ShotSession session, System.Windows.Media.Imaging.BitmapSource image)
		{
			// Most recent first: an existing entry for the session moves to the front. With 9
			// entries, the ninth is removed.
			Bases.RemoveAll(b => ReferenceEquals(b.Session, session));
			Bases.Insert(0, (session, image));
			if (Bases.Count > 8) Bases.RemoveRange(8, Bases.Count - 8);
		}

		private void CloseEditor()
		{
			// Invalidates pending loads so none reopens the editor after closing.
			_openGeneration++;
			KeepTabPicture();
			var current = _session;
			DetachSession();
			_activeTab = null;
			_loose = null;
			// The closed session is released only after it has been detached.
			if (current != null) ReleaseIfUnused(current);
			ColorPopup.IsOpen = false;
			Editor.Visibility = Visibility.Collapsed;
			RestoreFocus();
		}
}
