using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO;

/// <summary>창 틀 — 메뉴 줄 도우미, 패널 단추, 창 잠금 키, 작은 도우미.</summary>
public partial class ShotWindow
{
    /// <summary>닫힌 창에는 늦게 끝난 불러오기가 손대지 않는다.</summary>
    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        base.OnClosed(e);
    }

    /// <summary>Image ▸ Adjustments 묶음에 조정 한 줄.</summary>
    private void AdjustItem(string header, ShotAdjustKind kind, string? key)
        => _menu!.Add(_menu.LastGroup!, header, () => OpenAdjust(kind), Editing, key: key);

    /// <summary>시각 트리(글자 조각은 논리 트리)를 거슬러 올라가 T 를 찾는다.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T)
            d = (d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    /// <summary>끄는 슬라이더의 값을 상태 줄에 — 빈 글이면 지운다.</summary>
    private void Show(string text) => StatusText.Text = text;

    private static string PickedSuffix(int count) => count > 1 ? $" ({count}개)" : "";

    private void ExplorerToggle_Click(object? sender, RoutedEventArgs? e) => OnSidePanelToggleClick(this, new());
    private void InspectorToggle_Click(object? sender, RoutedEventArgs? e) => OnInspectorToggleClick(this, new());
    private void ColorToggle_Click(object? sender, RoutedEventArgs? e) => OnColorDockToggle(this, new());

    /// <summary>편집기를 닫은 뒤 고른 칸(없으면 갤러리)으로 키보드를 돌려준다.</summary>
    private void RestoreFocus()
        => Keyboard.Focus(Gallery.SelectedItem is { } item && Gallery.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem box ? box : Gallery);

    /// <summary>창 잠금 단축키 — 글자를 치는 중에는 글자로 둔다.</summary>
    private bool LockKey(KeyEventArgs e)
    {
        if (_editor?.IsTyping == true || !ShortcutKey.TryParse(LockKeyText, out var key) || !key.Matches(e)) return false;
        OnLockToggled();
        return true;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    internal static string Megabytes(long bytes) => $"{bytes / 1048576.0:0.0}MB";
    private static bool SameFolder(string? folder, string full) => folder is not null && SamePath(folder, full);

    /// <summary>그림을 BGRA 바이트로 푼다.</summary>
    private static (byte[] Pixels, int Width, int Height) Bgra(BitmapSource source)
    {
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        return (pixels, bgra.PixelWidth, bgra.PixelHeight);
    }
}
