using System.Globalization;

namespace AX.Shot;

public static partial class ShotTaker
{
    /// <summary>그날의 캡처가 모이는 폴더 이름 — "2026-12-10".</summary>
    public static string DayFolder(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
