/*
 * Turns file exceptions into short Korean messages. Specific exception types are checked first,
 * then an IOException by its HResult code, and anything else falls back to the exception's own
 * message.
 */
using System.IO;

namespace EVRARO;

/// <summary>파일 오류를 사람이 읽을 한국어로.</summary>
public static class FileErrors
{
    /// <summary>
    /// Masking with 0xFFFF keeps only the low code part, so an HResult of 0x80070020 matches 32.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException => "파일이나 폴더를 찾지 못했습니다",
        PathTooLongException => "경로가 너무 깁니다",
        UnauthorizedAccessException => "권한이 없습니다 · 읽기 전용이거나 막힌 자리입니다",
        OperationCanceledException => "그만뒀습니다",
        InvalidDataException => "파일 내용을 읽을 수 없습니다",
        IOException { HResult: var h } => (h & 0xFFFF) switch
        {
            32 or 33 => "다른 프로그램이 파일을 쓰고 있습니다",
            5 => "권한이 없습니다 · 읽기 전용이거나 막힌 자리입니다",
            2 or 3 => "파일이나 폴더를 찾지 못했습니다",
            39 or 112 => "디스크 공간이 부족합니다",
            80 or 183 => "같은 이름이 이미 있습니다",
            206 => "경로가 너무 깁니다",
            _ => ex.Message,
        },
        _ => ex.Message,
    };
}
