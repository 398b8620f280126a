/*
 * Builds the adjustment panel for the active adjustment: BuildAdjustBody reads the current
 * AdjustState, clears AdjustBody and fills it with label rows, value boxes and AdjustBar sliders
 * for the chosen ShotAdjustKind, always ending with the Amount row. Each control writes its edits
 * back through SetAdjust as a new ShotAdjustment made with a record `with` expression. Each
 * control also registers a closure in st.Syncs that re-reads st.Value. When those closures run,
 * boxes and handles follow changes made elsewhere. The Levels section adds a histogram plot, wired
 * to st.Repaint, and maps a midtone slider position to a gamma value and back.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow
{
   /// <summary>
   /// Clears the panel together with st.Repaint and st.Syncs before rebuilding. If they were not
   /// cleared, closures from an earlier build would keep updating controls that are no longer on
   /// screen. Returns quietly when no adjustment is open.
   /// </summary>
   void BuildAdjustBody()
   {
      var st = _adjust;
      if (st == null) return;
      AdjustBody.Children.Clear();
      st.Repaint = null;
      st.Syncs.Clear();
      switch (st.Kind)
      {
         case ShotAdjustKind.BrightnessContrast:
            AdjOne("Brightness", -150, 150, 1, "0", 0,
                  v => v.Brightness, (v, x) => v with { Brightness = x }, PlainTrack);
            AdjOne("Contrast", -50, 100, 1, "0", 0,
                  v => v.Contrast, (v, x) => v with { Contrast = x }, PlainTrack);
            AdjCheck("Use Legacy", st.Value.Legacy, x => SetAdjust(_adjust!.Value with { Legacy = x }));
            break;
         case ShotAdjustKind.Exposure:
            AdjOne("Exposure", -20, 20, 0.01, "0.00", 0, v => v.Exposure, (v, x) => v with { Exposure = x }, PlainTrack);
            AdjOne("Offset", -0.5, 0.5, 0.0001, "0.0000", 0, v => v.ExposureOffset, (v, x) => v with { ExposureOffset = x }, PlainTrack);
            AdjOne("Gamma", 0.01, 9.99, 0.01, "0.00", 1, v => v.GammaCorrection, (v, x) => v with { GammaCorrection = x }, PlainTrack);
            break;
         case ShotAdjustKind.HueSaturation:
            AdjOne("Hue", -180, 180, 1, "0", 0, v => v.Hue, (v, x) => v with { Hue = x }, Rainbow(0));
            AdjOne("Saturation", -100, 100, 1, "0", 0, v => v.Saturation, (v, x) => v with { Saturation = x },
                  Ramp(Color.FromRgb(0x7C, 0x76, 0x76), Color.FromRgb(0xF0, 0x10, 0x10)));
            AdjOne("Lightness", -100, 100, 1, "0", 0, v => v.Lightness, (v, x) => v with { Lightness = x },
                  Ramp(Color.FromRgb(0x0C, 0x0C, 0x0C), Color.FromRgb(0xF4, 0xF4, 0xF4)));
            AdjHueBars(st);
            break;
         case ShotAdjustKind.ColorBalance:
            AdjColorBalance(st);
            break;
         case ShotAdjustKind.Levels:
            AdjLevels(st);
            break;
         case ShotAdjustKind.Curves:
            AdjChoice("Channel", ["RGB", "Red", "Green", "Blue"], st.Channel, c => SwitchChannel(st, c),
                  "Auto", () => AutoCurve(st));
            AdjCurveEditor(st);
            break;
      }
      // The Amount row is appended after the kind-specific rows for every kind, including any kind
      // that has no case in the switch.
      AdjAmount(st);
   }

   /// <summary>
   /// Returns a value box that is not yet placed in the panel, so callers can dock or group it. Fmt
   /// prefixes "+" only for positive values when signed is set. For example, 5 with format "0"
   /// shows "+5", while 0 shows "0" and -5 shows "-5".
   /// </summary>
   TextBox AdjBox(string name, double min, double max, string format, Func<ShotAdjustment, double> read,
         Func<ShotAdjustment, double, ShotAdjustment> write, double width = 58, bool signed = true)
   {
      var st = _adjust!;
      string Fmt(double v)
      {
         var text = v.ToString(format);
         return signed && v > 0 ? "+" + text : text;
      }
      var box = new TextBox
      {
         Width = width,
         FontSize = 11, FontFamily = ValueFont,
         Padding = new Thickness(3, 1, 3, 1),
         TextAlignment = TextAlignment.Right,
         Background = Brushes.Transparent,
         BorderThickness = new Thickness(0),
         Foreground = AdjText,
         CaretBrush = AdjText,
         Text = Fmt(read(st.Value)),
      };
      // The hover highlight applies only while the box is not being edited. Once focused, the box
      // keeps the look set by GotKeyboardFocus.
      box.MouseEnter += (_, _) => { if (!box.IsKeyboardFocusWithin) { box.Background = AdjStroke; box.Foreground = AdjField; box.CaretBrush = AdjField; } };
      box.MouseLeave += (_, _) => { if (!box.IsKeyboardFocusWithin) { box.Background = Brushes.Transparent; box.Foreground = AdjText; box.CaretBrush = AdjText; } };
      box.GotKeyboardFocus += (_, _) => { box.Background = Brushes.Transparent; box.Foreground = AdjEmboss; box.CaretBrush = AdjEmboss; };
      AutomationProperties.SetName(box, name);
      box.KeyDown += (_, e) =>
      {
         if (e.Key != Key.Return) return;
         // Trailing % and ° are trimmed so the displayed suffixes can be left in place. Parsed
         // values are clamped to [min, max] before write; for example, 300 typed into Brightness
         // becomes 150. Text that does not parse changes nothing, and the lost-focus handler then
         // restores the formatted value.
         if (double.TryParse(box.Text.TrimEnd('%', '°'), out var v)) SetAdjust(write(_adjust!.Value, Math.Clamp(v, min, max)));
         // Briefly making the box unfocusable lets the deferred callback move focus to ImageView.
         // That move raises LostKeyboardFocus, which reformats the text from the stored value.
         box.Focusable = false;
         Dispatcher.BeginInvoke(() => { box.Focusable = true; Keyboard.Focus(ImageView); });
      };
      box.LostKeyboardFocus += (_, _) =>
      {
         box.Background = Brushes.Transparent; box.Foreground = AdjText; box.CaretBrush = AdjText;
         // Reads _adjust again rather than the captured st, so the text shows the value as it
         // stands after any SetAdjust from the Enter handler.
         box.Text = Fmt(read(_adjust!.Value));
      };
      st.Syncs.Add(() => box.Text = Fmt(read(st.Value)));
      return box;
   }

   /// <summary>
   /// Adds one labelled row (value box on the right) followed by a single-handle slider whose track
   /// uses the given brush. The box and the slider both read and write through the same read/write
   /// pair.
   /// </summary>
   void AdjOne(
         string label, double min, double max, double step, string format, double reset, Func<ShotAdjustment, double> read,
         Func<ShotAdjustment, double, ShotAdjustment> write, Brush track)
   {
      var st = _adjust;
      if (st == null) return;
      var row = new DockPanel { Margin = new Thickness(0, 10, 0, 1) };
      var box = AdjBox(label, min, max, format, read, write);
      DockPanel.SetDock(box, Dock.Right);
      row.Children.Add(box);
      row.Children.Add(new TextBlock
      {
         Text = label, FontSize = 11, Foreground = AdjLabel,
         VerticalAlignment = VerticalAlignment.Center,
      });
      var bar = new AdjustBar(min, max, track, [new AdjustBar.Handle(read(st.Value), HandleWhite)])
      {
         // Reset ignores the handle index and always returns the kind's default. Zero is set only
         // when that default lies strictly inside the range. Gamma's default of 1 in 0.01–9.99
         // qualifies; a default equal to min or max would give null.
         Step = step, Reset = _ => reset,
         Zero = reset > min && reset < max ? reset : null,
      };
      AutomationProperties.SetName(bar, label);
      bar.Moved += (_, v) => SetAdjust(write(_adjust!.Value, v));
      st.Syncs.Add(() => bar.Show(0, read(st.Value)));
      AdjustBody.Children.Add(row);
      AdjustBody.Children.Add(bar);
   }

   /// <summary>
   /// The Amount row is built by hand instead of through AdjBox because it stores an integer
   /// percentage outside the read/write delegate pattern.
   /// </summary>
   void AdjAmount(AdjustState st)
   {
      // Negative side margins let the separator extend 10px past the panel padding on both sides.
      AdjustBody.Children.Add(new Border
      {
         Height = 1, Background = AdjGrid,
         Margin = new Thickness(-10, 16, -10, 0),
      }); // continuous under the 14px inline gap
      var row = new DockPanel { Margin = new Thickness(0, 8, 0, 1) };
      var box = new TextBox
      {
         Width = 58,
         FontSize = 11, FontFamily = ValueFont,
         Padding = new Thickness(3, 1, 3, 1),
         TextAlignment = TextAlignment.Right,
         Background = Brushes.Transparent,
         BorderThickness = new Thickness(0),
         Foreground = AdjText,
         CaretBrush = AdjText,
         Text = st.Amount + "%",
      };
      AutomationProperties.SetName(box, "Amount");
      box.KeyDown += (_, e) =>
      {
         if (e.Key != Key.Return) return;
         // Input is clamped to 0–100 and rounded to an integer; for example, "99.6%" stores 100.
         if (double.TryParse(box.Text.TrimEnd('%'), out var v)) SetAdjust(_adjust!.Value with { Amount = (int)Math.Round(Math.Clamp(v, 0, 100)) });
         box.Focusable = false;
         Dispatcher.BeginInvoke(() => { box.Focusable = true; Keyboard.Focus(ImageView); });
      };
      box.LostKeyboardFocus += (_, _) =>
      {
         box.Background = Brushes.Transparent; box.Foreground = AdjText; box.CaretBrush = AdjText;
         box.Text = st.Amount + "%";
      };
      box.MouseEnter += (_, _) => { if (!box.IsKeyboardFocusWithin) { box.Background = AdjStroke; box.Foreground = AdjField; box.CaretBrush = AdjField; } };
      box.MouseLeave += (_, _) => { if (!box.IsKeyboardFocusWithin) { box.Background = Brushes.Transparent; box.Foreground = AdjText; box.CaretBrush = AdjText; } };
      DockPanel.SetDock(box, Dock.Right);
      row.Children.Add(box);
      row.Children.Add(new TextBlock
      {
         Text = "Amount", FontSize = 11, Foreground = AdjLabel,
         VerticalAlignment = VerticalAlignment.Center,
         ToolTip = "이 조정을 앞 그림과 섞는 정도 · 100% 면 다",
      });
      // Resetting the slider restores full strength (100).
      var bar = new AdjustBar(0, 100, AmountFill, [new AdjustBar.Handle(st.Amount, HandleWhite)])
      {
         Reset = _ => 100,
      };
      AutomationProperties.SetName(bar, "Amount");
      // Slider positions are rounded to whole percents before storing, matching the box.
      bar.Moved += (_, v) => SetAdjust(_adjust!.Value with { Amount = (int)Math.Round(v) });
      st.Syncs.Add(() =>
      {
         bar.Show(0, st.Amount);
         // The text is left alone while the user is typing in the box, so a sync triggered by
         // another control does not overwrite a half-entered number.
         if (!box.IsKeyboardFocusWithin) box.Text = st.Amount + "%";
      });
      AdjustBody.Children.Add(row);
      AdjustBody.Children.Add(bar);
   }

   void AdjCheck(string label, bool on, Action<bool> set)
   {
      var check = new CheckBox
      {
         Content = label, IsChecked = on,
         Margin = new Thickness(0, 12, 0, 0),
         Style = TryFindResource("BarCheck") as Style,
      };
      // IsChecked == true turns an indeterminate (null) state into false.
      check.Click += (_, _) => set(check.IsChecked == true);
      AdjustBody.Children.Add(check);
   }

   /// <summary>
   /// Adds a label, a combo box and an optional action button on one row, and returns the combo.
   /// The button is added only when both action and run are given.
   /// </summary>
   ComboBox AdjChoice(string label, string[] items, int selected, Action<int> pick, string? action = null, Action? run = null)
   {
      var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
      if (action != null && run != null)
      {
         var b = new Button
         {
            Content = action, MinWidth = 44, Margin = new Thickness(6, 0, 0, 0),
            FontSize = 11,
         };
         b.Click += (_, _) => run();
         DockPanel.SetDock(b, Dock.Right);
         row.Children.Add(b);
      }
      var combo = new ComboBox
      {
         Width = 70,
         FontSize = 11,
      };
      foreach (var item in items) combo.Items.Add(item);
      // items must be non-empty. With zero items the upper bound becomes -1, and Math.Clamp throws
      // when max is below min.
      combo.SelectedIndex = Math.Clamp(selected, 0, items.Length - 1);
      // Compares against the index passed in at build time. Selecting that same index again never
      // calls pick, and -1 (no selection) is ignored.
      combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0 && combo.SelectedIndex != selected) pick(combo.SelectedIndex); };
      DockPanel.SetDock(combo, Dock.Right);
      row.Children.Add(combo);
      row.Children.Add(new TextBlock
      {
         Text = label, FontSize = 11, Foreground = AdjLabel,
         VerticalAlignment = VerticalAlignment.Center,
      });
      AdjustBody.Children.Add(row);
      return combo;
   }

   /// <summary>
   /// A horizontal two-colour gradient from left to right. It is frozen so it cannot be changed and
   /// can be shared between controls.
   /// </summary>
   static LinearGradientBrush Ramp(Color from, Color to)
   {
      var brush = new LinearGradientBrush(from, to, new Point(0, 0), new Point(1, 0));
      brush.Freeze();
      return brush;
   }

   /// <summary>
   /// Same as the two-colour Ramp, with the middle colour placed exactly at the centre.
   /// </summary>
   static LinearGradientBrush Ramp(Color from, Color middle, Color to)
   {
      var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
      brush.GradientStops.Add(new GradientStop(from, 0));
      brush.GradientStops.Add(new GradientStop(middle, 0.5));
      brush.GradientStops.Add(new GradientStop(to, 1));
      brush.Freeze();
      return brush;
   }

   static LinearGradientBrush Rainbow(double start)
   {
      var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
      // Places 13 stops 30° apart, from 0 to 1. The last stop is start + 360, which is the same
      // hue as the first, so the strip wraps seamlessly. Adding 720 keeps the modulo non-negative
      // for any start down to -720; the hue strip passes 180 + Hue, which stays within 0–360 for
      // Hue in ±180.
      for (int i = 0; i <= 12; i++) brush.GradientStops.Add(new GradientStop(FromHue((start + i * 30.0 + 720) % 360), i / 12.0));
      brush.Freeze();
      return brush;
   }

   /// <summary>
   /// Fully saturated, full-value HSV-to-RGB for hue in [0, 360). h selects one of six 60° sectors,
   /// and x is the rising or falling component. For example, hue 90 gives h = 1.5 and x = 0.5, so
   /// sector 1 yields (0.5, 1, 0), which is RGB (127, 255, 0).
   /// </summary>
   static Color FromHue(double hue)
   {
      var h = hue / 60.0;
      var x = 1 - Math.Abs(h % 2 - 1);
      var (r, g, b) = (int)h switch { 0 => (1.0, x, 0.0), 1 => (x, 1.0, 0.0), 2 => (0.0, 1.0, x), 3 => (0.0, x, 1.0), 4 => (x, 0.0, 1.0), _ => (1.0, 0.0, x) };
      return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
   }

   /// <summary>
   /// Two stacked rainbow strips. The top one stays fixed, and the bottom one is offset by the
   /// current Hue, so matching columns show where each hue is moved.
   /// </summary>
   void AdjHueBars(AdjustState st)
   {
      var top = new Border
      {
         Height = 4, CornerRadius = new CornerRadius(2),
         Margin = new Thickness(7, 14, 7, 3),
         Background = Rainbow(180),
      };                                                      // original hue, fixed
      var bottom = new Border
      {
         Height = 4, CornerRadius = new CornerRadius(2),
         Margin = new Thickness(7, 0, 7, 0),
         Background = Rainbow(180 + st.Value.Hue),
      };                                                      // the same strip after the shift
      AdjustBody.Children.Add(top);
      AdjustBody.Children.Add(bottom);
      // shown caches the last drawn hue so a new brush is built only when Hue actually changes,
      // not on every sync.
      var shown = st.Value.Hue;
      st.Syncs.Add(() =>
      {
         if (st.Value.Hue != shown)
         {
            shown = st.Value.Hue;
            bottom.Background = Rainbow(180 + shown);
         }
      });
   }

   // Levels: input histogram with three pin flags, three Input boxes
   // (Shadows/Midtones/Highlights on one row), then Output ramp + two pins.
   void AdjLevels(AdjustState st)
   {
      AdjChoice("Channel", ["RGB", "Red", "Green", "Blue"], st.Channel, c => SwitchChannel(st, c),
            "Auto", () => AutoLevels(st));
      // The channel is captured once when the body is built, so every handler below keeps acting
      // on the channel that was selected at that moment.
      var ch = st.Channel;
      var plot = new Grid { Height = 78, Margin = new Thickness(7, 8, 7, 0), ClipToBounds = true, Background = AdjPlot };
      // The three vertical grid rules sit at quarters of the plot. Each rule's fraction is stored
      // in Tag, and its left margin is recomputed from it whenever the plot is resized.
      for (int i = 1; i < 4; i++)
      {
         plot.Children.Add(new System.Windows.Shapes.Rectangle { Width = 1, Fill = AdjGrid, HorizontalAlignment = HorizontalAlignment.Left, Tag = i / 4.0 });
      }
      plot.SizeChanged += (_, _) =>
      {
         foreach (System.Windows.Shapes.Rectangle rule in plot.Children.OfType<System.Windows.Shapes.Rectangle>())
         {
            if (rule.Tag is double f) rule.Margin = new Thickness(f * plot.ActualWidth, 0, 0, 0);
         }
      };
      var histogram = new System.Windows.Shapes.Path { Fill = AdjHist, Stroke = AdjHistEdge, StrokeThickness = 1, Stretch = Stretch.Fill };
      plot.Children.Add(histogram);
      var leftShade = new Border { Background = AdjShade, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
      var rightShade = new Border { Background = AdjShade, HorizontalAlignment = HorizontalAlignment.Right, Width = 0 };
      plot.Children.Add(leftShade);
      plot.Children.Add(rightShade);
      // The histogram is redrawn only after bins exist. The shades are refreshed on every resize
      // because their widths depend on the plot width.
      plot.SizeChanged += (_, _) => { if (st.Bins != null) DrawHistogram(plot, st.Bins); UpdateShades(); };
      // Pointing st.Repaint at the plot refresh lets it be redrawn from outside this method.
      // Calling it once right away draws the initial state before any resize happens.
      st.Repaint = RefreshLevelsPlot;
      RefreshLevelsPlot();
      AdjustBody.Children.Add(plot);

      // shadows 0–253, midtones 0.01–9.99, highlights 2–255 (gap 2).
      var input = new AdjustBar(0, 255, null,
      [
         new AdjustBar.Handle(st.Value.InBlack, HandleBlack),
         new AdjustBar.Handle(MidtonePosition(st.Value), HandleGray),
         new AdjustBar.Handle(st.Value.InWhite, HandleWhite),
      ])
      {
         // Constrain keeps black at least 2 below white, and keeps the midtone at least 1 inside
         // each end. This guarantees the InWhite − InBlack divisor used in Moved is never zero.
         Pins = true,
         Step = 0.0001,
         Constrain = (i, v) => i switch { 0 => Math.Min(v, _adjust!.Value.InWhite - 2), 1 => Math.Clamp(v, _adjust!.Value.InBlack + 1, _adjust!.Value.InWhite - 1), _ => Math.Max(v, _adjust!.Value.InBlack + 2) },
         Reset = i => i switch { 0 => 0, 1 => 128, _ => 255 },
      };
      AutomationProperties.SetName(input, "Input Levels");
      input.Moved += (_, _) =>
      {
         var v = _adjust!.Value;
         // On the composite channel all three handles are stored. On a single colour channel only
         // the midtone is written here, through WithInGray.
         if (ch == 0) v = v with { InBlack = (int)Math.Round(input.Handles[0].Value), InWhite = (int)Math.Round(input.Handles[2].Value) };
         // Converts the midtone handle position to gamma as log(t) / log(0.5), where t is its
         // fraction between black and white. For example, with black 0 and white 255, a handle at
         // 63.75 gives t = 0.25, so gamma = 2; the reset position 128 gives about 0.99. t is
         // clamped to 0.001–0.999 and gamma to 0.01–9.99.
         v = v.WithInGray(ch, Math.Clamp(Math.Log(Math.Clamp((input.Handles[1].Value - v.InBlack) / (v.InWhite - v.InBlack), 0.001, 0.999)) / Math.Log(0.5), 0.01, 9.99));
         SetAdjust(v);
      };
      AdjustBody.Children.Add(input);
      AdjustBody.Children.Add(AdjBoxRow(
         AdjBox("Input Shadows", 0, 253, "0", v => v.InBlack, (v, x) => v with { InBlack = (int)x }, 44, false),
         AdjBox("Input Midtones", 0.01, 9.99, "0.00", v => v.InGamma(ch), (v, x) => v.WithInGray(ch, x), 44, false),
         AdjBox("Input Highlights", 2, 255, "0", v => v.InWhite, (v, x) => v with { InWhite = (int)x }, 44, false)));
      st.Syncs.Add(() =>
      {
         input.Handles[0].Value = st.Value.InBlack;
         // Inverse of the mapping in Moved: the position is black + 0.5^gamma × (white − black).
         // With gamma 1 and the full 0–255 range, the handle lands at 127.5.
         input.Handles[1].Value = st.Value.InBlack + Math.Pow(0.5, st.Value.InGamma(ch)) * (st.Value.InWhite - st.Value.InBlack);
         input.Handles[2].Value = st.Value.InWhite;
      });

      var outer = new DockPanel { Margin = new Thickness(0, 12, 0, 1) };
      var range = new TextBlock
      {
         FontFamily = ValueFont, FontSize = 11, Foreground = AdjText,
         VerticalAlignment = VerticalAlignment.Center,
      };
      RefreshOutputRange();
      DockPanel.SetDock(range, Dock.Right);
      outer.Children.Add(range);
      outer.Children.Add(new TextBlock
      {
         Text = "Output", FontSize = 11, Foreground = AdjLabel,
         VerticalAlignment = VerticalAlignment.Center,
      });
      AdjustBody.Children.Add(outer);

      var output = new AdjustBar(0, 255, Ramp(Colors.Black, Colors.White),
      [
         new AdjustBar.Handle(st.Value.OutBlack, HandleWhite),
         new AdjustBar.Handle(st.Value.OutWhite, HandleWhite),
      ])
      {
         FillBetween = true,
         Reset = i => i == 0 ? 0 : 255,
      };
      AutomationProperties.SetName(output, "Output Levels");
      output.Moved += (_, _) =>
      {
         var v = _adjust!.Value;
         // The composite channel stores rounded integer output points. Other channels pass the raw
         // handle positions to WithOutHandles.
         if (ch == 0) v = v with { OutBlack = (int)Math.Round(output.Handles[0].Value), OutWhite = (int)Math.Round(output.Handles[1].Value) };
         else v = v.WithOutHandles(ch, output.Handles[0].Value, output.Handles[1].Value);
         SetAdjust(v);
      };
      AdjustBody.Children.Add(output);
      st.Syncs.Add(() =>
      {
         // Reads the output points through st.OutBlack and st.OutWhite for the captured channel,
         // so the handles match whichever channel this body was built for.
         output.Handles[0].Value = st.OutBlack(ch);
         output.Handles[1].Value = st.OutWhite(ch);
      });
   }

   /// <summary>
   /// All boxes share the single cell of the grid and are separated only by their alignment: left,
   /// centred, and right. middle may be null, leaving just the two outer boxes.
   /// </summary>
   static Grid AdjBoxRow(TextBox left, TextBox? middle, TextBox right)
   {
      var row = new Grid { Margin = new Thickness(4, 0, 4, 0) };
      left.HorizontalAlignment = HorizontalAlignment.Left; left.TextAlignment = TextAlignment.Left;
      right.HorizontalAlignment = HorizontalAlignment.Right;
      row.Children.Add(left);
      if (middle is { })
      {
         middle.HorizontalAlignment = HorizontalAlignment.Center;
         middle.TextAlignment = TextAlignment.Center;
         row.Children.Add(middle);
      }
      row.Children.Add(right);
      return row;
   }



}
