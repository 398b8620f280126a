using EVRARO.Shot;

namespace EVRARO;

/// <summary>ShotWindow · 도구 표</summary>
public partial class ShotWindow
{
    /// <summary>도구 칸의 차례 · (도구, 그림 자원, 이름 · 설명, 키)</summary>
    static readonly (ShotTool, string, string, string)[] Tools =
    [
        (ShotTool.Rect, "Icon.Rect", "사각형 · 끌어서 그리기 · Shift 로 정사각형", "R"),
        (ShotTool.RoundRect, "Icon.RoundRect", "둥근 사각형 · 끌어서 그리기", "Shift+R"),
        (ShotTool.SpeechBubble, "Icon.Speech", "말풍선 · 끌어서 그리기 · 꼬리는 아래", "Shift+B"),
        (ShotTool.Ellipse, "Icon.Ellipse", "원 · 끌어서 그리기 · Shift 로 정원", "O"),
        (ShotTool.Diamond, "Icon.Diamond", "마름모 · 끌어서 그리기", "Shift+O"),
        (ShotTool.Triangle, "Icon.Triangle", "삼각형 · 끌어서 그리기", "Shift+T"),
        (ShotTool.Arrow, "Icon.Arrow", "화살표 · 끌어서 긋기 · Shift 로 45° 단위", "A"),
        (ShotTool.Line, "Icon.Line", "선 · 끌어서 긋기 · Shift 로 45° 단위", "L"),
        (ShotTool.Elbow, "Icon.Elbow", "꺾은 선 · 끌어서 긋기", "Shift+A"),
        (ShotTool.Pencil, "Icon.Pencil", "연필 · 손으로 긋기", "P"),
        (ShotTool.Brush, "Icon.Brush", "붓 · 손으로 긋기 · 연필과 같은 선", "B"),
        (ShotTool.Highlighter, "Icon.Highlighter", "형광펜 · 반투명 굵은 선", "H"),
        (ShotTool.Text, "Icon.Text", "글자 · 눌러서 쓰기 · Ctrl+Enter 로 마치기", "T"),
        (ShotTool.Step, "Icon.Step", "번호 딱지 · 누를 때마다 다음 번호", "N"),
        (ShotTool.Image, "Icon.Image", "그림 · 파일을 골라 놓기", "Shift+I"),
        (ShotTool.Web, "Icon.Web", "웹 주소 · 클립보드의 주소를 카드로 놓기", "W"),
        (ShotTool.Frame, "Icon.Frame", "저장 틀 · 끌어서 저장할 자리 정하기", "F"),
        (ShotTool.Move, "Icon.Move", "선택 · 옮기기 · 크기 바꾸기", "V"),
        (ShotTool.Marquee, "Icon.Marquee", "사각 영역 선택 · Shift 더하기 · Alt 빼기", "M"),
        (ShotTool.Lasso, "Icon.Lasso", "올가미 영역 선택 · Shift 더하기 · Alt 빼기", "Shift+L"),
        (ShotTool.Crop, "Icon.Crop", "자르기 · 끌어서 자리 정하고 Enter", "C"),
        (ShotTool.Eyedropper, "Icon.Eyedropper", "스포이드 · 눌러서 전경색 · Alt 로 배경색", "I"),
        (ShotTool.Eraser, "Icon.Eraser", "지우개 · 지나간 도형을 지운다", "E"),
        (ShotTool.Mosaic, "Icon.Pixelate", "모자이크 · 끌어서 가리기", "Shift+M"),
        (ShotTool.Bucket, "Icon.Bucket", "페인트 버킷 · 눌러서 도형을 전경색으로 채우기", "G"),
    ];

    /// <summary>한 칸을 함께 쓰는 도구 묶음 · 첫 도구가 칸의 주인</summary>
    static readonly ShotTool[][] Groups =
    [
        [ShotTool.Rect, ShotTool.RoundRect, ShotTool.SpeechBubble],
        [ShotTool.Ellipse, ShotTool.Diamond, ShotTool.Triangle],
        [ShotTool.Arrow, ShotTool.Line, ShotTool.Elbow],
        [ShotTool.Pencil, ShotTool.Brush],
        [ShotTool.Image, ShotTool.Web],
        [ShotTool.Marquee, ShotTool.Lasso],
    ];

    /// <summary>연필 묶음 · 고른 도구를 편집기와 설정이 기억한다</summary>
    static readonly ShotTool[] PencilGroup = Groups[3];
}
