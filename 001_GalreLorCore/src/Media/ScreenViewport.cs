namespace GalreLor.Core.Media;

/// <summary>A rectangle in the screen view's own coordinates; <c>default</c> is empty.</summary>
public readonly record struct ViewRect(double X, double Y, double Width, double Height)
{
    public static ViewRect Empty => default;

    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(double x, double y) => !IsEmpty && x >= X && y >= Y && x < X + Width && y < Y + Height;
}

/// <summary>
/// Where the parts of the screen view go, all in the view area's coordinates. <see cref="Picture"/>
/// is the clipped region the picture shows in, <see cref="Image"/> the whole scaled picture (it
/// reaches past <see cref="Picture"/> when filled) and <see cref="VisibleImage"/> their overlap.
/// The band (see <see cref="Axis"/>) holds
/// the overview thumbnail with the visible window and the dimmed parts either side, and the fit
/// and follow buttons. In fit mode only <see cref="FillButtonSlot"/> is set in the band: the
/// letterbox space the fill button is centred in.
/// </summary>
public sealed record ScreenViewLayout
{
    public static ScreenViewLayout Empty { get; } = new();

    public ViewRect Picture { get; init; }
    public ViewRect Image { get; init; }
    public ViewRect VisibleImage { get; init; }
    public ViewRect Band { get; init; }
    public ViewRect Overview { get; init; }
    public ViewRect OverviewDimBefore { get; init; }
    public ViewRect OverviewDimAfter { get; init; }
    public ViewRect OverviewWindow { get; init; }
    public ViewRect FitButton { get; init; }
    public ViewRect FollowButton { get; init; }
    public ViewRect FillButtonSlot { get; init; }

    /// <summary>Filling enlarges the picture enough to be worth offering.</summary>
    public bool FillOffered { get; init; }

    public bool IsFilled { get; init; }

    /// <summary>
    /// The direction fill fills: <see cref="ScreenPanAxis.Vertical"/> fills the height and pans
    /// horizontally, with the band along the bottom; <see cref="ScreenPanAxis.Horizontal"/> fills
    /// the width and pans vertically, with the band along the right. <see cref="ScreenPanAxis.None"/>
    /// when fill is not offered.
    /// </summary>
    public ScreenPanAxis Axis { get; init; }
}

/// <summary>
/// The view of a shared screen: fit (the whole picture, letterboxed) or fill (the picture fills
/// the view across, minus the band, and pans along the other direction). Panning follows the
/// presenter's pointer with a smooth animation, or the viewer drags the picture, scrolls, or drags
/// and clicks in the overview. Pure layout arithmetic: the view only applies <see cref="Layout"/>.
/// </summary>
public sealed class ScreenViewport
{
    public const double BandThickness = 48;
    public const double ButtonSize = 36;
    public const double BandPadding = 6;
    public const double OverviewPadding = 4;

    /// <summary>Fill is offered only when it makes the picture at least this much larger than fit.</summary>
    public const double MinFillGain = 1.15;

    /// <summary>The share of the visible part at either end the pointer may reach before following pans.</summary>
    public const double FollowMargin = 0.2;

    /// <summary>The rate (per second) at which an animated pan closes the remaining distance.</summary>
    public const double FollowRate = 8;

    private int _imageWidth;
    private int _imageHeight;
    private double _areaWidth;
    private double _areaHeight;
    private bool _fillPreferred;
    // The visible part's centre along the pan axis, as a fraction of the picture, and where an
    // animation is heading.
    private double _center = 0.5;
    private double _target = 0.5;
    private (double X, double Y)? _pointer;
    private bool _pansHorizontally;
    // From the last layout: the visible share of the picture, and the picture's and overview's
    // lengths along the pan axis.
    private double _visibleShare = 1;
    private double _imageLength;
    private double _overviewLength;

    public ScreenViewLayout Layout { get; private set; } = ScreenViewLayout.Empty;

    public bool FollowPointer { get; private set; } = true;

    /// <summary>While set, pointer reports do not pan (the viewer controls the remote screen).</summary>
    public bool FollowSuspended { get; set; }

    public bool IsAnimating => Layout.IsFilled && Math.Abs(_target - _center) * _imageLength > 0.5;

    public void Update(int imageWidth, int imageHeight, double areaWidth, double areaHeight)
    {
        _imageWidth = imageWidth;
        _imageHeight = imageHeight;
        _areaWidth = areaWidth;
        _areaHeight = areaHeight;
        Compute();
    }

    public void SetFillPreferred(bool fill)
    {
        _fillPreferred = fill;
        Compute();
        // Switching to fill while following jumps straight to the pointer.
        if (_pointer is { } pointer && Layout.IsFilled)
        {
            ReportPointer(pointer.X, pointer.Y);
            _center = _target;
            Compute();
        }
    }

    public void SetFollowPointer(bool follow)
    {
        FollowPointer = follow;
        _target = _center;
        if (follow && _pointer is { } pointer)
        {
            ReportPointer(pointer.X, pointer.Y);
        }
    }

    /// <summary>The presenter's pointer as fractions (0..1) of the shared picture.</summary>
    public void ReportPointer(double x, double y)
    {
        _pointer = (x, y);
        if (!FollowPointer || FollowSuspended || !Layout.IsFilled)
        {
            return;
        }

        var position = Math.Clamp(_pansHorizontally ? x : y, 0, 1);
        var margin = _visibleShare * FollowMargin;
        // The view moves only as far as needed to bring the pointer back inside the margins.
        if (position < _center - (_visibleShare / 2) + margin)
        {
            _target = ClampCenter(position + (_visibleShare / 2) - margin);
        }
        else if (position > _center + (_visibleShare / 2) - margin)
        {
            _target = ClampCenter(position - (_visibleShare / 2) + margin);
        }
    }

    /// <summary>Moves an animated pan on by <paramref name="seconds"/>; true when the layout changed.</summary>
    public bool Advance(double seconds)
    {
        if (!IsAnimating)
        {
            return false;
        }

        _center += (_target - _center) * (1 - Math.Exp(-FollowRate * Math.Max(0, seconds)));
        if (Math.Abs(_target - _center) * _imageLength <= 0.5)
        {
            _center = _target;
        }

        Compute();
        return true;
    }

    /// <summary>Drags the picture with the pointer; only the pan axis counts.</summary>
    public bool PanByDrag(double deltaX, double deltaY) =>
        PanTo(_center - (AlongAxis(deltaX, deltaY) / _imageLength));

    /// <summary>Pans by <paramref name="amount"/> view pixels; positive moves the view right or down.</summary>
    public bool PanByScroll(double amount) => PanTo(_center + (amount / _imageLength));

    /// <summary>Drags the visible window across the overview.</summary>
    public bool PanByOverviewDrag(double deltaX, double deltaY) =>
        PanTo(_center + (AlongAxis(deltaX, deltaY) / _overviewLength));

    /// <summary>Centres the visible part on a point (view coordinates) of the overview.</summary>
    public bool CenterOnOverviewPoint(double x, double y)
    {
        var overview = Layout.Overview;
        return _pansHorizontally
            ? PanTo((x - overview.X) / _overviewLength)
            : PanTo((y - overview.Y) / _overviewLength);
    }

    /// <summary>Back to the start for a new picture: centred, following, no pointer known.</summary>
    public void Reset()
    {
        _center = 0.5;
        _target = 0.5;
        _pointer = null;
        FollowPointer = true;
        FollowSuspended = false;
        Compute();
    }

    private double AlongAxis(double deltaX, double deltaY) => _pansHorizontally ? deltaX : deltaY;

    /// <summary>A manual pan stops following; false when the view did not move.</summary>
    private bool PanTo(double center)
    {
        if (!Layout.IsFilled || !double.IsFinite(center))
        {
            return false;
        }

        center = ClampCenter(center);
        if (Math.Abs(center - _center) * _imageLength < 1e-6)
        {
            return false;
        }

        _center = center;
        _target = center;
        FollowPointer = false;
        Compute();
        return true;
    }

    private double ClampCenter(double center) => Math.Clamp(center, _visibleShare / 2, 1 - (_visibleShare / 2));

    private void Compute()
    {
        var area = new ViewRect(0, 0, Math.Max(0, _areaWidth), Math.Max(0, _areaHeight));
        if (_imageWidth <= 0 || _imageHeight <= 0 || area.IsEmpty)
        {
            Layout = new ScreenViewLayout { Picture = area };
            _visibleShare = 1;
            return;
        }

        // A picture wider than the view (in shape) fills the height and pans horizontally; a
        // taller one fills the width and pans vertically. The rest is computed along the pan
        // ("main") axis and the other ("cross") axis, and Rect turns that back into x and y.
        var horizontal = (double)_imageWidth / _imageHeight > area.Width / area.Height;
        _pansHorizontally = horizontal;
        var axis = horizontal ? ScreenPanAxis.Vertical : ScreenPanAxis.Horizontal;
        var areaMain = horizontal ? area.Width : area.Height;
        var areaCross = horizontal ? area.Height : area.Width;
        var imageMain = horizontal ? _imageWidth : _imageHeight;
        var imageCross = horizontal ? _imageHeight : _imageWidth;
        ViewRect Rect(double main, double cross, double mainLength, double crossLength) =>
            horizontal ? new(main, cross, mainLength, crossLength) : new(cross, main, crossLength, mainLength);

        var fitScale = areaMain / imageMain;
        var fillScale = (areaCross - BandThickness) / imageCross;
        var fillOffered = fillScale >= fitScale * MinFillGain;
        var band = Rect(0, areaCross - BandThickness, areaMain, BandThickness);

        if (!fillOffered || !_fillPreferred)
        {
            // Fit: the picture spans the view along the main axis, centred across it.
            var fitCross = imageCross * fitScale;
            var image = Rect(0, (areaCross - fitCross) / 2, areaMain, fitCross);
            var imageEnd = (areaCross + fitCross) / 2;
            _visibleShare = 1;
            _imageLength = areaMain;
            Layout = new ScreenViewLayout
            {
                Picture = area,
                Image = image,
                VisibleImage = image,
                Band = fillOffered ? band : ViewRect.Empty,
                FillButtonSlot = fillOffered ? Rect(0, imageEnd, areaMain, areaCross - imageEnd) : ViewRect.Empty,
                FillOffered = fillOffered,
                Axis = fillOffered ? axis : ScreenPanAxis.None,
            };
            return;
        }

        var pictureCross = areaCross - BandThickness;
        _imageLength = imageMain * fillScale;
        _visibleShare = areaMain / _imageLength;
        _center = ClampCenter(_center);
        _target = ClampCenter(_target);
        var picture = Rect(0, 0, areaMain, pictureCross);

        // The buttons sit at the band's far end, follow last; the overview is centred in what is
        // left, as large as the band allows at the picture's shape.
        var buttonCross = pictureCross + ((BandThickness - ButtonSize) / 2);
        var followMain = areaMain - BandPadding - ButtonSize;
        var fitMain = followMain - BandPadding - ButtonSize;
        var overviewRoom = fitMain - (2 * BandPadding);
        var overviewCross = BandThickness - (2 * OverviewPadding);
        var overviewMain = overviewCross * imageMain / imageCross;
        if (overviewMain > overviewRoom)
        {
            overviewMain = Math.Max(0, overviewRoom);
            overviewCross = overviewMain * imageCross / imageMain;
        }

        _overviewLength = overviewMain;
        var overviewStart = BandPadding + ((overviewRoom - overviewMain) / 2);
        var overviewCrossStart = pictureCross + ((BandThickness - overviewCross) / 2);
        var windowStart = overviewStart + ((_center - (_visibleShare / 2)) * overviewMain);
        var windowLength = _visibleShare * overviewMain;
        Layout = new ScreenViewLayout
        {
            Picture = picture,
            Image = Rect((areaMain / 2) - (_center * _imageLength), 0, _imageLength, pictureCross),
            VisibleImage = picture,
            Band = band,
            Overview = Rect(overviewStart, overviewCrossStart, overviewMain, overviewCross),
            OverviewDimBefore = Rect(overviewStart, overviewCrossStart, windowStart - overviewStart, overviewCross),
            OverviewDimAfter = Rect(windowStart + windowLength, overviewCrossStart, overviewStart + overviewMain - windowStart - windowLength, overviewCross),
            OverviewWindow = Rect(windowStart, overviewCrossStart, windowLength, overviewCross),
            FitButton = Rect(fitMain, buttonCross, ButtonSize, ButtonSize),
            FollowButton = Rect(followMain, buttonCross, ButtonSize, ButtonSize),
            FillOffered = true,
            IsFilled = true,
            Axis = axis,
        };
    }
}
