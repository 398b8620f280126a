using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using AX.Shot;

namespace EVRARO;

/// <summary>
/// axi's app shell. It owns the image windows, the settings window, the tray, the quit or
/// update decision, and the show sequence.
/// </summary>
public static partial class ShotHost
{
	static CommonSettings? _common;
	static ShotSettings? _shot;
	static System.Windows.Threading.DispatcherTimer? _updateTimer;
	static string? _trayNotice;
	static SettingsWindow? _settings;
	static bool _quitting, _quittingForUpdate;
	static Window? _signalWindow;

	public static string? SettingsFolderOverride { get; set; }

	/// <summary>
	/// Created on first read, so SettingsFolderOverride must be set before anything touches Common
	/// or Shot. Setting it later has no effect on an instance that already exists.
	/// </summary>
	public static CommonSettings Common => _common ??= new(SettingsFolderOverride);
	public static ShotSettings Shot => _shot ??= new(SettingsFolderOverride);

	/// <summary>
	/// The workspace reads its folder from the common settings.
	/// </summary>
	public static void Init() => ShotWorkspace.FolderSource = () => Common.ShotDirectory;

	public static ShotWindow? Window { get; private set; }
	public static ToolMessage? Reopen { get; internal set; }

	// The hotkeys live in axi itself.

	public static HotkeyRelay? Relay { get; private set; }

	/// <summary>
	/// axi is what answers the hotkeys, so axi owns this relay.
	/// </summary>
	public static void StartHotkeys()
	{
		// A second call keeps the running relay instead of starting another one.
		if (Relay is not null)
			return;
		Relay = new("axi", () => Common.Shortcuts, OnHotkey, () => Common.ForceHotkeys);
		Relay.Start();
	}

	public static void StopHotkeys()
	{
		Relay?.Dispose();
		// Cleared after disposal so that a later StartHotkeys builds a fresh relay.
		Relay = null;
	}

	/// <summary>
	/// Only "shot.lastRegion" reuses the remembered region, and every other id takes a new capture.
	/// The returned task is discarded, so failures inside the try are handled by CaptureAsync
	/// itself.
	/// </summary>
	static void OnHotkey(string id) => _ = CaptureAsync(id == "shot.lastRegion");

	/// <summary>
	/// Take a capture for the hotkey and show it.
	/// </summary>
	internal static async Task CaptureAsync(bool last = false)
	{
		// A hotkey that arrives while a capture is running is dropped, not queued.
		if (ShotTaker.Busy)
			return;
		Shot.Reload();
		try
		{
			// Use axi's folder and current options for the hotkey.
			var taken = await ShotTaker.TakeAsync(
				true, 0, Common.ShotCaptureDirectory, Shot.ShotCopy, null,
				// Reopen the remembered region with its size intact.
				last ? Common.ShotLastRegion : null,
				Common, !Shot.ShotNoSave, !Shot.ShotNoPointer);
			if (taken is null)
				return;
			// While the capture overlay is open, the picture never opens for editing.
			var alreadyOpen = ShotSnipper.CaptureOverlayOpen();
			if (!taken.Saved)
			{
				// Show an unkept picture in a window, with save now as the main action.
				var keep = Shot.ShotEdit && !alreadyOpen;
				(keep ? Show(null) : Window)?.ShowUnsaved(taken, keep);
				return;
			}
			// The settings are read fresh at show time.
			Taken(taken, Shot.ShotEdit && !alreadyOpen);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// File errors reach the user only if a window exists. Every other failure is only
			// logged.
			Window?.Tell("저장하지 못했습니다 · " + ex.Message);
		}
		catch (Exception ex) { CrashGuard.Log("shot-hotkey", ex); }
	}

	/// <summary>
	/// Show a capture that was not kept. The hand-off file is read and deleted before the
	/// picture is drawn here.
	/// </summary>
	internal static void TakenUnsaved(string? temp, string planned, bool edit, bool copied)
	{
		var taken = ReadUnsaved(temp, planned, copied);
		if (taken is null)
			return;
		var keep = edit && !ShotSnipper.CaptureOverlayOpen();
		(keep ? Show(null) : Window)?.ShowUnsaved(taken, keep);
	}

	/// <summary>
	/// Read the hand-off capture and delete it. Only a png inside the unsaved folder is read.
	/// </summary>
	internal static ShotTaken? ReadUnsaved(string? temp, string planned, bool copied)
	{
		string path;
		// A path that cannot be normalized is rejected before any file is touched.
		try { path = Path.GetFullPath(temp ?? ""); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{ return null; }
		// Our own private folder, and only a png file: nothing else arrives by this message.
		var root = Path.GetFullPath(HotkeyActions.UnsavedFolder).TrimEnd(Path.DirectorySeparatorChar)
			+ Path.DirectorySeparatorChar;
		if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
			!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
			return null;
		byte[] png;
		try { png = File.ReadAllBytes(path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
		finally
		{
			// The file is deleted even when the read fails, so a hand-off file is not left behind.
			// A failed delete is ignored.
			try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
		BitmapSource bitmap;
		// A bad image is logged and dropped. Out-of-memory and stack overflow are left to
		// propagate.
		try { bitmap = ShotPainter.DecodePng(png); }
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
		{ CrashGuard.Log("shot-unsaved", ex); return null; }
		var note = $"찍었습니다 · 저장 끄기 · 파일로 남기지 않았습니다 · {bitmap.PixelWidth} × {bitmap.PixelHeight}" +
			(copied ? " · 클립보드에 복사" : " · 클립보드가 바빠 복사하지 못했습니다");
		// The planned name is what a deferred save writes.
		return new ShotTaken(planned, bitmap, note, png) { Saved = false };
	}

	public static void Taken(ShotTaken taken, bool edit)
	{
		// The paste happens only when the option is on and the window is not locked.
		Shot.Reload();
		// With no window, the lock test passes and the paste still happens. When the paste is
		// skipped, attach stays at its default.
		var attach = Shot.ShotToBoard && Window?.WindowLocked != true
			? ShotWindow.PasteToBoard(taken) : default;
		// Creates the window first so that ShowTaken has a target. Without edit, only an existing
		// window receives the capture.
		if (edit)
			Show(null);
		Window?.ShowTaken(taken, edit, attach);
	}

	public static ShotWindow? Show(string? frame)
	{
		// During a quit, this returns null, so callers using ?. do nothing.
		if (_quitting)
			return null;
		if (Window is null)
		{
			Window = new ShotWindow();
			// The sender's frame only matters for a brand-new window. Later shows ignore it.
			var open = SettingsBook<ShotSettings.State>.ParseFrame(frame) is var (x, y, w, h)
				? new Rect(x, y, w, h) as Rect? : null;
			// The saved frame wins over the sender's frame. The sender's frame is used when
			// nothing usable is saved.
			if (Shot.ShotBounds is { } savedFrame && SessionFrame.IsUsable(savedFrame))
				SessionFrame.Apply(Window, savedFrame);
			else if (open is { } sentFrame && SessionFrame.IsUsable(sentFrame))
				SessionFrame.Apply(Window, sentFrame);
			// A saved frame that was maximized opens maximized.
			if (Shot.ShotBounds is not null && Shot.ShotMaximized) Window.WindowState = WindowState.Maximized;
			Application.Current.MainWindow = Window;
			Window.Show();
			// The window is on screen from here on.
			Bench.Mark("shot-shown");
			AttachSignals(Window);
		}
		else if (!Window.IsVisible)
		{
			// Parked shows the window that was open when the tray hid it.
			Window.Unpark();
		}
		else if (Window.WindowState == WindowState.Minimized)
		{
			Window.WindowState = Shot.ShotMaximized ? WindowState.Maximized : WindowState.Normal;
		}
		// Unpark or a restore may have left the window hidden, so it is only brought forward when
		// visible.
		if (Window.IsVisible)
			WindowHelpers.BringToFront(Window);
		// A notice left from the last session is shown once, when the window comes forward.
		if (_trayNotice is { } notice)
		{
			// Cleared before Tell so the notice cannot be shown twice.
			_trayNotice = null;
			Window.Tell(notice);
		}
		CheckUpdatesIfDue();
		return Window;
	}

	internal static void CheckUpdatesIfDue() => AppUpdate.StartBackground(
		"AXI", false, null, null,
		// Defer while the window is on screen.
		() => Window is { IsVisible: true });

	/// <summary>
	/// Check by a timer while the tray has the app; the step only runs while the window is
	/// not on screen.
	/// </summary>
	public static void StartUpdateTimer()
	{
		CheckUpdatesIfDue();
		// The timer is built once. Repeated calls restart the same timer, and each tick is skipped
		// while the window is visible.
		_updateTimer ??= new(AppUpdate.TrayTick, System.Windows.Threading.DispatcherPriority.Background,
			(_, _) => { if (Window is not { IsVisible: true }) TrayUpdateAsync(); },
			System.Windows.Application.Current.Dispatcher);
		_updateTimer.Start();
	}

	static async Task TrayUpdateAsync()
	{
		// The window can open between the timer and the check.
		if (_quitting || !await AppUpdate.TrayStepAsync(TrayUpdateSafe))
			return;
		// Picture files are on disk already; the pending board changes reach the recovery
		// files before the exit, so nothing is saved again later.
		_quitting = true;
		// A tray update does not mark a relaunch. quit-if-hidden passes true instead.
		QuitForUpdate(false);
	}

	static bool TrayUpdateSafe()
	{
		if (_quitting || ShotTaker.Busy || ToolState.IsRecording
			|| AppUpdate.IdleFor() < AppUpdate.TrayIdle)
			return false;
		// Any visible window blocks the update, the settings window included.
		return System.Windows.Application.Current.Windows.OfType<Window>().Any(w => w.IsVisible)
			? false : BoardsWritten();
	}

	/// <summary>
	/// This app has no unsaved document state; only its boards and recovery files are checked.
	/// </summary>
	static bool BoardsWritten()
	{
		ShotBoards.FlushAll();
		// FlushAll runs first, so AnyDirty only reports boards that failed to write. Recovery
		// files are flushed only when no board is dirty.
		return !ShotBoards.AnyDirty && ShotWorkspace.Recovery.TryFlushAll();
	}

	public static void ReadTrayUpdate()
	{
		var (notice, failure) = AppUpdate.TakeTrayResult();
		// The notice waits for the next Show, while a failure is said in the tray right away.
		_trayNotice = notice;
		if (failure is not null)
			ShotTray.Say(failure);
	}

	// The tool wire.
	/// <summary>
	/// Run a message another app sent to this app.
	/// </summary>
	public static void OnToolMessage(ToolMessage message)
	{
		// Defer every action request while quitting. An activate or open request is kept
		// for the next session unless the quit is for an update.
		if (_quitting)
		{
			// During an update quit, no request is kept. Every other command is dropped while
			// quitting.
			if (!_quittingForUpdate && message.Cmd is "activate" or "open")
				Reopen = message;
			return;
		}
		switch (message.Cmd)
		{
			case "activate":
				// The sender can name a frame for a first show.
				Show(message.Frame);
				break;
			case "shot-taken":
				// A missing Edit flag counts as edit.
				if (message.Path is { } path && HotkeyActions.Load(path) is { } taken)
					Taken(taken, message.Edit is not false);
				break;
			case "shot-unsaved":
				// The picture has no file of its own: it arrives as a hand-off capture.
				if (message.Path is { } temp && message.Note is { } planned)
					TakenUnsaved(temp, planned, message.Edit is not false, message.Action == "copied");
				break;
			case "open":
				if (message.IsSend)
				{
					// A send shows the window even when no paths arrive.
					Show(message.Frame)?.ReceiveSent(message.Paths);
					break;
				}
				else if (message.Path is { } open && File.Exists(open)
					&& Show(message.Frame) is { } shown)
					shown.OpenFromTool(open);
				break;
			case "quit-if-hidden":
				// Leave only while no window is on screen and no capture is running.
				if (Window is not { IsVisible: true } && !ShotTaker.Busy
					&& AxPackage.IsMine(message.Path))
				{
					// Set before the shutdown so that messages arriving mid-shutdown take the
					// quitting branch.
					_quitting = true;
					QuitForUpdate(relaunch: true);
				}
				break;
		}
	}

	// The settings window.

	/// <summary>
	/// Open the settings window, or bring the open one forward at the given page.
	/// </summary>
	public static void OpenSettings(Window? owner, SettingsPage page = SettingsPage.General)
	{
		// A window that is not loaded is replaced with a new one.
		if (_settings is { IsLoaded: true } open)
		{
			if (open.Owner != owner) open.Owner = owner;
			if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
			open.ShowPage(page);
			open.Activate();
			return;
		}
		var w = new SettingsWindow(new ShotSettingsHost()) { Owner = owner };
		_settings = w;
		// Only the current window clears the field, so a stale Closed event cannot drop a newer
		// window.
		w.Closed += (_, _) => { if (ReferenceEquals(_settings, w)) _settings = null; };
		w.Show();
		// The page is chosen after Show.
		w.ShowPage(page);
	}

	// Quit through the tray.

	/// <summary>
	/// A declined confirmation cancels the exit.
	/// </summary>
	public static Task QuitAsync()
	{
		// Write the pending board changes before the confirmation.
		try { ShotBoards.FlushAll(); }
		catch (Exception ex) { CrashGuard.Log("shot-board-flush", ex); }
		var window = Window;
		if (!ShotWindow.ConfirmQuit(window?.IsVisible == true ? window : null))
		{
			// Declining resets the flag, so tool messages run normally again.
			_quitting = false;
			return Task.CompletedTask;
		}
		_quitting = true;
		// Clear Window first so nothing dispatched mid-close sees an open app.
		var closing = Window;
		Window = null; closing?.CloseQuietly();
		Application.Current.Shutdown();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Close for an update; the tray icon goes with the process.
	/// </summary>
	internal static void QuitForUpdate(bool relaunch = true)
	{
		// Set first so that OnToolMessage keeps no Reopen for the next session.
		_quittingForUpdate = true;
		if (relaunch)
			AppUpdate.MarkTrayRelaunch();
		ShotWindow.FlushForUpdate();
		var closing = Window;
		Window = null; closing?.CloseQuietly();
		Application.Current.Shutdown();
	}

	/// <summary>
	/// Hook the window for the reload signal other apps send. A window that is already hooked
	/// is left as it is.
	/// </summary>
	public static void AttachSignals(Window window)
	{
		if (ReferenceEquals(_signalWindow, window)) return;
		// Signals are marshalled to the dispatcher of the last hooked window.
		_signalWindow = window;
		HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle())?.AddHook(WndProc);
	}
	static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		// lParam carries the sender's process id, so this process's own broadcasts are ignored.
		// handled stays false, so other hooks still see the message.
		if (msg == ToolSignal.Message && wParam.ToInt32() == (int)ToolSignalKind.SettingsChanged
			&& lParam.ToInt32() != Environment.ProcessId)
			_signalWindow!.Dispatcher.BeginInvoke(() =>
			{
				// Re-read the common settings and the hotkeys.
				Common.Reload();
				Relay?.Reload();
			});
		return IntPtr.Zero;
	}
}
