/*
 * Sends leftover crash-recovery copies to the recycle bin, and manages the window lock, under
 * which later captures are stacked as layers into one locked document. It also builds the menu bar
 * and records the panel layout. `_lockedSession` and `_lockedCount` are the shared lock state.
 * `ToggleWindowLock`, `Unlock` and `StackOnLocked` change that state and then call
 * `UpdateLockButton`, which in turn calls `UpdateBreath` to start or stop the pulsing glow on the
 * lock button. `StackOnLocked` checks `LockAlive` before placing a capture and drops the lock
 * whenever the locked document is gone or cannot take the image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EVRARO.Shot;
using IOPath = System.IO.Path;
using WinPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;

namespace EVRARO;

public partial class ShotWindow
{
	// ------------------------------------------------------------ 비상 저장
	private void OfferRecovery()
	{
		// Only recovery entries whose image path is not open in the workspace count as lost;
		// copies belonging to documents that are still open are left alone.
		var lost = ShotWorkspace.Recovery.Pending().Where(e => ShotWorkspace.Find(e.ImagePath) == null).ToList();
		if (lost.Count == 0) return;
		// `Count` runs `RecycleEntry` on every lost entry, even after an earlier one fails. For
		// example, 3 lost with 1 failing reports 2 sent and 1 not sent.
		var failed = lost.Count(entry => !RecycleEntry(entry));
		StatusText.Text = failed == 0
			? $"지난번 저장하지 않은 작도 {lost.Count}장의 비상 저장본을 휴지통으로 보냈습니다"
			: $"비상 저장본 {lost.Count - failed}장을 휴지통으로 보냈습니다 · {failed}장은 보내지 못했습니다(다음에 켤 때 다시)";
	}

	/// <summary>
	/// Returns true only if every file of the entry was sent. The scene and base paths are always
	/// attempted; the files path is attempted only when it is non-null and exists.
	/// </summary>
	private bool RecycleEntry(ShotRecovery.Entry entry)
	{
		var recycled = Recycle(entry.ScenePath);
		// `&=` on bools evaluates its right side, so the base file is still sent even when the
		// scene file failed.
		recycled &= Recycle(entry.BasePath);
		var files = entry.FilesPath;
		if (files != null && File.Exists(files)) recycled &= Recycle(files);
		return recycled;
	}

	private bool Recycle(string path)
	{
		try
		{
			// Only `IOException` and `OperationCanceledException` become false here; any other
			// exception propagates to the caller.
			RecycleBin.Send(path, this);
			return true;
		}
		catch (Exception ex) when (ex is IOException or OperationCanceledException)
		{
			// 안 보내진 비상 저장본은 다음에 켤 때 여기로 다시 온다.
			CrashGuard.Log("shot-recover", ex);
			return false;
		}
	}

	// ------------------------------------------------------------- 창 잠금
	internal bool WindowLocked => _lockedSession != null;

	/// <summary>
	/// Freezing makes the brush immutable, so one instance can be shared by several elements
	/// without change tracking.
	/// </summary>
	private static SolidColorBrush MakeLockBrush()
	{
		var brush = new SolidColorBrush(LockOn);
		brush.Freeze();
		return brush;
	}

	/// <summary>
	/// The second refresh also covers the no-session path, where `ToggleWindowLock` only writes a
	/// status message and leaves the button untouched.
	/// </summary>
	private void OnLockToggled()
	{
		ToggleWindowLock();
		UpdateLockButton();
	}

	private void ForgetDeleted(string path)
	{
		ShotWorkspace.Forget(path);
		// Once the workspace has forgotten the path, a locked document that no longer resolves to
		// the same session is unlocked with a note.
		if (_lockedSession != null && !LockAlive())
			Unlock("잠긴 문서를 지워 창 잠금을 풀었습니다 · 다음 캡처는 새 문서로 엽니다");
	}

	/// <summary>
	/// Handles three cases. With no open document it only writes a message. If the current document
	/// is already locked, it unlocks. Otherwise the lock moves to the current document, the stacked
	/// count restarts at zero, and the previously locked session goes to `ReleaseIfUnused`.
	/// </summary>
	internal void ToggleWindowLock()
	{
		var session = _session;
		if (session == null)
		{
			StatusText.Text = "열린 문서가 없어 잠글 수 없습니다";
			return;
		}
		if (ReferenceEquals(_lockedSession, session))
		{
			Unlock("창 잠금을 풀었습니다 · 다음 캡처는 새 문서로 엽니다");
			return;
		}
		// Pending text in the editor is committed before the lock target changes.
		_editor?.CommitText();
		var previous = _lockedSession;
		_lockedSession = session;
		_lockedCount = 0;
		UpdateLockButton();
		// The old session is passed to `ReleaseIfUnused` only after `_lockedSession` already
		// points at the new one.
		if (previous != null) ReleaseIfUnused(previous);
		StatusText.Text = $"창을 잠갔습니다 · 이어지는 캡처를 이 문서에 레이어로 쌓습니다 · 다시 누르면 풀기({LockKeyText})";
	}

	private void Unlock(string note)
	{
		// Does nothing when nothing is locked. A null note keeps the current status text, so
		// callers such as `StackOnLocked` can write their own message right after.
		if (_lockedSession == null) return;
		var released = _lockedSession;
		_lockedSession = null;
		_lockedCount = 0;
		UpdateLockButton();
		if (note != null) StatusText.Text = note;
		ReleaseIfUnused(released);
	}

	/// <summary>잠근 문서가 아직 작업 공간에 열려 있나.</summary>
	private bool LockAlive()
	{
		var session = _lockedSession;
		// Alive means the session has a path and the workspace returns this exact instance for
		// that path. An unsaved session (null path), or a different session at the same path,
		// counts as not alive.
		return session != null && session.Path is { } path && ReferenceEquals(ShotWorkspace.Find(path), session);
	}

	/// <summary>캡처를 잠긴 창에 새 레이어로 붙인다(성공 = 장수 증가).</summary>
	internal bool StackOnLocked(ShotTaken taken, bool edit)
	{
		// Returns false when nothing is locked, when the locked document is gone, or when placing
		// fails. In the last two cases the lock is released before returning.
		var locked = _lockedSession;
		if (locked == null) return false;
		if (!LockAlive())
		{
			Unlock(null);
			StatusText.Text = "잠긴 문서가 없어져 잠금을 풀었습니다 · 새 문서로 엽니다";
			return false;
		}
		_editor?.CommitText();
		// When the locked document is the one on screen, a pending adjustment is finished and
		// image cropping is ended before the new layer goes in.
		if (ReferenceEquals(_session, locked))
		{
			FinishAdjust();
			_editor?.EndImageCrop();
		}
		string problem;
		string placed;
		try
		{
			// The PNG bytes are obtained first. Board scenes take the image through
			// `ShotBoards.AddImage`; other scenes go through `AddCaptureLayer`.
			var png = CapturePng(taken);
			if (locked.Scene.IsBoard)
				placed = ShotBoards.AddImage(locked, taken.Image, out problem, png);
			else
				placed = AddCaptureLayer(locked, taken, png, out problem);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
			or NotSupportedException or InvalidOperationException or OutOfMemoryException or ExternalException)
		{
			// A caught exception is treated like a placement that returned null, with
			// `FileErrors.Describe` supplying the problem text.
			placed = null;
			problem = FileErrors.Describe(ex);
		}
		// Any failure drops the lock rather than leaving it on a document that could not take the
		// capture.
		if (placed == null)
		{
			Unlock(null);
			StatusText.Text = "잠긴 문서에 붙이지 못해 잠금을 풀었습니다(" + problem + ") · 새 문서로 엽니다";
			return false;
		}
		// The count rises only after a successful placement, so the third success reads "3장째".
		_lockedCount++;
		UpdateLockButton();
		var note = $"캡처를 잠긴 창에 레이어로 붙였습니다 · {_lockedCount}장째 · Ctrl+Z 로 빼기";
		var bytes = ShotFiles.TotalBytes(locked.Scene.Files.Values);
		// Dividing by 1024 twice turns bytes into megabytes; for example, 52,428,800 bytes shows
		// as 50MB.
		if (bytes > LockWarnBytes) note += $" · 그림이 {bytes / 1024 / 1024}MB 쌓였습니다 · 저장하고 새 문서로 나누면 가볍습니다";
		// If editing was requested and the locked document is not the one shown, it is opened
		// first. The callback rewrites the note only if that session actually became current.
		if (edit && !ReferenceEquals(_session, locked) && locked.Path is { } path)
			OpenEditorThen(path, null, () => { if (ReferenceEquals(_session, locked)) StatusText.Text = note; }, null);
		StatusText.Text = note;
		return true;
	}

	private string AddCaptureLayer(ShotSession session, ShotTaken taken, byte[] png, out string problem)
	{
		// A decode failure returns null, with `problem` set by `PrepareImage`.
		var image = ShotEditor.PrepareImage(png, out problem);
		if (image == null) return null;
		var current = session.Scene;
		Box box;
		// 프레임과 같은 크기면 프레임에 맞추고, 아니면 보기(또는 프레임) 가운데에 놓는다.
		if (image.Width == (int)Math.Round(current.Frame.Width) && image.Height == (int)Math.Round(current.Frame.Height))
			box = new Box(current.Frame.X, current.Frame.Y, image.Width, image.Height);
		else
		{
			// The centre is the middle of the visible board, converted to scene coordinates, when
			// this session is displayed and the board has been laid out (`ActualWidth > 0`).
			// Otherwise the frame centre is used.
			var center = ReferenceEquals(_session, session) && Board.ActualWidth > 0
				? Board.ToScene(new WinPoint(Board.ActualWidth / 2, Board.ActualHeight / 2))
				: new Vec2(current.Frame.X + current.Frame.Width / 2, current.Frame.Y + current.Frame.Height / 2);
			// The box is centred on that point and rounded to whole pixels. For example, centre
			// (500,300) with a 201×100 image gives X = Round(399.5) = 400 (rounding to even) and Y
			// = 250.
			box = new Box(Math.Round(center.X - image.Width / 2.0), Math.Round(center.Y - image.Height / 2.0),
				image.Width, image.Height);
		}
		string placed = null;
		var name = "캡처 " + DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		try
		{
			// `placed` is set from inside the scene function passed to `session.Do`, so it holds
			// the new element id once `Do` returns.
			session.Do(scene => {
				var (next, id) = ShotEdits.AddImage(scene, image, box);
				placed = id;
				var mine = next.Find(id);
				// The new element is swapped for a copy carrying the time-stamped layer name. If
				// `Find` returns null, the scene keeps the unnamed element.
				if (mine != null) next = next with { Elements = next.Elements.Replace(mine, WithLayerName(mine, name)) };
				return next;
			});
		}
		catch (ArgumentException ex)
		{
			// An `ArgumentException` from the edit becomes the problem text instead of
			// propagating.
			problem = ex.Message;
			return null;
		}
		// The new layer is selected so it can be moved or undone at once.
		if (placed != null) session.Select(new[] { placed });
		problem = null;
		return placed;
	}

	private static byte[] CapturePng(ShotTaken taken)
	{
		// Order of preference: PNG bytes already in memory, then the saved file's bytes if they
		// are a PNG, then a fresh encoding of the image.
		if (taken.Png is { } png) return png;
		// 저장된 PNG 파일이 있으면 다시 인코딩하지 않고 그대로 쓴다.
		if (taken.Saved && File.Exists(taken.Path))
		{
			var raw = File.ReadAllBytes(taken.Path);
			// A saved file that is not a PNG falls through to encoding.
			if (PngChunks.IsPng(raw)) return raw;
		}
		return ShotPainter.EncodePng(taken.Image);
	}
	private void UpdateLockButton()
	{
		// Does no work while `LockButton` is null.
		if (LockButton == null) return;
		var session = _session;
		// The button shows locked only when the displayed document is the locked one; a lock held
		// on another document shows as unlocked, with that document's name in the tooltip.
		var locked = session != null && ReferenceEquals(_lockedSession, session);
		LockButton.IsEnabled = session != null;
		LockButton.IsChecked = locked;
		LockIcon.Data = (Geometry)FindResource(locked ? "Icon.Lock" : "Icon.Unlock");
		// `ClearValue` restores the styled or inherited foreground rather than setting a fixed
		// colour.
		if (locked) LockButton.Foreground = LockOnBrush;
		else LockButton.ClearValue(Control.ForegroundProperty);
		// The ring brush is always set; whether the ring shows is controlled only by its opacity
		// animation.
		LockRing.BorderBrush = LockOnBrush;
		// The tooltip has four cases: the current document is locked; another document is locked;
		// no document is open; or the current document is unlocked.
		LockButton.ToolTip = locked
			? $"창 잠김 · 캡처 {_lockedCount}장을 이 창에 쌓음 · 누르면 풀기 · {LockKeyText}"
			: _lockedSession != null ? $"잠긴 문서: {DocName(_lockedSession)} · 누르면 이 문서로 옮겨 잠금 · {LockKeyText}"
			: session == null ? "열린 문서가 없습니다"
			: $"현재 창 잠금 — 누르면 이어지는 캡처가 이 창에 레이어로 쌓입니다 · {LockKeyText}";
		UpdateBreath();
	}
	/// <summary>
	/// Unsaved documents are shown as "이름 없음".
	/// </summary>
	private static string DocName(ShotSession session) => session.Path is { } path ? IOPath.GetFileName(path) : "이름 없음";
	/// <summary>숨 쉼 활성 조건 = 잠금 활성 × 창이 보임 × 이 창에서 잠근 문서 — 비가시·최소화에 프레임을 그리지 않는다.</summary>
	private void UpdateBreath()
	{
		// The visibility and window-state handlers are attached once, on the first call; the flag
		// keeps later refreshes from adding duplicate subscriptions.
		if (!_breathHooked)
		{
			_breathHooked = true;
			IsVisibleChanged += (_, _) => UpdateBreath();
			StateChanged += (_, _) => UpdateBreath();
		}
		var session = _session;
		Breathe(session != null && ReferenceEquals(_lockedSession, session) && IsVisible && WindowState != WindowState.Minimized);
	}

	private void Breathe(bool on)
	{
		// Does nothing when the state is unchanged, so repeated refreshes do not restart the
		// animation.
		if (on == _breathing) return;
		_breathing = on;
		if (!on)
		{
			// Passing null removes the animations so the local values set below take effect: icon
			// fully opaque, ring hidden.
			LockIcon.BeginAnimation(OpacityProperty, null);
			LockRing.BeginAnimation(OpacityProperty, null);
			LockIcon.Effect = null;
			LockIcon.Opacity = 1;
			LockRing.Opacity = 0;
			return;
		}
		// A new glow is created each time breathing starts; its blur is animated from 0 to 6 while
		// the icon pulses between 0.55 and 1 opacity and the ring between 0 and 0.55.
		var glow = new DropShadowEffect { Color = LockOn, ShadowDepth = 0, BlurRadius = 0, Opacity = 0.8 };
		LockIcon.Effect = glow;
		LockIcon.BeginAnimation(OpacityProperty, BreathCurve(0.55, 1));
		LockRing.BeginAnimation(OpacityProperty, BreathCurve(0, 0.55));
		glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, BreathCurve(0, 6));
	}

	// low 에서 잠시 머문 뒤 high 로 올라갔다 내려오는 사인 곡선(30fps, 무한 반복).
	private static DoubleAnimationUsingKeyFrames BreathCurve(double low, double high)
	{
		var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
		// Keyframes hold at low from 0% to 15% of `LockBreath`, ease up to high by 55%, and ease
		// back to low at 100%.
		var curve = new DoubleAnimationUsingKeyFrames { Duration = LockBreath, RepeatBehavior = RepeatBehavior.Forever };
		curve.KeyFrames.Add(new DiscreteDoubleKeyFrame(low, KeyTime.FromPercent(0)));
		curve.KeyFrames.Add(new DiscreteDoubleKeyFrame(low, KeyTime.FromPercent(0.15)));
		curve.KeyFrames.Add(new EasingDoubleKeyFrame(high, KeyTime.FromPercent(0.55), ease));
		curve.KeyFrames.Add(new EasingDoubleKeyFrame(low, KeyTime.FromPercent(1), ease));
		// The frame rate is capped at 30 per second, and the curve is frozen so it cannot be
		// changed after it is returned.
		Timeline.SetDesiredFrameRate(curve, 30);
		curve.Freeze();
		return curve;

	}

	// --------------------------------------------------------------- 배치
	/// <summary>저장된 배치 목록 — 처음 쓸 때 만든다.</summary>
	private LayoutStore Layouts => _layouts ??= new LayoutStore("peltavia", IOPath.Combine(ShotHost.SettingsFolderOverride ?? SettingsFolder.Default, "layouts", "peltavia"));


	// ----------------------------------------------------------- 메뉴 이벤트
	private void OnMenuBarLoaded(object sender, RoutedEventArgs e)
	{
		// 다시 로드될 때는 메뉴를 새로 만들지 않고 폭만 다시 맞춘다.
		if (_menu != null) { FitMenuBar(); return; }
		// The menu is built once; `Parked` keeps `_menuParked` in step with the menu bar.
		_menu = new ToolMenuBar(this, MenuBar, MenuBurger) { ShortcutText = ShotHost.Common.ShortcutFor };
		_menu.Parked += parked => _menuParked = parked;
		_menu.Build(BuildMenus);
		FitMenuBar();
	}

	/// <summary>문서가 열려 있고 편집기가 드러나 있다 — 닫기 직후에 건드리지 않도록.</summary>
	private bool Editing() => _editor != null && _session != null && Editor.Visibility == Visibility.Visible && !AdjustOpen;

	/// <summary>
	/// Each item is registered with an action, an enabled predicate, and optionally a setting key,
	/// a checked predicate and a shortcut. The four top-level menus are returned in display order.
	/// </summary>
	private IEnumerable<MenuItem> BuildMenus(bool accessKeys)
	{
		var file = ToolMenuBar.Top("File", accessKeys);
		_menu.Add(file, "New Capture", () =>
		{
			// Image cropping is ended only when no adjustment dialog is open.
			if (!AdjustOpen) _editor?.EndImageCrop();
			Capture(ShotHost.Common.Prefs);
		}, Always, key: "Ctrl+N");
		_menu.Add(file, "Capture Last Region", () => { _editor?.EndImageCrop(); CaptureAgain(); }, Always, "shot.lastRegion");
		_menu.Add(file, "Lock Window", ToggleWindowLock, () => _session != null, null, () => WindowLocked, key: LockKeyText);
		file.Items.Add(new Separator());
		// The save task is discarded; the menu action does not wait for it.
		_menu.Add(file, "Save", () => _ = SaveAsync(_session), Editing, key: "Ctrl+S");
		_menu.Add(file, "Export…", ExportCurrent, Editing, key: "Ctrl+Shift+E");
		_menu.Add(file, "Copy Image", () => _editor?.CopyImage(), Editing, key: "Shift+Alt+C");
		file.Items.Add(new Separator());
		_menu.Add(file, "Exit", () => ShotHost.QuitAsync(), null);

		var edit = ToolMenuBar.Top("Edit", accessKeys);
		_menu.Add(edit, "Undo", () => _editor?.Undo(), () => _session?.CanUndo == true, key: "Ctrl+Z");
		_menu.Add(edit, "Redo", () => _editor?.Redo(), () => _session?.CanRedo == true, key: "Ctrl+Y");
		edit.Items.Add(new Separator());
		_menu.Add(edit, "Cut", () => _editor?.CutSelection(), () => !CopyingImage, key: "Ctrl+X");
		_menu.Add(edit, "Copy", () => _editor?.CopySelection(), Editing, key: "Ctrl+C");
		_menu.Add(edit, "Paste", () => _editor?.PasteClipboard(), Editing, key: "Ctrl+V");
		_menu.Add(edit, "Duplicate", () => _editor?.DuplicateSelection(), () => _session?.Selected.Count > 0, key: "Ctrl+D");
		_menu.Add(edit, "Delete", () => _editor?.DeleteSelection(), () => !CopyingImage, key: "Del");
		edit.Items.Add(new Separator());
		_menu.Add(edit, "Fill with Background Color", () => _editor?.FillBackground(), Editing, key: "Ctrl+Del");
		_menu.Add(edit, "Fill Area", () => AreaFill(), () => _session?.Selection != null);
		_menu.Add(edit, "Stroke Area", () => AreaStroke(), () => _session?.Selection != null);
		edit.Items.Add(new Separator());
		_menu.Add(edit, "Select All", () => _editor?.SelectAll(), Editing, key: "Ctrl+A");
		_menu.Add(edit, "Deselect", () => _editor?.SelectNone(), () => _session?.Selection != null, key: "Ctrl+D");
		_menu.Add(edit, "Reselect", () => _editor?.Reselect(), Editing, key: "Ctrl+Shift+D");
		_menu.Add(edit, "Inverse", () => _editor?.InverseSelection(), () => _session?.Selection != null, key: "Ctrl+Shift+I");
		edit.Items.Add(new Separator());
		_menu.Add(edit, "Flip Horizontal", () => _editor?.FlipSelection(Flip.Horizontal), () => ElementSelected, key: "Shift+H");
		_menu.Add(edit, "Flip Vertical", () => _editor?.FlipSelection(Flip.Vertical), () => ElementSelected, key: "Shift+V");

		var image = ToolMenuBar.Top("Image", accessKeys);
		var adjust = _menu.Group(image, "Adjustments", Editing);
		AdjustItem("Brightness/Contrast…", ShotAdjustKind.BrightnessContrast, null);
		AdjustItem("Levels…", ShotAdjustKind.Levels, "Ctrl+L");
		AdjustItem("Curves…", ShotAdjustKind.Curves, "Ctrl+M");
		AdjustItem("Exposure…", ShotAdjustKind.Exposure, null);
		adjust.Items.Add(new Separator());
		AdjustItem("Hue/Saturation…", ShotAdjustKind.HueSaturation, "Ctrl+U");
		AdjustItem("Color Balance…", ShotAdjustKind.ColorBalance, "Ctrl+B");
		adjust.Items.Add(new Separator());
		AdjustItem("Invert", ShotAdjustKind.Invert, "Ctrl+I");
		adjust.Items.Add(new Separator());
		AdjustItem("Desaturate", ShotAdjustKind.Desaturate, "Shift+Ctrl+U");

		image.Items.Add(new Separator());
		_menu.Add(image, "Crop", () => SelectCropForImage(), CanCropImage, null, () => _editor?.ImageCropping == true, key: "C");
		_menu.Add(image, "Apply Crop", ApplyCrop, () => _session?.Image == ImageCrop.State.Proposed, key: "Enter");
		var frame = _menu.Group(image, "Frame", () => _session != null);
		_menu.Add(frame, "Auto Frame", () => FrameAction(CaptureFrameAction.Auto), Editing, null, () => ShotSession.AutoFrame);
		_menu.Add(frame, "Fit Frame to Content", () => FrameAction(CaptureFrameAction.Fit), Editing);
		_menu.Add(frame, "Reset Frame", () => FrameAction(CaptureFrameAction.Reset), Editing);

		image.Items.Add(new Separator());
		// 수치 조정 창이 열려 있는 동안 레이어 구조는 막는다.
		var layer = _menu.Group(image, "Layer", Editing);
		_menu.Add(layer, "New Layer", () => EditLayer(_editor.NewLayer), Editing, key: "Ctrl+Shift+N");
		_menu.Add(layer, "Duplicate Layer", () => EditLayer(_session.DuplicateLayer), () => ElementSelected, key: "Ctrl+D");
		_menu.Add(layer, "Delete Layer", () => EditLayer(_session.RemoveLayer), () => ElementSelected, key: "Del");
		layer.Items.Add(new Separator());
		_menu.Add(layer, "Group", () => EditLayer(_session.GroupLayers), () => ElementSelected, key: "Ctrl+G");
		_menu.Add(layer, "Ungroup", () => EditLayer(_session.UngroupLayers), () => ElementSelected, key: "Ctrl+Shift+G");
		layer.Items.Add(new Separator());
		_menu.Add(layer, "Layer via Copy", () => LayerViaPixels(false), () => _session?.Selection != null, key: "Ctrl+J");
		_menu.Add(layer, "Layer via Cut", () => LayerViaPixels(true), () => _session?.Selection != null, key: "Ctrl+Shift+J");
		layer.Items.Add(new Separator());
		_menu.Add(layer, "Merge Down", MergeDown, () => _session?.CanMergeDown == true, key: "Ctrl+E");
		_menu.Add(layer, "Merge Selected", MergeSelected, () => CanMergeSelection, key: "Ctrl+E");
		_menu.Add(layer, "Merge Visible", MergeVisible, () => CanMergeVisible);
		_menu.Add(layer, "Flatten Image", FlattenImage, () => _session?.Image != null);

		image.Items.Add(new Separator());
		// Any running frame animation is cancelled before zooming by a factor of 2 (or 0.5 below).
		_menu.Add(image, "Zoom In", () => { CancelFrameAnimation(); Board.ZoomAt(2, null); }, () => _session?.Image != null, key: "Ctrl+=");
		_menu.Add(image, "Zoom Out", () => { CancelFrameAnimation(); Board.ZoomAt(0.5, null); }, () => _session?.Image != null, key: "Ctrl+-");
		_menu.Add(image, "Fit on Screen", () => Board.FitLayer(), () => CanFitBoard, key: "Shift+1");
		_menu.Add(image, "Actual Pixels", () => Board.ActualSize(), () => _session?.Image != null, key: "Ctrl+0");

		var workspace = ToolMenuBar.Top("Workspace", accessKeys);
		// The panel toggles reuse the toolbar click handlers, passing null sender and event
		// arguments.
		_menu.Add(workspace, "List Explorer", () => ExplorerToggle_Click(null, null), null, "explorer.panel", () => _sideOpen);
		_menu.Add(workspace, "Inspector", () => InspectorToggle_Click(null, null), null, "inspector.panel", () => _inspectorOpen);
		_menu.Add(workspace, "Color Panel", () => ColorToggle_Click(null, null), null, null, () => ColorDockBody.Visibility == Visibility.Visible);
		workspace.Items.Add(new Separator());
		// These submenus are filled by `FillLoadLayout`, `FillSaveLayout` and `FillRemoveLayout`.
		_menu.Sub(workspace, "Load Layout", FillLoadLayout);
		_menu.Sub(workspace, "Save Layout", FillSaveLayout);
		_menu.Sub(workspace, "Remove Layout", FillRemoveLayout);
		workspace.Items.Add(new Separator());
		_menu.Add(workspace, "Settings…", () => ShotHost.OpenSettings(this), null);

		return new[] { file, edit, image, workspace };
	}

	/// <summary>기본 배치 — 사이드·인스펙터·레이어 칸과 색 패널의 처음 값.</summary>
	internal static JsonObject DefaultLayout() => new()
	{
		["sideOpen"] = true,
		["sideWidth"] = 260.0,
		["inspectorOpen"] = true,
		["inspectorWidth"] = 248.0,
		["layersHeight"] = 240.0,
		["colorPanelOpen"] = true,
	};

	/// <summary>
	/// When the side panel is open, `sideWidth` is its live width (`ActualWidth` once laid out,
	/// else the declared column width); when closed, it is the remembered `_sideWidth`. Inspector
	/// and layer sizes use the wanted values rather than the measured ones, and all sizes are
	/// rounded.
	/// </summary>
	internal JsonObject CaptureLayout() => new()
	{
		["sideOpen"] = _sideOpen,
		["sideWidth"] = Math.Round(_sideOpen ? (SideColumn.ActualWidth > 0 ? SideColumn.ActualWidth : SideColumn.Width.Value) : _sideWidth.Value),
		["inspectorOpen"] = _inspectorOpen,
		["inspectorWidth"] = Math.Round(_inspectorWanted),
		["layersHeight"] = Math.Round(_layersWanted),
		["colorPanelOpen"] = ColorDockBody.Visibility == Visibility.Visible,
	};

}
