using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

namespace EVRARO;

/// <summary>ShotWindow 의 필드·속성·작은 메서드.</summary>
public partial class ShotWindow
{
    // ---- 문서와 편집기
    private ShotEditor? _editor;
    private ShotSession? _session;
    private ShotSession? _board;
    /// <summary>
    /// This can differ from _session. WindowLocked is true whenever it is non-null.
    /// </summary>
    private ShotSession? _lockedSession;
    /// <summary>
    /// The number of captures stacked since locking. It is reset on both lock and unlock.
    /// </summary>
    private int _lockedCount;
    private AdjustState? _adjust;
    private readonly List<DocTab> _tabs = [];
    private readonly List<DocTab> _floats = [];
    private DocTab? _activeTab;
    private DocTab? _dockedTab;
    private (DocTab Tab, Vector Grab)? _floatDrag;
    private (string path, BitmapSource image)? _loose;
    private int _floatTop;
    private readonly List<ShotSession> _trashedEdits = [];
    /// <summary>최근 바탕 그림 — 세션마다 처음 연 그림을 기억한다.</summary>
    private static readonly List<(ShotSession Session, BitmapSource Image)> Bases = [];

    // ---- 메뉴와 창 틀
    private ToolMenuBar? _menu;
    private bool _menuParked;
    private LayoutStore? _layouts;
    private bool _sideOpen = true;
    private GridLength _sideWidth = new(260);
    private double _sideMin = 200;
    private bool _inspectorOpen = true;
    private double _inspectorWanted = 248;
    private double _layersWanted = 240;
    private bool _toTray;
    private bool _quiet;
    private bool _closed;
    private bool _breathHooked;
    private bool _breathing;
    private bool _recoveryAsked;
    private bool _prewarmed;

    // ---- 라이브러리
    private LibraryState? _state;
    private LibraryScan? _scan;
    private ShotViewOptions _view = ShotViewOptions.Defaults;
    private ThumbCache? _cache;
    private ThumbLoader? _loader;
    private FolderWatch? _watch;
    private FileSystemWatcher? _rootWatch;
    private ThumbPanel? _panel;
    private TreeFlowPanel? _treePanel;
    private ItemsPanelTemplate? _tilesPanel;
    private readonly ItemsPanelTemplate _rowsPanel = RowsPanel();
    private readonly ObservableCollection<FolderRowItem> _treeRows = [];
    private readonly ObservableCollection<ShotItem> _items = [];
    /// <summary>
    /// Paths are compared without case, as on Windows file systems.
    /// </summary>
    private readonly Dictionary<string, ShotItem> _byKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (long size, long ticks, string key)> _keys = new(StringComparer.OrdinalIgnoreCase);
    private List<FileInfo> _files = [];
    private List<FileInfo> _boardFiles = [];
    private readonly Dictionary<string, (long size, long ticks, DateTime till)> _added = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _touched = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _touchedWhileScanning = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _takenDuringScan = [];
    private readonly List<string> _takenWhileHidden = [];
    private readonly HashSet<string> _missingAsked = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<ShotItem> _live = []; // 재생 중인 칸 — 같은 칸을 두 번 넣지 않는다
    private readonly Stack<FileOp> _fileUndo = new();
    private readonly List<CancellationTokenSource> _works = [];
    private CancellationTokenSource? _probe;
    private CancellationTokenSource? _scanCancel;
    private string? _shownFolder;
    private string? _regroupFolder;
    private string? _renameNext;
    private ShotPlace? _chosenPlace;
    private ShotItem? _hovered;
    private ShotItem? _pressedItem;
    private FolderRowItem? _treePressed;
    private FolderRowItem? _renaming;
    private FolderRowItem? _dropRow;
    private FolderRowItem? _hoverRow;
    private FolderRowItem? _previewRow;
    private FolderRowItem? _slowRenameRow;
    private TextBox? _renameBox;
    private ToolTip? _nameTip;
    private DragPick? _galleryPick;
    private DragPick? _treePick;
    private DragCoalescer? _sizeDrag;
    private DragCoalescer? _treeSizeDrag;
    private DispatcherTimer? _reloadTimer;
    private DispatcherTimer? _saveTreeView;
    private DispatcherTimer? _saveView;
    private DispatcherTimer? _touchTimer;
    private DispatcherTimer? _ratingSave;
    private DispatcherTimer? _playTimer;
    private DispatcherTimer? _relayout;
    private DispatcherTimer? _search;
    private DispatcherTimer? _slowRename;
    private DispatcherTimer? _frameTimer;
    private Point? _treePress;
    private Point? _galleryPress;
    private Point? _panFrom;
    private ScrollViewer? _panScroller;
    private double _panStartOffset;
    private MouseButton _panButton;
    private bool _panMoving;
    /// <summary>
    /// The value is -1 until an anchor is set.
    /// </summary>
    private int _anchor = -1;
    private (string Path, int Generation)? _openingPath;
    private int _openGeneration;
    private int _opensWaiting;
    private Action? _openingAfter;
    private bool _openKeepTree;
    private bool _keepTreeFocus;
    private int _reloadGeneration;
    private int _webBusy;
    private DateTime _lastScanDone;
    private DateTime _hoverSince;
    private DateTime _touchSince;
    private bool _scanPending;
    private bool _reloadAgain;
    private bool _latestPending;
    private bool _syncingTree;
    private bool _syncingTreeView;
    private bool _syncingView;
    private bool _syncingGallery;
    private bool _bulkSelecting;
    private bool _choosingPlace;
    private bool _chosenQueued;
    private bool _previewQueued;
    private bool _propertiesPending;
    private bool _refreshAfterSlide;
    private bool _deferSelect;
    private bool _treeDeferSelect;
    private bool _treeAltPress;
    private bool _pressOnSelected;
    private bool _listScrub;
    private bool _treeScrub;
    private bool _undoingFiles;
    private bool _treeAltRange;
    private Task _captureSave = Task.CompletedTask;
    private readonly Queue<Action> _captureFinishes = new();

    // ---- 그리기 도구와 색
    private readonly Dictionary<ShotTool[], ShotTool> _groupTool = Groups.ToDictionary(g => g, g => g[0]);
    private readonly Dictionary<ShotTool, RadioButton> _toolButtons = [];
    private bool _syncingTool;
    private bool _toolJustPicked;
    private ShotStyle _boardDefaults = new();
    private ShotStyle _captureDefaults = new();
    private ShotColor _picked;
    private ShotColor _dockColor;
    private ShotColor _sampleFrom;
    private ColorTarget _colorTarget;
    private ColorTarget? _dockTarget;
    private bool? _chipEdit;
    private (string Row, int Index)? _swatchEdit;
    private string _colorRowKey = "";
    private Border? _foreChip;
    private Border? _backChip;
    private Border? _dockFore;
    private Border? _dockBack;
    private Grid? _dockPad;
    private Grid? _dockDotMark;
    private Border? _dockHueMark;
    private Grid? _dockHueBar;
    private SolidColorBrush? _dockHueFill;
    private SolidColorBrush? _pickHueFill;
    private double _dockHue, _dockSat, _dockVal;
    private double _pickHue, _pickSat, _pickVal;
    private Grid? _pickDot;
    private Border? _pickHueMark;
    private Border? _pickSquare;
    private Border? _pickPreview;
    private TextBox? _pickHex;
    private bool _dockDragging;
    private bool _sliding;
    private bool _sampling;
    private bool _picking;
    private bool _dropperOn;
    private Action<bool>? _dropperLook;
    private double _propertiesZoom;
    private string? _rowLabel;

    // ---- 레이어와 조정
    private string? _layerDragId;
    private IEnumerable<string>? _layerDragging;
    private string? _layerAnchor;
    private Point _layerPress;
    private TextBox? _layerRenameBox;
    private string _layerRenameText = "";
    private string? _layerRenamingId;
    private int _layerRenameStart;
    private int _layerRenameLength;
    private bool _layerRenameFresh;
    private ContextMenu? _layersButtonMenu;
    private readonly Dictionary<string, ThumbEntry> _thumbs = [];
    private readonly Dictionary<string, Image> _thumbViews = [];
    private readonly HashSet<string> _thumbQueue = [];
    private bool _thumbScheduled;
    private (ShotScene? Scene, IReadOnlyDictionary<string, string>? Groups, ILookup<string, ShotElement>? Members) _thumbLayers;
    private byte[]? _compareOriginal;
    private bool _comparing;
    private bool _merging;
    private readonly Dictionary<string, string?> _imageSources = [];

    // ---- 크기와 시간
    private const double BaseLockSize = 11;
    private const double DockDot = 10;
    private const double HueWidth = 14;
    private const double DockHueWidth = 16;
    private const double DockPadHeight = 120;
    private const double PickSide = 180;
    private const double FloatTitleHeight = 24;
    private const double FloatMinHeight = 160;
    private const double TabTearDistance = 24;
    private const double LayersMinHeight = 120;
    private const double InspectorMaxWidth = 480;
    private const double LayerRowHeight = 36;
    private const double ToggleWidth = 20;
    private const double RowHeight = 32;
    private const double LabelWidth = 72;
    private const double ThumbBoxWidth = 40;
    private const double ThumbBoxHeight = 28;
    private const int RefreshMany = 200;
    private const int MaxLive = 12;
    private const int FileUndoLimit = 20;
    private const int OpenWaitMs = 150;
    /// <summary>
    /// 512 MiB is 536,870,912 bytes. Past this, the stacking note suggests splitting into a new
    /// document.
    /// </summary>
    private const long LockWarnBytes = 512L * 1024 * 1024;
    private const string PathsFormat = "EVRARO.Paths";
    private const string LayerDragFormat = "EVRARO.Layer";
    private const string LayerNameKey = "layerName";
    private const string BaseThumbId = "\u0001base";
    private const string NewLayerRowId = "\u0001new";
    private const string PreferredEffect = "Preferred DropEffect";
    private const string Opening = "여는 중…";
    private static readonly char[] BadNameChars = Path.GetInvalidFileNameChars();
    private static readonly TimeSpan ReloadGap = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan AddedQuiet = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan TouchMaxWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// This is one full breath of the lock glow, hold included.
    /// </summary>
    private static readonly Duration LockBreath = new(TimeSpan.FromSeconds(2.4));
    /// <summary>
    /// LockOnBrush below reads this color. Static initializers run in textual order within a file,
    /// so this line must stay above it.
    /// </summary>
    private static readonly Color LockOn = Color.FromRgb(0xF2, 0xA9, 0x3B);
    private static readonly FontFamily ValueFont = new("Consolas");
    private static bool InlineWork => StartupSmoke.Active;

    // ---- 붓
    private static Brush Paint(byte r, byte g, byte b, byte a = 0xFF)
    {
        // Frozen so these static brushes can be shared by every window and thread.
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// MakeLockBrush uses LockOn, which is declared above in this file.
    /// </summary>
    private static readonly Brush LockOnBrush = MakeLockBrush();
    private static readonly Brush AdjText = Paint(0xE6, 0xE6, 0xE3);
    private static readonly Brush AdjLabel = Paint(0x9A, 0x9A, 0x96);
    private static readonly Brush AdjDim = Paint(0x6E, 0x6E, 0x6B);
    private static readonly Brush AdjGrid = Paint(0x3A, 0x3A, 0x3E);
    private static readonly Brush AdjField = Paint(0xFF, 0xFF, 0xFF);
    private static readonly Brush AdjEmboss = Paint(0xFF, 0xFF, 0xFF);
    private static readonly Brush AdjStroke = Paint(0x33, 0x33, 0x38);
    private static readonly Brush AdjPlot = Paint(0x1C, 0x1C, 0x20);
    private static readonly Brush AdjShade = Paint(0x00, 0x00, 0x00, 0x66);
    private static readonly Brush AdjCurve = Paint(0xE6, 0xE6, 0xE3);
    private static readonly Brush AdjHist = Paint(0x8A, 0x8A, 0x8A, 0x80);
    private static readonly Brush AdjHistEdge = Paint(0xB0, 0xB0, 0xB0);
    private static readonly Brush PlainTrack = Paint(0x4A, 0x4A, 0x50);
    private static readonly Brush AmountFill = Paint(0x3D, 0x7E, 0xF0);
    private static readonly Brush AmountTrack = Paint(0x3A, 0x3A, 0x40);
    private static readonly Brush HandleWhite = Paint(0xFF, 0xFF, 0xFF);
    private static readonly Brush HandleBlack = Paint(0x10, 0x10, 0x10);
    private static readonly Brush HandleGray = Paint(0x80, 0x80, 0x80);
    private static readonly Brush ChainLine = Paint(0x55, 0x55, 0x5C);
    private static readonly Brush EntryOpen = Paint(0x2F, 0x3B, 0x52);
    private static readonly Brush PanelBack = Paint(0x23, 0x23, 0x27);
    private static readonly Brush ColorDot = Paint(0xE0, 0x6C, 0x75);
    private static readonly Brush PlainDot = Paint(0xB0, 0xB0, 0xB0);
    private static readonly Brush ToneDot = Paint(0x61, 0xAF, 0xEF);
    private static readonly Brush RowBack = Paint(0x26, 0x26, 0x2B);
    private static readonly Brush RowHover = Paint(0x30, 0x30, 0x36);
    private static readonly Brush RowPicked = Paint(0x2F, 0x3B, 0x52);
    private static readonly Brush RowText = Paint(0xE6, 0xE6, 0xE3);
    private static readonly Brush RowMuted = Paint(0x80, 0x80, 0x7C);
    private static readonly Brush DropLine = Paint(0x3D, 0x7E, 0xF0);
    private static readonly Brush LabelBrush = Paint(0x9A, 0x9A, 0x96);
    private static readonly Brush GroupBrush = Paint(0xC8, 0xC8, 0xC4);
    private static readonly Brush RuleBrush = Paint(0x33, 0x33, 0x38);
    private static readonly Brush SegmentBack = Paint(0x2A, 0x2A, 0x30);
    private static readonly Brush SegmentEdge = Paint(0x3C, 0x3C, 0x44);
    private static readonly Brush ThumbChecker = Checker();
    private static readonly Brush ThumbEdge = Paint(0x44, 0x44, 0x4A);
    private static readonly Brush TabBarBack = Paint(0x1E, 0x1E, 0x22);
    private static readonly Brush TabBarHint = Paint(0x2A, 0x33, 0x44);
    private static readonly Brush TabText = Paint(0x9A, 0x9A, 0x96);
    private static readonly Brush TabTextOn = Paint(0xFF, 0xFF, 0xFF);
    private static readonly Brush TabLine = Paint(0x33, 0x33, 0x38);
    private static readonly Brush TabOn = Paint(0x2B, 0x2B, 0x31);
    private static readonly Brush FloatLine = Paint(0x44, 0x44, 0x4A);
    private static readonly Brush FloatOn = Paint(0x3D, 0x7E, 0xF0);
    private static readonly Brush FloatTitleBack = Paint(0x26, 0x26, 0x2B);
    private static readonly Brush ThumbMosaic = Paint(0x80, 0x80, 0x80);
    /// <summary>색 행마다 처음 놓이는 여섯 칸.</summary>
    private static readonly ShotColor[] StrokeQuick = [new(0xFFFF3B30), new(0xFFFF9500), new(0xFFFFCC00), new(0xFF34C759), new(0xFF007AFF), new(0xFF000000)];
    private static readonly ShotColor[] FillQuick = [new(0x55FF3B30), new(0x55FFCC00), new(0x5534C759), new(0x55007AFF), new(0xFFFFFFFF), new(0xFF000000)];
    private static readonly ShotColor[] RingQuick = [new(0xFFFF3B30), new(0xFF007AFF), new(0xFF34C759), new(0xFFFF9500), new(0xFFFFFFFF), new(0xFF000000)];
    private static readonly ShotColor[] StepInkQuick = [new(0xFFFFFFFF), new(0xFF000000), new(0xFFFF3B30), new(0xFF007AFF), new(0xFFFFCC00), new(0xFF34C759)];
    private static readonly ShotColor[] InkQuick = [new(0xFF000000), new(0xFFFFFFFF), new(0xFFFF3B30), new(0xFF007AFF), new(0xFF34C759), new(0xFFFF9500)];

    /// <summary>투명한 곳을 보이는 바둑판 무늬.</summary>
    private static Brush Checker()
    {
        // Two 4×4 squares on one corner and the opposite corner of an 8×8 tile make a checker of
        // 4-pixel cells.
        var geometry = new GeometryGroup { Children = { new RectangleGeometry(new Rect(0, 0, 4, 4)), new RectangleGeometry(new Rect(4, 4, 4, 4)) } };
        var brush = new DrawingBrush(new GeometryDrawing(Paint(0x55, 0x55, 0x55), null, geometry))
        {
            // Absolute units keep the cells 4 pixels wide whatever size the brush fills.
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8), ViewportUnits = BrushMappingMode.Absolute,
        };
        // The inner brush is used only for its Drawing. It is laid over a solid 8×8 base so that
        // one tile holds both shades.
        var back = new DrawingBrush(new DrawingGroup { Children = { new GeometryDrawing(Paint(0x3A, 0x3A, 0x3A), null, new RectangleGeometry(new Rect(0, 0, 8, 8))), brush.Drawing } })
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8), ViewportUnits = BrushMappingMode.Absolute,
        };
        // Frozen because ThumbChecker is a static brush shared everywhere.
        back.Freeze();
        return back;
    }

    // ---- 작은 속성
    private ShotItem? Chosen => Gallery.SelectedItem as ShotItem;
    /// <summary>그림을 보는 자리 — 조정 칸을 마치면 키보드를 돌려준다.</summary>
    private IInputElement ImageView => Board;
    private bool AdjustOpen => _adjust != null;
    /// <summary>
    /// Editing() already requires a session, so the null-forgiving operator is guarded by
    /// short-circuit evaluation.
    /// </summary>
    private bool ElementSelected => Editing() && _session!.Selected.Count > 0;
    /// <summary>
    /// This is true when not editing, or when nothing is selected and there is no area. Cut and
    /// Delete are enabled only when it is false.
    /// </summary>
    private bool CopyingImage => !Editing() || (_session!.Selected.Count == 0 && _editor?.HasArea != true);
    private bool CanFitBoard => _session != null && Editor.Visibility == Visibility.Visible;
    private bool CanMergeSelection => _session is { } s && SelectedMergeable(s) is not null;
    /// <summary>
    /// At least two visible layers are needed for a merge.
    /// </summary>
    private bool CanMergeVisible => _session is { } s && VisibleMergeable(s.Scene) is { Count: >= 2 };
    /// <summary>창 잠금 키 · Ctrl+Shift+L 은 레이어 잠금이 쓴다</summary>
    private const string LockKeyText = "Ctrl+Alt+L";
    private static readonly ShotViewOptions TreeDefaults = ShotViewOptions.Defaults with { Mode = ShotViewMode.List, RowSize = 36 };
    /// <summary>그림으로 여는 파일의 확장자.</summary>
    private static readonly HashSet<string> Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"];
    /// <summary>
    /// This is the enable predicate for menu items that never grey out.
    /// </summary>
    private static bool Always() => true;
    private bool CanCropImage() => Editing() && !ShowingBoard;

    /// <summary>
    /// Surrounding spaces and all leading '#' are dropped before one '#' is added, so " ##ff0000 "
    /// parses as "#ff0000". Text that cannot be parsed falls back to the picked color.
    /// </summary>
    private ShotColor HexBoxColor() => ShotColor.TryParse("#" + _pickHex!.Text.Trim().TrimStart('#'), out var color) ? color : _picked;

    // ---- 조정 레이어의 메뉴 줄과 이름
    private void AddAdjustMenuItem(ContextMenu? menu, string header, ShotAdjustKind kind, string? gesture)
        => menu!.Items.Add(AxToolbar.MenuLine(header, null, () => OpenAdjust(kind), null, gesture));
    /// <summary>
    /// The discard arm also names any kind not listed, as Desaturate.
    /// </summary>
    private static string AdjustName(ShotAdjustKind kind) => kind switch
    {
        ShotAdjustKind.BrightnessContrast => "Brightness/Contrast",
        ShotAdjustKind.Levels => "Levels",
        ShotAdjustKind.Curves => "Curves",
        ShotAdjustKind.Exposure => "Exposure",
        ShotAdjustKind.HueSaturation => "Hue/Saturation",
        ShotAdjustKind.ColorBalance => "Color Balance",
        ShotAdjustKind.Invert => "Invert",
        _ => "Desaturate",
    };

    // ---- 지운 뒤 갤러리 칸 고르기
    private void ClearSelection() => Gallery.UnselectAll();
    /// <summary>
    /// SamePath is used instead of string equality. The result is the first match, or null when the
    /// path is not shown.
    /// </summary>
    private ShotItem? FileOn(string path) => _items.FirstOrDefault(i => SamePath(i.Path, path));


}
