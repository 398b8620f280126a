using System.IO;

namespace AX.Base;

/// <summary>설정 파일이 놓이는 폴더 — 사용자의 응용 프로그램 데이터 아래.</summary>
public static class SettingsFolder
{
    public static string Default => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AX");
}
