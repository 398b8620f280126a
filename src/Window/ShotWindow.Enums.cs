/*
 * Declares two enums nested in the partial ShotWindow class: a public one choosing among four
 * color targets and a private three-way clash choice.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EVRARO.Shot;

namespace EVRARO;

public partial class ShotWindow : Window
{
    public enum ColorTarget { Stroke, Fill, StepRing, StepInk }

    /// <summary>
    /// Being private, only code inside ShotWindow can take or return this choice.
    /// </summary>
    private enum ClashChoice { Replace, KeepBoth, Skip }
}
