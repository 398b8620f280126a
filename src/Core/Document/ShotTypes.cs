/*
 * Enumerations for element kinds, arrowheads, stroke and fill options, text alignment and effects,
 * plus how session edits enter undo history and the image crop stage. Rect and Mosaic share values
 * with Rectangle and Redact, so they compare equal. Step records every edit; Live and Pending
 * gather until Commit.
 */
namespace EVRARO.Shot;

/// <summary>도형의 종류 · Rect·Mosaic 은 Rectangle·Redact 의 다른 이름.</summary>
public enum ShotKind { Rectangle, Rect = Rectangle, RoundRect, Ellipse, Diamond, Triangle, Line, Arrow, Pencil, Highlighter, Draw, Text, Speech, SpeechBubble, Step, Redact, Mosaic = Redact, Image, Web, Frame }

public enum ShotArrowhead { None, Arrow, Triangle, Circle, Bar }
public enum ShotArrowType { Straight, Curved }
public enum ShotEdges { Sharp, Round }
public enum ShotFillStyle { Solid, Hatch, CrossHatch }
public enum ShotStrokeStyle { Solid, Dashed, Dotted }
public enum ShotStrokeAlign { Center, Inside, Outside }
public enum ShotStrokeLevel { Thin, Regular, Bold, ExtraBold }
public enum ShotTextAlign { Left, Center, Right }
public enum ShotEffect { Pixelate, Blur }

/// <summary>세션 편집이 되돌리기 기록에 남는 방식.</summary>
public enum ShotCapture { Step, Live, Pending }

/// <summary>이미지 자르기 단계.</summary>
public static class ImageCrop
{
    public enum State { None, Proposed }
}
