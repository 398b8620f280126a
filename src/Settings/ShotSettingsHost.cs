/*
 * Builds the capture tab of the settings window from ShotHost.Shot. It offers three checkboxes
 * (paste to board, copy to clipboard, show after capture) and a combo for the capture button's
 * delay. Each control writes its value back as soon as it changes. A failed write is reported
 * through the main window's Tell and does not throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVRARO;

/// <summary>
/// axi's extra settings: what the flow checkboxes do after a hotkey capture.
/// </summary>
public sealed class ShotSettingsHost : CommonSettingsHost, ISettingsHost
{
	/// <summary>
	/// The shortcut groups this app answers.
	/// </summary>
	static readonly IReadOnlyList<ShortcutDef> Rows =
		[.. Shortcuts.All.Where(s => s.Group is "이미지" or "창 전환" or "LIST EXPLORER")];

	public override SettingsAbout About { get; } = SettingsAbout.For("axi");

	/// <summary>
	/// The relay is passed as a lambda, so it is read on each call, and a relay started or stopped
	/// later is still seen.
	/// </summary>
	public ShotSettingsHost() : base(ShotHost.Common, () => ShotHost.Relay,
		text => ShotHost.Window?.Tell(text)) { }

	public override IReadOnlyList<ShortcutDef> ShortcutRows => Rows;

	public string ToolPageTitle => "캡처";

	public FrameworkElement BuildToolPage()
	{
		var shot = ShotHost.Shot;
		// Reloads before the values below are read, so the boxes start from a fresh read of the
		// settings.
		shot.Reload();
		var panel = new StackPanel();
		panel.Children.Add(new TextBlock
		{
			Text = "찍은 뒤 할 일 · 캡처 단추와 어디서나 찍는 단축키 모두 이것을 따릅니다.",
			Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)),
			FontSize = 11, Margin = new Thickness(0, 2, 0, 12), TextWrapping = TextWrapping.Wrap,
		});
		var board = Check("보드에 붙이기", shot.ShotToBoard,
			"찍은 그림을 지금 보드의 보이는 가운데에 이미지로 붙입니다 · 캡처 파일은 따로 남습니다");
		var copy = Check("클립보드에도 복사", shot.ShotCopy,
			"찍은 그림을 클립보드에도 넣습니다 · 다른 프로그램에 Ctrl+V 로 바로 붙습니다");
		var edit = Check("찍은 뒤 바로 보기", shot.ShotEdit,
			"찍은 뒤 이미지 창으로 와서 보여 줍니다 · 보드에 붙이기가 켜져 있으면 보드를, 꺼져 있으면 오늘 날짜 폴더 목록에서 그 캡처를 고릅니다");
		foreach (var check in new[]
		{
			board, copy, edit,
		})
		{
			// Any click saves all three boxes. Copy and edit go through SetShotAfter, and the
			// board box goes through its own setter.
			check.Click += delegate
			{
				try
				{
					shot.SetShotAfter(copy.IsChecked == true, edit.IsChecked == true);
					shot.SetShotToBoard(board.IsChecked == true);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{ ShotHost.Window?.Tell("설정을 저장하지 못했습니다 · " + ex.Message); }
			};
			panel.Children.Add(check);
		}
		panel.Children.Add(DelayRow(shot));
		return panel;
	}

	/// <summary>
	/// The delay combo applies to the capture button only; the global hotkeys stay instant. The
	/// label leads and the seconds trail, so the reading order says both.
	/// </summary>
	static FrameworkElement DelayRow(ShotSettings shot)
	{
		var choice = new ComboBox
		{
			Width = 96, VerticalContentAlignment = VerticalAlignment.Center,
			ToolTip = "캡처 단추를 누른 뒤 몇 초 기다렸다 찍을지 · 그 사이 메뉴를 펼쳐 두면 펼친 채 찍힌다 · 세는 창을 누르면 그만둔다 · 어디서나 찍는 단축키는 늘 바로 찍습니다",
		};
		foreach (var seconds in ShotSettings.Delays)
			choice.Items.Add(new ComboBoxItem
			{
				Content = seconds == 0 ? "바로" : $"{seconds}초 뒤", Tag = seconds,
			});
		// IndexOf returns -1 when the stored delay is not among Delays, and Math.Max then selects
		// the first entry.
		choice.SelectedIndex = Math.Max(0, Array.IndexOf(ShotSettings.Delays, shot.ShotDelay));
		choice.SelectionChanged += (_, _) =>
		{
			// Returns when nothing is selected or the tag is not an int, so no delay is written.
			if (choice.SelectedItem is not ComboBoxItem { Tag: int seconds })
				return;
			try { shot.SetShotDelay(seconds); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{ ShotHost.Window?.Tell("설정을 저장하지 못했습니다 · " + ex.Message); }
		};
		var row = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
		// The combo is docked right before it is added, so the label added last fills the rest of
		// the row.
		DockPanel.SetDock(choice, Dock.Right);
		row.Children.Add(choice);
		row.Children.Add(new TextBlock { Text = "캡처 단추 지연", VerticalAlignment = VerticalAlignment.Center });
		return row;
	}

	static CheckBox Check(string label, bool on, string tip) => new()
	{
		Content = label, IsChecked = on, ToolTip = tip, Margin = new Thickness(0, 0, 0, 10),
	};
}
