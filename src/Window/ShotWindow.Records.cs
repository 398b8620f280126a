/*
 * Nested data types for ShotWindow: immutable records for a document load result, a file operation
 * and a thumbnail, mutable holders for per-tab and floating-panel state, and a progress reporter
 * that hands values to a dispatcher.
 */
using EVRARO.Shot;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;
using Window = System.Windows.Window;

namespace EVRARO;

public partial class ShotWindow : Window
{
    /// <summary>
    /// IsBoard and Unreadable default to false and Error to null, so a plain load needs only the
    /// first five values.
    /// </summary>
    sealed record DocLoad(BitmapSource? Image, ShotScene? Scene, byte[]? BasePng, (long, DateTime)? Stamp,
        IReadOnlyList<string> Problems, bool IsBoard = false, bool Unreadable = false, Exception? Error = null);

    sealed record FileOp(string Label, IReadOnlyList<(string From, string To)> Moves,
        IReadOnlyList<string> Created, IReadOnlyList<string>? Trashed = null);

    sealed record ThumbEntry(object Source, object? Extra, Box Frame, ImageSource Picture);

    sealed class DocTab
    {
        public required ShotSession Session;
        public BitmapSource? Image, Picture;
        public DocFloat? Float;
        public (Vec2, double)? View;
        public TextBlock? Label;
    }

    sealed class DocFloat
    {
        public required Border Root;
        public required Grid Body;
        public required Image Picture;
        public required TextBlock Title;
    }

    sealed class DispatcherProgress(System.Windows.Threading.Dispatcher dispatcher, Action<int> show) : IProgress<int>
    {
        /// <summary>
        /// BeginInvoke queues show(value) on the dispatcher's thread without waiting, so Report
        /// returns at once and show may run later.
        /// </summary>
        public void Report(int value) =>
            dispatcher.BeginInvoke(() => show(value));
    }
}
