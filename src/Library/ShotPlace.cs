using System;
using System.IO;
using AX.Shot;

namespace EVRARO;

/// <summary>왼쪽 목록의 한 칸 — 폴더 묶음, 곧 필터이자 정렬 단위다.</summary>
public sealed record ShotPlace(string Key, string Label, int Count, Func<FileInfo, bool> Filter);
