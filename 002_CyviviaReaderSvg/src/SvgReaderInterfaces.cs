/*
 * Declares only contracts, in the global namespace: interfaces, enums, one struct and one
 * delegate, with no method bodies. IShapeNode's Create methods return small shape interfaces, and
 * every one except those from CreatePoint and CreateSegment derives from IDrawable, so
 * IPathBuilder can store them by index. Many node interfaces combine ILocalized, IIdentified,
 * IResourceOwner and ITransformable, which brings in IGeometryHost. Several enums give two names
 * to one value, so equal values can carry unrelated names.
 */
using System;
using System.Xml;
using System.Windows.Media;
using System.Xml.Serialization;
using System.IO;
using Cyvivia.Common.ReaderSvg;
using System.Text.RegularExpressions;
using System.Windows;
using System.Drawing;
using System.Drawing.Drawing2D;


/// <summary>
/// Every shape interface below derives from this one. Brush reports a ShapeKind classification, not
/// a paint object.
/// </summary>
interface IDrawable
{
	ShapeKind Brush { get; }
	string Name { get; }
}
/// <summary>
/// Unlike IBoundsShape, which stores four edge coordinates, this stores one corner plus a size,
/// with separate fill and stroke flags.
/// </summary>
interface IRectangleShape : IDrawable
{
	float Left { get; set; }
	float Top { get; set; }
	float Width { get; set; }
	float Height { get; set; }
	float CornerRadius { get; set; }
	bool IsFilled { get; set; }
	bool IsStroked { get; set; }
}
/// <summary>
/// IEllipseShape repeats CornerRadius, IsFilled and IsStroked from IRectangleShape, but the two
/// share no base beyond IDrawable, so code that reads those members must handle each type
/// separately.
/// </summary>
interface IEllipseShape : IDrawable
{
	float CenterX { get; set; }
	float CenterY { get; set; }
	float RadiusX { get; set; }
	float RadiusY { get; set; }
	float CornerRadius { get; set; }
	bool IsFilled { get; set; }
	bool IsStroked { get; set; }
}
interface IPolygonShape : IDrawable
{
	float X1 { get; set; }
	float Y1 { get; set; }
	float X2 { get; set; }
	float Y2 { get; set; }
	float X3 { get; set; }
	float Y3 { get; set; }
}
interface ICurveShape : IDrawable
{
	float StartX { get; set; }
	float StartY { get; set; }
	float ControlX { get; set; }
	float ControlY { get; set; }
	float EndX { get; set; }
	float EndY { get; set; }
}
/// <summary>
/// ILineShape and IArcShape declare the same four members, but they are distinct types, and an
/// object implementing one cannot be passed where the other is expected.
/// </summary>
interface ILineShape : IDrawable
{
	float StartX { get; set; }
	float StartY { get; set; }
	float EndX { get; set; }
	float EndY { get; set; }
}
interface IArcShape : IDrawable
{
	float StartX { get; set; }
	float StartY { get; set; }
	float EndX { get; set; }
	float EndY { get; set; }
}
interface IQuadShape : IDrawable
{
	float X1 { get; set; }
	float Y1 { get; set; }
	float X2 { get; set; }
	float Y2 { get; set; }
}
interface IBoundsShape : IDrawable
{
	float Left { get; set; }
	float Top { get; set; }
	float Right { get; set; }
	float Bottom { get; set; }
}
/// <summary>
/// IPointPair, IPointOffset and IVectorPair all declare a settable X and Y. They are still
/// unrelated types, as are IOffsetX with IOffsetY and IScaleX with IScaleY below.
/// </summary>
interface IPointPair : IDrawable
{
	float X { get; set; }
	float Y { get; set; }
}
interface IPointOffset : IDrawable
{
	float X { get; set; }
	float Y { get; set; }
}
interface IVectorPair : IDrawable
{
	float X { get; set; }
	float Y { get; set; }
}
interface IOffsetX : IDrawable
{
	float Offset { get; set; }
}
interface IOffsetY : IDrawable
{
	float Offset { get; set; }
}
interface IAnchorPair : IDrawable
{
	float Anchor { get; set; }
	float Pivot { get; set; }
}
interface IScaleX : IDrawable
{
	float Scale { get; set; }
}
interface IScaleY : IDrawable
{
	float Scale { get; set; }
}
/// <summary>
/// IPathBuilder is an index-based store of IDrawable items. Each mutating call returns an
/// IDrawable, and Count is an int here, while IPointList and IPathList count with uint.
/// </summary>
interface IPathBuilder
{
	int Count { get; }

	void Reset();
	IDrawable Reverse(IDrawable item);
	IDrawable GetItem(int index);
	IDrawable Insert(IDrawable item, int index);
	IDrawable Replace(IDrawable item, int index);
	IDrawable RemoveAt(int index);
	IDrawable Append(IDrawable item);
}
interface ISizedShape : IDrawable
{
	float Width { get; set; }
	float Height { get; set; }
}
interface IPositionedShape : IDrawable
{
	float X { get; set; }
	float Y { get; set; }
}
/// <summary>
/// Vector4Data is a mutable value type with six public fields. Assignment copies all six, and the
/// compiler rejects assigning a field through a property getter, because that would only change a
/// temporary copy.
/// </summary>
struct Vector4Data
{
	public float Value1;
	public float Value2;
	public float Value3;
	public float Value4;
	public float Value5;
	public float Value6;
}
/// <summary>
/// IShapeNode gives one node its geometry, opacity and factory methods for shapes built from float
/// coordinates; du declares no members. The parameters of CreateRoundedRectangle and
/// CreateRoundedEllipse mirror those of an SVG elliptical arc: two radii, an angle and the
/// large-arc and sweep flags, with x and y given first.
/// </summary>
interface IShapeNode : ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost, du
{
	IScalable Geometry { get; }

	float GetOpacity();
	IPoint CreatePoint(float distance);
	int GetPointCount(float distance);
	ISegment CreateSegment();
	ISizedShape CreateLine(float x, float y);
	IPositionedShape CreateQuadraticCurve(float x, float y);
	IVectorPair CreateArc(float x, float y);
	IAnchorPair CreateCubicCurve(float x, float y);
	IPolygonShape CreateBezierCurve(float x, float y, float x1, float y1, float x2, float y2);
	ICurveShape CreateSmoothCurve(float x, float y, float x1, float y1, float x2, float y2);
	IQuadShape CreateRectangle(float x, float y, float x1, float y1);
	IBoundsShape CreateEllipse(float x, float y, float x1, float y1);
	IRectangleShape CreateRoundedRectangle(float x, float y, float radiusX, float radiusY, float angle, bool largeArc, bool sweep);
	IEllipseShape CreateRoundedEllipse(float x, float y, float radiusX, float radiusY, float angle, bool largeArc, bool sweep);
	IOffsetX CreateStarPoint(float value);
	IOffsetY CreatePolygonPoint(float value);
	IScaleX CreateArrowPoint(float value);
	IScaleY CreateCrossPoint(float value);
	ILineShape CreateGridShape(float x, float y, float x2, float y2);
	IArcShape CreateCrossShape(float x, float y, float x2, float y2);
	IPointPair CreateOffsetShape(float x, float y);
	IPointOffset CreateScaledShape(float x, float y);
}
/// <summary>
/// ShapeKind runs contiguously from 0 to 18. None is 0, so a default or uninitialised ShapeKind
/// field reads as None.
/// </summary>
enum ShapeKind : int
{
	None = 0,
	Line = 1,
	Rectangle = 2,
	Ellipse = 3,
	Polygon = 4,
	Curve = 5,
	Arc = 6,
	Star = 7,
	Cross = 8,
	Arrow = 9,
	Grid = 10,
	Path = 11,
	Text = 12,
	Image = 13,
	Group = 14,
	Clip = 15,
	Mask = 16,
	Custom = 17,
	Other = 18,
}
interface IStyledElement : IInfo, ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	INamed Style { get; }
}
/// <summary>
/// The font is identified by a FillRule2 value rather than by a name, and SetFontSize takes that
/// value together with the size.
/// </summary>
interface ITextRun
{
	FillRule2 Font { get; }
	double FontSize { get; set; }
	double LineHeight { get; set; }
	string Text { get; set; }

	void SetFontSize(FillRule2 unit, double value);
	void SetFont(FillRule2 unit);
}
interface ITextContainer
{
	ITextRun Start { get; }
	ITextRun End { get; }
}
interface IVisibility
{
	bool IsVisible { get; set; }
	bool IsReadOnly { get; }
}
interface ITabStops
{
	ushort Index { get; set; }
	ushort Count { get; }
}
interface IStamp
{
	long Ticks { get; set; }
	long Length { get; }
}
interface IRange
{
	IPath Min { get; }
	IPath Max { get; }
}
interface IBounds
{
	IFlags Top { get; }
	IFlags Bottom { get; }
}
interface IScalable
{
	double Scale { get; set; }
	double Factor { get; }
}
interface IEdges
{
	IFlagSet Start { get; }
	IFlagSet End { get; }
}
interface ISides
{
	IColorChannels Left { get; }
	IColorChannels Right { get; }
}
interface INamed
{
	string Name { get; set; }
	string Label { get; }
}
interface IExportable : IResourceBase
{
	LineCap Options { get; }
	IResourceLookup Writer { get; }
	IAngled Settings { get; }

	void Write(string text);
	void WriteWithTitle(string text, string title);
	void WriteSection(LineCap kind, string name, string value);
}
interface IDocumentNode : IInfo, IIdentified
{
	IRange Previous { get; }
	IRange Next { get; }
}
interface IIdentified
{
	IVisibility Id { get; }
}
interface ILayoutNode
{
	ISides Box { get; }
	IEndpoints Layers { get; }
}
interface IAngled
{
	IFlagSet Origin { get; }
	string Angle { get; set; }
}
interface ILocalized
{
	string XmlLang { get; set; }
	string Culture { get; set; }
}
/// <summary>
/// Segment kinds are typed as ColorKind, whose length-unit names alias its colour values. For
/// example, AddSegment(ColorKind.Pixels, 4) passes the same kind as ColorKind.Yellow, which is 5.
/// </summary>
interface IPath
{
	ColorKind Segments { get; }
	double X { get; set; }
	double Y { get; set; }
	string Data { get; set; }
	bool IsClosed { get; }

	void AddSegment(ColorKind kind, double value);
	void AddPoint(ColorKind kind);
}
/// <summary>
/// IFlags, IFlagSet and IStringFlags offer the same operations (Clear, And, Or, Xor, Not, Shift,
/// Invert, Parse) and differ only in item type. IObjectFlags below has the same set minus Parse and
/// takes ulong indexes.
/// </summary>
interface IFlags
{
	uint Value { get; }

	void Clear();
	IPath And(IPath item);
	IPath Or(uint index);
	IPath Xor(IPath item, uint index);
	IPath Not(IPath item, uint index);
	IPath Shift(uint index);
	IPath Invert(IPath item);
	void Parse(string text);
}
interface IObjectFlags
{
	ulong Value { get; }

	void Clear();
	object And(object item);
	object Or(ulong index);
	object Xor(object item, ulong index);
	object Not(object item, ulong index);
	object Shift(ulong index);
	object Invert(object item);
}
/// <summary>
/// Clone, Transform and Merge each return an IMatrix. The interface does not fix whether that is a
/// new matrix or the host's own.
/// </summary>
interface IGeometryHost
{
	SvgNode Primary { get; }
	SvgNode Secondary { get; }

	IColorChannels GetBounds();
	IMatrix Clone();
	IMatrix Transform();
	IMatrix Merge(SvgNode element);
}
interface IAmount
{
	float Amount { get; set; }
}
interface IFlagSet
{
	uint Value { get; }

	void Clear();
	IAmount And(IAmount item);
	IAmount Or(uint index);
	IAmount Xor(IAmount item, uint index);
	IAmount Not(IAmount item, uint index);
	IAmount Shift(uint index);
	IAmount Invert(IAmount item);
	void Parse(string text);
}
interface IColorChannels
{
	double Red { get; set; }
	double Green { get; set; }
	double Blue { get; set; }
	double Alpha { get; set; }
}
interface IStringFlags
{
	uint Value { get; }

	void Clear();
	string And(string item);
	string Or(uint index);
	string Xor(string item, uint index);
	string Not(string item, uint index);
	string Shift(uint index);
	string Invert(string item);
	void Parse(string text);
}
interface IResourceOwner
{
	INamed Info { get; }
	IResourceCollection Resources { get; }

	IResourceBase FindResource(string key);
}
/// <summary>
/// ITransformable already derives from IGeometryHost, so naming both in an interface's base list
/// adds no further members to implement.
/// </summary>
interface ITransformable : IGeometryHost
{
	IStrokeEndpoints Transform2 { get; }
}
interface IInfo
{
	INamed Info2 { get; }
}
interface IDocumentView : IIdentified, ILayoutNode, IPropertyHolder
{
	IStringFlags View { get; }
}
interface IPageNode : IPropertyHolder, ILayoutNode
{
	IPathList Page { get; }
	SvgNode Origin { get; }
	string Title { get; }
	string Subtitle { get; }
	string Footer { get; }
	string Header { get; }
}
interface IPropertyHolder
{
	Blend Property { get; set; }
}
/// <summary>
/// FillRule2 has gaps: 2 through 10 are not named. Casting any int to an enum compiles and is not
/// checked, so code that casts or loops over numbers must not assume every value is a member.
/// </summary>
enum FillRule2 : int
{
	None = 0,
	EvenOdd = 1,
	Winding = 11,
	Inherit = 12,
	Default = 13,
}
/// <summary>
/// Types declared in the global namespace win name lookup over those brought in by using
/// directives. LineCap, DashStyle and Blend here therefore hide System.Drawing.Drawing2D.LineCap
/// and DashStyle, the Drawing2D Blend class, and System.Windows.Media.DashStyle, which must be
/// written fully qualified.
/// </summary>
enum LineCap : int
{
	Flat = 0,
	Square = 1,
	Round = 2,
	Triangle = 3,
}
enum JoinStyle : int
{
	Miter = 0,
	Bevel = 1,
	Round = 2,
	Clip = 3,
	Inherit = 4,
	Default = 5,
}
enum DashStyle : int
{
	Solid = 0,
	Dash = 1,
	Dot = 2,
	DashDot = 3,
	Custom = 4,
}
enum Alignment : int
{
	Start = 0,
	Center = 1,
	End = 2,
	Justify = 3,
	Baseline = 4,
}
enum Stretch2 : int
{
	None = 0,
	Fill = 1,
	Uniform = 2,
	UniformToFill = 3,
	Tile = 4,
	Inherit = 5,
}
enum Weight : int
{
	Thin = 0,
	Light = 1,
	Normal = 2,
	Medium = 3,
	Bold = 4,
	Black = 5,
	Inherit = 6,
}
enum Decoration : int
{
	None = 0,
	Underline = 1,
	Overline = 2,
	Strikethrough = 3,
}
enum Trim : int
{
	None = 0,
	Start = 1,
	End = 2,
}
enum Wrap : int
{
	None = 0,
	Word = 1,
	Character = 2,
}
/// <summary>
/// Each unit name shares a value with a colour name, for example Percentage == Red == 2 and Picas
/// == Custom == 10. ToString on such a value may return either name, and a switch cannot list both
/// names as case labels.
/// </summary>
enum ColorKind : int
{
	Black = 0,
	White = 1,
	Red = 2,
	Green = 3,
	Blue = 4,
	Yellow = 5,
	Cyan = 6,
	Magenta = 7,
	Gray = 8,
	Transparent = 9,
	Custom = 10,
	// length unit types
	Number = White,
	Percentage = Red,
	Ems = Green,
	Exs = Blue,
	Pixels = Yellow,
	Centimeters = Cyan,
	Millimeters = Magenta,
	Inches = Gray,
	Points = Transparent,
	Picas = Custom,
}
/// <summary>
/// Meet equals Down (1) and Slice equals Both (2), so a value read back cannot tell which of the
/// two names was meant.
/// </summary>
enum Direction : int
{
	Up = 0,
	Down = 1,
	Both = 2,
	// meetOrSlice of preserveAspectRatio
	Meet = Down,
	Slice = Both,
}
enum Orientation : int
{
	Horizontal = 0,
	Vertical = 1,
	Diagonal = 2,
}
/// <summary>
/// None is an alias of Point and so equals 1, not 0. default(Unit) is Pixel.
/// </summary>
enum Unit : int
{
	Pixel = 0,
	Point = 1,
	Inch = 2,
	Centimeter = 3,
	Millimeter = 4,
	Percent = 5,
	Em = 6,
	Ex = 7,
	Degree = 8,
	Radian = 9,
	Auto = 10,
	// align of preserveAspectRatio
	None = Point,
}
/// <summary>
/// No member has the value 0, so default(Visibility2) is neither Shown nor Hidden. Any switch over
/// it needs a default branch.
/// </summary>
enum Visibility2 : int
{
	Shown = 1,
	Hidden = 2,
}
enum Blend : int
{
	Normal = 0,
	Multiply = 1,
	Screen = 2,
}
interface IBoundedLine
{
	IPointList Start { get; }
	IPointList End { get; }
}
interface IGridNode : ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	IRange Rows { get; }
	IRange Columns { get; }
	IRange Cells { get; }
}
interface IGroupNode : ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	IRange Top { get; }
	IRange Right { get; }
	IRange Bottom { get; }
	IRange Left { get; }
}
interface IClipNode : ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	IRange Outer { get; }
	IRange Inner { get; }
	IRange Start { get; }
	IRange End { get; }
}
interface IMaskNode : ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	IRange Top { get; }
	IRange Right { get; }
	IRange Bottom { get; }
	IRange Left { get; }
	IRange Start { get; }
	IRange End { get; }
}
/// <summary>
/// Horizontal, Vertical and Other alias Low, Medium and High (0, 1, 2), so an axis and a quality
/// level cannot be told apart once stored.
/// </summary>
enum ImageQuality : int
{
	Low = 0,
	Medium = 1,
	High = 2,
	// direction of a length
	Horizontal = Low,
	Vertical = Medium,
	Other = High,
}
/// <summary>
/// Unlike the aliases in the other enums, Length has a value of its own, 3.
/// </summary>
enum RenderMode : int
{
	Default = 0,
	Fast = 1,
	Precise = 2,
	// a length read from an attribute of its element
	Length = 3,
}
/// <summary>
/// Points exposes the array itself. GetX and GetY read one coordinate by index, giving the same
/// values as Points[index].X and Points[index].Y.
/// </summary>
interface IPolylinePoints
{
	System.Drawing.PointF[] Points { get; }

	float GetX(int index);
	float GetY(int index);
}
interface IStrokeWidth : ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	ITabStops Width { get; }
}
interface IBrushPack : ILocalized, IIdentified, IResourceOwner
{
	ITabStops Fill { get; }
	ITabStops Stroke { get; }
	IRange Opacity { get; }
	IRange Offset { get; }
	IRange Left { get; }
	IRange Right { get; }
}
interface IEndpoints
{
	IFontStyle Start { get; }
	IFontStyle End { get; }
}
interface IStrokeEndpoints
{
	IPathList Start { get; }
	IPathList End { get; }
}
/// <summary>
/// The six members share their names with the fields of System.Windows.Media.Matrix. Every
/// operation returns an IMatrix, so calls can be chained, and the interface does not fix whether
/// the receiver changes.
/// </summary>
interface IMatrix
{
	float M11 { get; set; }
	float M12 { get; set; }
	float M21 { get; set; }
	float M22 { get; set; }
	float OffsetX { get; set; }
	float OffsetY { get; set; }

	IMatrix Multiply(IMatrix matrix);
	IMatrix Invert();
	IMatrix Translate(float x, float y);
	IMatrix RotateDegrees(float angle);
	IMatrix Scale(float x, float y);
	IMatrix SkewX(float value);
	IMatrix SkewY(float x, float y);
	IMatrix Identity();
	IMatrix Reset();
	IMatrix RotateRadians(float angle);
	IMatrix RotateAround(float angle);
}
interface IPoint
{
	float X { get; set; }
	float Y { get; set; }

	IPoint Transform(IMatrix matrix);
}
/// <summary>
/// Count and the indexes are uint. On an empty list Count - 1 wraps to uint.MaxValue in the default
/// unchecked context, so a reverse loop written as i &gt;= 0 never ends.
/// </summary>
interface IPointList
{
	uint Count { get; }

	void Clear();
	IPoint Add(IPoint item);
	IPoint Get(uint index);
	IPoint Insert(IPoint item, uint index);
	IPoint Set(IPoint item, uint index);
	IPoint RemoveAt(uint index);
	IPoint Remove(IPoint item);
	void Load(string text);
}
interface IFontStyle
{
	Unit Weight { get; set; }
	Direction Style { get; set; }
}
/// <summary>
/// Each segment's position is an IMatrix rather than an IPoint, and its kind is a short, not one of
/// the enums in this file.
/// </summary>
interface IPathSegment
{
	short Kind { get; }
	IMatrix Point { get; }
	double Length { get; }
	double Angle { get; }
	double Distance { get; }

	void SetPoint(IMatrix matrix);
	void SetControl(float x, float y);
	void SetEnd(float x, float y);
	void SetCurve(float x, float y, float angle);
	void SetAngle(float angle);
	void SetLength(float length);
}
/// <summary>
/// IPathList follows IPointList: uint indexes with the same wrap-around on empty, plus AddPoint,
/// which takes a matrix, and Copy.
/// </summary>
interface IPathList
{
	uint Count { get; }

	void Clear();
	IPathSegment Add(IPathSegment item);
	IPathSegment Get(uint index);
	IPathSegment Insert(IPathSegment item, uint index);
	IPathSegment Set(IPathSegment item, uint index);
	IPathSegment RemoveAt(uint index);
	IPathSegment Remove(IPathSegment item);
	IPathSegment AddPoint(IMatrix matrix);
	IPathSegment Copy();
}
interface ITextInfo
{
	string FontName { get; }
	string FontFamily { get; }
	string Language { get; }
	string Culture { get; }
	ITextStyle Style { get; }
	long Start { get; set; }
	long Length { get; set; }
}
/// <summary>
/// Each style node links to a parent and four neighbours. Fill returns an IOffsetId whose Resolve
/// turns a ulong id back into an IStyleNode.
/// </summary>
interface IStyleNode
{
	SvgNode Kind { get; }
	IPageStyle Stroke { get; }
	IStyleNode Parent { get; }
	IOffsetId Fill { get; }
	IStyleNode Left { get; }
	IStyleNode Right { get; }
	IStyleNode Top { get; }
	IStyleNode Bottom { get; }
}
interface IOffsetId
{
	ulong Id { get; }

	IStyleNode Resolve(ulong id);
}
interface IRootNode : IResourceOwner, ITransformable, IGeometryHost, ILocalized, IIdentified
{
	IRange Top { get; }
	IRange Bottom { get; }
	IRange Left { get; }
	IRange Right { get; }
	IEndpoints Sides { get; }
}
interface IPageStyle : IInfo, ILocalized, IIdentified, IResourceOwner, ITransformable, IGeometryHost
{
	IRange Top { get; }
	IRange Bottom { get; }
	IRange Left { get; }
	IRange Right { get; }
	IStyleNode Header { get; }
	IStyleNode Footer { get; }
}
interface IMarginNode : IInfo, IIdentified, IResourceOwner
{
	ITabStops Start { get; }
	IStrokeEndpoints Padding { get; }
	ITabStops End { get; }
}
interface IFrameNode : IMarginNode, IInfo, IIdentified, IResourceOwner
{
	IRange Top { get; }
	IRange Right { get; }
	IRange Bottom { get; }
	IRange Left { get; }
}
interface IPanelNode : IInfo, ILocalized, IIdentified, IResourceOwner, ILayoutNode
{
	ITabStops Start { get; }
	ITabStops End { get; }
	IStrokeEndpoints Padding { get; }
	IRange Top { get; }
	IRange Right { get; }
	IRange Bottom { get; }
	IRange Left { get; }
}
interface IBorderNode : IMarginNode, IInfo, IIdentified, IResourceOwner
{
	IRange Top { get; }
	IRange Right { get; }
	IRange Bottom { get; }
	IRange Left { get; }
	IRange Corner { get; }
}
interface IScaleNode : IResourceOwner
{
	IScalable Factor { get; }
}
enum Justification : int
{
	Left = 0,
	Center = 1,
	Right = 2,
}
/// <summary>
/// GetPath returns a GDI+ GraphicsPath, which implements IDisposable. The interface does not say
/// whether the caller or the provider disposes it.
/// </summary>
interface IPathProvider
{
	System.Drawing.Drawing2D.GraphicsPath GetPath();

	void Update();
}
/// <summary>
/// CreateFragment takes the target XmlDocument because System.Xml only lets a document append
/// fragments it created itself. Nodes from another document need ImportNode first.
/// </summary>
interface IXmlExporter
{
	IExportDocument Document { get; }
	ITextInfo Settings { get; }
	long Width { get; }
	long Height { get; }
	string Title { get; set; }

	System.Xml.XmlDocumentFragment CreateFragment(string xml, System.Xml.XmlDocument document);
	string GetXml(System.Xml.XmlNode node);
	void SetTitle(string title);
}
interface IReaderNode : ILocalized, IIdentified, IResourceOwner, ILayoutNode
{
	IRange Top { get; }
	IRange Bottom { get; }
	ITabStops Width { get; }
	IRange Left { get; }
	IRange Right { get; }
	ITabStops Height { get; }
	ITextContainer Contents { get; }

	void Reset();
	void Load(ITextRun run);
}
/// <summary>
/// ISvgExporter extends IExportable, which already includes IResourceBase, and adds a second write
/// method plus WriteElement, which is keyed by ExportFlags.
/// </summary>
interface ISvgExporter : IExportable, IResourceBase
{
	ExportFlags Options2 { get; }
	string Name { get; }

	void Write2(string text);
	void WriteElement(ExportFlags flags, string name, string value, string title);
}
enum Severity : int
{
	Info = 0,
	Warning = 1,
	Error = 2,
}
enum LogLevel : int
{
	Off = 0,
	Minimal = 1,
	Verbose = 2,
}
/// <summary>
/// ExportFlags has no [Flags] attribute, and its values run from 0 to 9 rather than as bit masks.
/// Combining them gives another single member: Paths | Text is 3, which is Images. Treat each value
/// as one choice.
/// </summary>
enum ExportFlags : int
{
	None = 0,
	Paths = 1,
	Text = 2,
	Images = 3,
	Brushes = 4,
	Transforms = 5,
	Resources = 6,
	Clip = 7,
	Mask = 8,
	Effects = 9,
}
interface INamedElement : IInfo, IIdentified
{
	string Name { get; set; }
}
/// <summary>
/// ProgressHandler has the same signature as System.EventHandler but is a distinct delegate type.
/// An EventHandler instance cannot be assigned to it without wrapping.
/// </summary>
delegate void ProgressHandler(object sender, System.EventArgs e);
enum ChangeKind : int
{
	Added = 0,
	Changed = 1,
	Removed = 2,
}
/// <summary>
/// Positions and counts here are long, unlike the uint indexes of IPointList and IPathList.
/// GetRatio and Shift both take a start index and a count.
/// </summary>
interface IMeasured : ILocalized, IIdentified, IResourceOwner
{
	IRange Header { get; }
	Alignment2 Unit { get; }

	long GetCount();
	float GetAverage();
	float GetRatio(long start, long count);
	IPoint GetPoint(long index);
	IPoint GetStart(long index);
	IColorChannels GetSegment(long index);
	float GetLength(long index);
	long IndexOf(IPoint point);
	void Shift(long start, long count);
}
interface IMeasuredPath : IInfo, IMeasured, ILocalized, IIdentified, IResourceOwner
{
	IPath Path { get; }
	ITabStops Width { get; }
	ITabStops Height { get; }
}
interface IMeasuredLayout : IMeasured, ILocalized, IIdentified, IResourceOwner
{
	IEdges Layout { get; }
	IPath Top { get; }
	IPath Bottom { get; }
	IPath Left { get; }
	IPath Right { get; }
}
enum SortOrder : int
{
	Ascending = 0,
	Descending = 1,
	None = 2,
}
/// <summary>
/// Spacing and SpacingAndGlyphs alias Middle and End (1 and 2), so the same caution about names and
/// switch labels applies as for ColorKind.
/// </summary>
enum Alignment2 : int
{
	Start = 0,
	Middle = 1,
	End = 2,
	// lengthAdjust
	Spacing = Middle,
	SpacingAndGlyphs = End,
}
interface IError
{
	string Name { get; }
	object Value { get; }
	bool IsValid { get; }
}
interface IFormatter
{
	string Format(object value);
}
/// <summary>
/// ILogger and IErrorLogger declare identical members but are unrelated. A class must implement
/// each one separately to be usable as both.
/// </summary>
interface ILogger
{
	void LogError(string message, System.Exception exception);
	void LogMessage(string message);
}
enum Mode : int
{
	Normal = 0,
	Compact = 1,
}
interface IErrorLogger
{
	void LogError(string message, System.Exception exception);
	void LogMessage(string message);
}
/// <summary>
/// du declares no members. Its only effect in this file is as a base interface of IShapeNode.
/// </summary>
interface du
{
}
/// <summary>
/// The empty interfaces from here to the end declare no members. In this file they appear only as
/// types of properties, parameters and return values, such as ISegment from CreateSegment and
/// IResourceBase from FindResource.
/// </summary>
interface ISegment
{
}
interface IResourceCollection
{
}
interface ITextStyle
{
}
interface IExportDocument
{
}
interface IResourceBase
{
}
interface IResourceLookup
{
}
