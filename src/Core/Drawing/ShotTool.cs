namespace EVRARO.Shot;

/// <summary>편집기의 도구</summary>
public enum ShotTool
{
    Move, Rect, RoundRect, Ellipse, Diamond, Triangle, SpeechBubble, Line, Arrow, Elbow,
    Draw, Pencil, Brush, Highlighter, Text, Image, Web, Frame, Step, Crop, Marquee, Lasso, Eraser, Mosaic, Bucket, Eyedropper,
}

/// <summary>선택 영역을 고칠 때 새 영역과 합치는 방식</summary>
public enum AreaMode { New, Add, Subtract, Intersect }

/// <summary>캡처 틀(프레임) 메뉴의 동작</summary>
public enum CaptureFrameAction { Auto, Fit, Reset }

/// <summary>뒤집는 방향</summary>
public enum Flip { Horizontal, Vertical }
