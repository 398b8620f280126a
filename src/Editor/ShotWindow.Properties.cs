/*
 * Builds the editor's properties panel. BuildPropertiesNow clears PropertiesBody and reads the
 * kinds, style and selection that Targets returns. From those it appends titled groups of rows for
 * color, stroke, arrowheads, text, step badges, redaction, opacity, snapping and arrangement.
 * Group writes a heading, Section parks a label in _rowLabel, and the next Row consumes that
 * label, so each Section must come before the Row it names. The buttons made by Choice and Act
 * apply their change through the editor and then call RefreshProperties, so the whole panel is
 * rebuilt to show the new state.
 */
using EVRARO.Shot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using Shape = System.Windows.Shapes.Shape;

namespace EVRARO;

/// <summary>속성 줄 — 지금 도구나 고른 도형에 맞춰 색·선·글자·배치 칸을 세운다.</summary>
public partial class ShotWindow : Window
{
	/// <summary>
	/// Rebuilds everything from scratch and keeps nothing from earlier builds, which is why every
	/// click handler can just call RefreshProperties after changing state.
	/// </summary>
	private void BuildPropertiesNow()
	{
		PropertiesBody.Children.Clear();
		SyncColorChips();
		ShowAdjustStack();
		// Clearing and chip syncing happen before this check, so a missing editor or session still
		// ends with an empty, hidden panel.
		if (_editor is null || _session is null)
		{
			ShowProperties(false);
			return;
		}

		// kinds are the element kinds being styled. style is the style to display. selected tells
		// whether the values come from selected elements rather than from the current tool.
		var (kinds, style, target, selected) = Targets();
		var editor = _editor;
		// True when kinds contains at least one of the given kinds.
		bool Has(params ShotKind[] any) => any.Any(kinds.Contains);

		bool areaTool = editor.Tool is ShotTool.Marquee or ShotTool.Lasso;
		// The panel hides only when there is nothing to style, snapping is off and no marquee or
		// lasso tool is active. With snapping on and no kinds, the snap row is the only content.
		if (kinds.Count == 0 && !editor.SnapEnabled && !areaTool)
		{
			ShowProperties(false);
			return;
		}
		ShowProperties(true);
		if (areaTool) AreaModeSection();
		if (kinds.Count == 0)
		{
			if (editor.SnapEnabled) SnapSection();
			return;
		}

		bool shapes = Has(ShotKind.Rectangle, ShotKind.Ellipse, ShotKind.Diamond);
		bool lines = Has(ShotKind.Arrow, ShotKind.Line);

		Group("색");
		// Redact and Image have no stroke color, so this group is skipped only when every kind is
		// one of them. The label is "원" when all kinds are steps, "글자" when all are text or step,
		// and "선" otherwise.
		if (!kinds.All(k => k is ShotKind.Redact or ShotKind.Image))
		{
			Section(kinds.All(k => k == ShotKind.Step) ? "원"
				: kinds.All(k => k is ShotKind.Text or ShotKind.Step) ? "글자"
				: "선");
			Row(ColorRow(RowKey(ColorTarget.Stroke), style.Stroke, ColorTarget.Stroke));
		}

		if (shapes || kinds.Contains(ShotKind.Line))
		{
			Section("배경");
			Row(ColorRow("fill", style.Fill, ColorTarget.Fill));
			Section("채우기");
			Row(Choice(style.FillStyle, ShotFillStyle.Hatch, Hatch(1), "빗금", v => editor.ApplyStyle(s => s with { FillStyle = v })),
				Choice(style.FillStyle, ShotFillStyle.CrossHatch, Hatch(2), "교차 빗금", v => editor.ApplyStyle(s => s with { FillStyle = v })),
				Choice(style.FillStyle, ShotFillStyle.Solid, SolidSwatch(), "단색", v => editor.ApplyStyle(s => s with { FillStyle = v })));
		}

		if (shapes || lines || Has(ShotKind.Pencil, ShotKind.Highlighter))
		{
			Group("선");
			Section("굵기");
			bool highlight = kinds.All(k => k == ShotKind.Highlighter);
			bool paint = kinds.All(k => k is ShotKind.Pencil or ShotKind.Highlighter);
			void SetLevel(ShotStrokeLevel level) => editor.SetStrokeLevel(level, paint);

			// A selected element stores its stroke width in scene units, so it is multiplied by
			// Board.Zoom to get screen pixels. Sets made only of pencil and highlighter use the
			// stored width unscaled. Without a selection, the width is the active tool's default.
			double width = selected && target is not null
				? target.Style.StrokeWidth * (paint ? 1 : Board.Zoom)
				: highlight ? editor.HighlighterSize
				: paint ? editor.PencilSize
				: editor.StrokeScreen;

			// Preset levels are hidden for highlighter-only sets and for paint-only sets that mix
			// pencil with highlighter. They appear when any non-paint kind is present or when
			// every kind is a pencil.
			if (!highlight && (!paint || kinds.All(k => k == ShotKind.Pencil)))
			{
				var level = Nearest(width, kinds.Contains(ShotKind.Pencil));
				var levels = new List<UIElement>
				{
					Choice(level, ShotStrokeLevel.Thin, Bar(1.5), "얇게", SetLevel),
					Choice(level, ShotStrokeLevel.Regular, Bar(3), "보통", SetLevel),
					Choice(level, ShotStrokeLevel.Bold, Bar(5), "굵게", SetLevel),
				};
				// The ExtraBold preset is offered only when a pencil is among the kinds.
				if (kinds.Contains(ShotKind.Pencil))
					levels.Add(Choice(level, ShotStrokeLevel.ExtraBold, Bar(8), "아주 굵게 · 칠하기", SetLevel));
				Row(levels.ToArray());
			}
			Row(SliderRow(StrokeSlider(width, highlight, paint)));

			if (kinds.All(k => k == ShotKind.Pencil))
			{
				// This caption is added straight to the panel rather than through Row, so it sits
				// on its own line above the smoothing slider.
				PropertiesBody.Children.Add(new TextBlock { Text = "손떨림 보정", FontSize = 11, Foreground = LabelBrush, Margin = new Thickness(0, 6, 0, 0) });
				Row(SliderRow(SmoothingSlider(selected && target is not null ? target.Style.Smoothing : editor.Smoothing)));
			}
		}

		if (shapes || lines)
		{
			Section("종류");
			Row(Choice(style.StrokeStyle, ShotStrokeStyle.Solid, Dash(null), "실선", v => editor.ApplyStyle(s => s with { StrokeStyle = v })),
				Choice(style.StrokeStyle, ShotStrokeStyle.Dashed, Dash(new[] { 3.0, 2.0 }), "점선", v => editor.ApplyStyle(s => s with { StrokeStyle = v })),
				Choice(style.StrokeStyle, ShotStrokeStyle.Dotted, Dash(new[] { 0.5, 2.0 }), "점", v => editor.ApplyStyle(s => s with { StrokeStyle = v })));

			if (shapes || kinds.Contains(ShotKind.Line))
			{
				Section("선 위치");
				Row(Choice(style.StrokeAlign, ShotStrokeAlign.Inside, "안", "선을 모양 안쪽으로", v => editor.ApplyStyle(s => s with { StrokeAlign = v })),
					Choice(style.StrokeAlign, ShotStrokeAlign.Center, "중", "선을 모양 가운데로", v => editor.ApplyStyle(s => s with { StrokeAlign = v })),
					Choice(style.StrokeAlign, ShotStrokeAlign.Outside, "밖", "선을 모양 바깥쪽으로", v => editor.ApplyStyle(s => s with { StrokeAlign = v })));
			}

			Section("긋기");
			Row(Choice(style.Roughness, 0, Wave(0), "깔끔하게", v => editor.ApplyStyle(s => s with { Roughness = v })),
				Choice(style.Roughness, 1, Wave(1), "손그림", v => editor.ApplyStyle(s => s with { Roughness = v })),
				Choice(style.Roughness, 2, Wave(2), "거칠게", v => editor.ApplyStyle(s => s with { Roughness = v })));
		}

		if (Has(ShotKind.Rectangle, ShotKind.Ellipse))
		{
			Section("모서리");
			Row(Choice(style.Edges, ShotEdges.Sharp, Corner(false), "뾰족하게", v => editor.ApplyStyle(s => s with { Edges = v })),
				Choice(style.Edges, ShotEdges.Round, Corner(true), "둥글게", v => editor.ApplyStyle(s => s with { Edges = v })));
		}

		if (kinds.Contains(ShotKind.Arrow))
		{
			void SetArrowType(ShotArrowType v) => editor.ApplyStyle(s => s with { ArrowType = v });

			Group("화살표");
			Section("모양");
			Row(Choice(style.ArrowType, ShotArrowType.Straight, PropIcon("Icon.Arrow"), "직선", SetArrowType),
				Choice(style.ArrowType, ShotArrowType.Curved, Curve(), "곡선", SetArrowType));
			Section("시작");
			Row(Heads(style.StartHead, v => editor.ApplyStyle(s => s with { StartHead = v })));
			Section("끝");
			Row(Heads(style.EndHead, v => editor.ApplyStyle(s => s with { EndHead = v })));
		}
		else if (kinds.Contains(ShotKind.Line))
		{
			Group("화살표");
			// For lines, straight versus curved is stored in Edges, not ArrowType. The choice is
			// hidden while the Elbow tool is drawing with nothing selected.
			if (selected || editor.Tool != ShotTool.Elbow)
			{
				Section("모양");
				Row(Choice(style.Edges, ShotEdges.Sharp, PropIcon("Icon.Arrow"), "직선", v => editor.ApplyStyle(s => s with { Edges = v })),
					Choice(style.Edges, ShotEdges.Round, Curve(), "곡선", v => editor.ApplyStyle(s => s with { Edges = v })));
			}
			Section("시작");
			Row(Heads(style.StartHead, v => editor.ApplyStyle(s => s with { StartHead = v })));
			Section("끝");
			Row(Heads(style.EndHead, v => editor.ApplyStyle(s => s with { EndHead = v })));
		}

		if (Has(ShotKind.Text))
		{
			Group("글자");
			Section("크기");
			// Takes the first selected text element's font size in screen pixels. If none is found
			// the size is 0, and then no size preset shows as checked.
			double size = selected
				? (_session.Scene.Elements.FirstOrDefault(e => e.Kind == ShotKind.Text && editor.IsSelected(e))?.FontSize ?? 0) * Board.Zoom
				: editor.FontSizeScreen;
			Row(SizeChoice("S", 16, size), SizeChoice("M", 20, size), SizeChoice("L", 28, size), SizeChoice("XL", 36, size));
			Section("정렬");
			Row(Choice(style.TextAlign, ShotTextAlign.Left, PropIcon("Icon.AlignLeft"), "왼쪽", v => editor.ApplyStyle(s => s with { TextAlign = v })),
				Choice(style.TextAlign, ShotTextAlign.Center, PropIcon("Icon.AlignCenter"), "가운데", v => editor.ApplyStyle(s => s with { TextAlign = v })),
				Choice(style.TextAlign, ShotTextAlign.Right, PropIcon("Icon.AlignRight"), "오른쪽", v => editor.ApplyStyle(s => s with { TextAlign = v })));
		}

		if (kinds.Contains(ShotKind.Step))
		{
			Group("번호 딱지");
			Section("크기");
			// The badge's Width, scaled by zoom, drives the slider; without a selected step badge
			// the tool default is used.
			var badge = selected ? editor.SelectedElements.FirstOrDefault(e => e.Kind == ShotKind.Step) : null;
			Row(SliderRow(StepSizeSlider(badge is not null ? badge.Width * Board.Zoom : editor.StepSizeScreen)));
			Section("테두리");
			Row(ColorRow("ring", style.StepRing, ColorTarget.StepRing));
			// The ring width slider appears only when the ring color is not transparent.
			if (!style.StepRing.IsTransparent)
			{
				Section("테두리 굵기");
				// Snaps the ring width to halves: 3.3 doubles to 6.6, rounds to 7 and halves back
				// to 3.5.
				Row(SliderRow(Slider(1, 12, style.StepRingWidth, (s, v) => s with { StepRingWidth = Math.Round(v * 2) / 2 }, 0.5, null)));
			}
			Section("숫자");
			Row(ColorRow("stepink", style.StepInk, ColorTarget.StepInk));
		}

		if (kinds.Contains(ShotKind.Redact))
		{
			Group("가리기");
			Section("방식");
			Row(Choice(style.Effect, ShotEffect.Pixelate, PropIcon("Icon.Pixelate"), "모자이크", v => editor.ApplyStyle(s => s with { Effect = v })),
				Choice(style.Effect, ShotEffect.Blur, Text("흐림"), "흐림", v => editor.ApplyStyle(s => s with { Effect = v })));
			Section("세기");
			Row(SliderRow(Slider(2, 80, style.EffectStrength, (s, v) => s with { EffectStrength = v }, 1, null)));
		}

		Group("표시");
		Section("불투명도");
		Row(SliderRow(Slider(0, 100, style.Opacity, (s, v) => s with { Opacity = (int)Math.Round(v) }, 1, null)));

		SnapSection();
		// Everything below acts on selected elements, so the arrangement rows appear only when
		// something is selected.
		if (!selected) return;

		Group("배치");
		Section("차례");
		Row(Act("Icon.LayerToBack", "맨 뒤로 · Ctrl+Shift+[", () => editor.SendToBack()),
			Act("Icon.LayerBackward", "뒤로 · Ctrl+[", () => editor.SendBackward()),
			Act("Icon.LayerForward", "앞으로 · Ctrl+]", () => editor.BringForward()),
			Act("Icon.LayerToFront", "맨 앞으로 · Ctrl+Shift+]", () => editor.BringToFront()));

		Section("동작");
		// The selection counts as grouped if any element has a group id. It counts as locked only
		// if every element is locked, so a mixed selection offers "잠그기".
		bool grouped = editor.SelectedElements.Any(e => !e.GroupIds.IsEmpty);
		bool locked = editor.SelectedElements.All(e => e.Locked);
		Row(Act("Icon.Duplicate", "복제 · Ctrl+D · Alt+끌기", editor.Duplicate),
			Act("Icon.Trash", "지우기 · Delete", editor.Delete),
			Act("Icon.Group", grouped ? "묶음 풀기 · Ctrl+Shift+G" : "묶기 · Ctrl+G", grouped ? new Action(editor.Ungroup) : editor.Group),
			Act(locked ? "Icon.Lock" : "Icon.Unlock", locked ? "잠금 풀기 · Ctrl+Shift+L" : "잠그기 · Ctrl+Shift+L", editor.ToggleLock));
	}

	private void SnapSection()
	{
		// Reads _editor without a null check; both calls in BuildPropertiesNow come after its null
		// test.
		var editor = _editor;
		Section("스냅");
		Row(Choice(editor.SnapEnabled, false, Text("끔"), "스냅 끔 · 끄는 중 Ctrl 을 누르면 잠시 켬 · Alt+S", v => editor.SnapEnabled = v),
			Choice(editor.SnapEnabled, true, Text("켬"), "스냅 켬 · 다른 도형의 모서리 · 가운데 · 변, 바탕 가장자리 · 가운데에 붙기 · Alt+S", v => editor.SnapEnabled = v));
	}

	private void Group(string title)
	{
		// The first group gets no divider and a smaller top margin. Each later group gets a
		// 1-pixel rule whose negative margins extend it 12 units past each side.
		bool first = PropertiesBody.Children.Count == 0;
		if (!first)
			PropertiesBody.Children.Add(new Border { Height = 1, Background = RuleBrush, Margin = new Thickness(-12, 10, -12, 0) });
		PropertiesBody.Children.Add(new TextBlock
		{
			Text = title,
			FontSize = 11,
			FontWeight = FontWeights.SemiBold,
			Foreground = GroupBrush,
			Margin = new Thickness(0, first ? 2 : 10, 0, 4),
		});
	}

	/// <summary>
	/// Only records the label; nothing is drawn until the next Row, which uses the label and then
	/// clears it.
	/// </summary>
	private void Section(string title) => _rowLabel = title;

	private void Row(params UIElement[] children)
	{
		var grid = new Grid { MinHeight = RowHeight };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// A null label shows as an empty cell, so rows without a Section still keep their content
		// aligned in the second column.
		grid.Children.Add(new TextBlock
		{
			Text = _rowLabel ?? "",
			FontSize = 11,
			Foreground = LabelBrush,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		});
		_rowLabel = null;

		UIElement content;
		// ToggleButton and Button both derive from ButtonBase, so rows made only of Choice and Act
		// buttons are wrapped in one bordered, segmented strip. An empty children array also
		// passes this test and gives an empty strip.
		if (children.All(c => c is ButtonBase))
		{
			var segments = new StackPanel { Orientation = Orientation.Horizontal };
			foreach (var child in children) segments.Children.Add(child);
			content = new Border
			{
				Background = SegmentBack,
				BorderBrush = SegmentEdge,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(2),
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Child = segments,
			};
		}
		else if (children is [FrameworkElement { HorizontalAlignment: HorizontalAlignment.Stretch } single])
		{
			content = single;
		}
		else
		{
			var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			foreach (var child in children) stack.Children.Add(child);
			content = stack;
		}

		Grid.SetColumn(content, 1);
		grid.Children.Add(content);
		PropertiesBody.Children.Add(grid);
	}

	private static FrameworkElement SliderRow(Slider slider)
	{
		var value = new TextBlock
		{
			FontSize = 11,
			Foreground = LabelBrush,
			Width = 28,
			TextAlignment = TextAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			Text = $"{slider.Value:0}",
		};
		// The number beside the slider follows its value as it moves and is formatted with no
		// decimal places.
		slider.ValueChanged += (_, e) => value.Text = $"{e.NewValue:0}";
		slider.VerticalAlignment = VerticalAlignment.Center;

		var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.Children.Add(slider);
		Grid.SetColumn(value, 1);
		grid.Children.Add(value);
		return grid;
	}

	private ToggleButton Choice<T>(T current, T value, object content, string tip, Action<T> apply)
	{
		// A button starts checked when current equals its own value under default equality.
		// Clicking a checked button applies its value again.
		var button = new ToggleButton
		{
			Style = (Style)FindResource("PropButton"),
			Content = content,
			ToolTip = tip,
			IsChecked = EqualityComparer<T>.Default.Equals(current, value),
		};
		// apply changes the editor, then RefreshProperties rebuilds the panel so the checked
		// states match the new style.
		button.Click += (_, _) =>
		{
			apply(value);
			RefreshProperties();
		};
		return button;
	}

	private void AreaModeSection()
	{
		var editor = _editor;
		// Changing AreaOption only sets the editor's mode; the panel refresh comes from the Click
		// handler in Choice.
		void SetMode(AreaMode mode) => editor.AreaOption = mode;

		Group("선택");
		Section("방식");
		Row(Choice(editor.AreaOption, AreaMode.New, Text("새로"), "새 선택", SetMode),
			Choice(editor.AreaOption, AreaMode.Add, Text("+"), "더하기 · Shift+끌기", SetMode),
			Choice(editor.AreaOption, AreaMode.Subtract, Text("−"), "빼기 · Alt+끌기", SetMode),
			Choice(editor.AreaOption, AreaMode.Intersect, Text("∩"), "교차 · Shift+Alt+끌기", SetMode));
	}

	/// <summary>
	/// A current size within 2 pixels of a preset maps to that preset, so it shows as checked; any
	/// other size maps to -1, which matches nothing. At 21, M (20) is checked and L (28) is not.
	/// </summary>
	private ToggleButton SizeChoice(string label, double px, double current) =>
		Choice(Math.Abs(current - px) < 2 ? px : -1, px, Text(label), "글자 크기 " + label + " · Ctrl+Shift+< >", v => _editor.SetFontSize(v));

	/// <summary>
	/// Unlike Choice, this is a plain button with no checked state; it runs the action and then
	/// rebuilds the panel.
	/// </summary>
	private Button Act(string icon, string tip, Action act)
	{
		var button = new Button
		{
			Style = (Style)FindResource("PropAct"),
			Content = PropIcon(icon),
			ToolTip = tip,
		};
		button.Click += (_, _) =>
		{
			act();
			RefreshProperties();
		};
		return button;
	}

	/// <summary>
	/// Five arrowhead choices share one apply callback, so the same helper serves both the start
	/// head and the end head.
	/// </summary>
	private UIElement[] Heads(ShotArrowhead current, Action<ShotArrowhead> apply) =>
	[
		Choice(current, ShotArrowhead.None, Text("없음"), "없음", apply),
		Choice(current, ShotArrowhead.Arrow, Head("M4,12H18 M13,7L18,12L13,17"), "화살", apply),
		Choice(current, ShotArrowhead.Triangle, Head("M4,12H13 M13,7L19,12L13,17Z", true), "삼각형", apply),
		Choice(current, ShotArrowhead.Circle, Head("M4,12H12 M16,9A3,3 0 1,0 16,15A3,3 0 1,0 16,9Z", true), "동그라미", apply),
		Choice(current, ShotArrowhead.Bar, Head("M4,12H17 M17,6V18"), "막대", apply),
	];

	private Path PropIcon(string key) => IconPath(key, 14);

	/// <summary>
	/// Icon geometry comes from the path strings as given and is scaled uniformly into a 14-by-14
	/// box.
	/// </summary>
	private Path Head(string figures, bool fill = false)
	{
		var path = new Path
		{
			Style = (Style)FindResource(fill ? "IconFilled" : "Icon"),
			Width = 14,
			Height = 14,
			Stretch = Stretch.Uniform,
			Data = Geometry.Parse(figures),
		};
		if (fill)
		{
			path.StrokeThickness = 1.5;
			// Filled heads bind Stroke to their own Fill, so the outline always matches the fill
			// color that the IconFilled style sets.
			path.SetBinding(Shape.StrokeProperty, new Binding("Fill") { Source = path });
		}
		return path;
	}

	/// <summary>
	/// Short text used as button content, with side margins so labels don't touch the segment
	/// edges.
	/// </summary>
	private static TextBlock Text(string text) => new()
	{
		Text = text,
		FontSize = 10.5,
		FontWeight = FontWeights.SemiBold,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(5, 0, 5, 0),
	};

	/// <summary>
	/// thickness sets the bar height, and corner radii of half that give it fully rounded ends.
	/// </summary>
	private static Rectangle Bar(double thickness) => new()
	{
		Width = 14,
		Height = thickness,
		RadiusX = thickness / 2,
		RadiusY = thickness / 2,
		Fill = Brushes.Gainsboro,
	};
}
