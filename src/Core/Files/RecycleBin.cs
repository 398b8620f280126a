using System.Text;

namespace AX.Ui.Shell;

public static partial class RecycleBin
{
    /// <summary>휴지통의 $I 파일(보낸 것의 원래 경로와 시각)을 읽는다 — 판 1(경로 260자 고정)과 판 2(길이 붙음).</summary>
    public static (string Path, DateTime Deleted)? ReadInfo(byte[] data)
    {
        if (data.Length < 28) return null;
        var version = BitConverter.ToInt64(data, 0);
        var deleted = DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, 16));
        var (start, chars) = version switch
        {
            1 => (24, (data.Length - 24) / 2),
            2 => (28, BitConverter.ToInt32(data, 24)),
            _ => (0, 0),
        };
        if (start == 0 || chars < 0 || start + (long)chars * 2 > data.Length) return null; // 망가진 $I 하나가 되살리기 전체를 막지 않게
        return (Encoding.Unicode.GetString(data, start, chars * 2).TrimEnd('\0'), deleted);
    }
}
