/*
 * Converts between WPF, GDI+ and native GDI forms of pens, geometries, matrices, rectangles, sizes
 * and bitmaps, and adds small numeric and pointer helpers. Each helper is a static, stateless
 * conversion. The exceptions are PenSettings, which holds a pen's values, and two classes that
 * keep state in static fields: InteropHelper holds Is64Bit, set once by its static constructor and
 * read by the pointer helpers. GraphicsConverter caches the screen sizes after the first
 * successful query. Geometry conversions go through PathGeometry figures and segments, and
 * rectangle conversions reorder reversed edges so that width and height are never negative.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

/// <summary>
/// Value snapshot of a WPF pen that can rebuild an equivalent Pen later. Caps and join are stored
/// as ints and cast back to the WPF enums in CreatePenWithBrush. Only a solid brush's color, the
/// thickness, the caps, the join and the miter limit are kept.
/// </summary>
internal struct PenSettings
{
    Color color;
    double thickness;
    int startLineCap;
    int endLineCap;
    int dashCap;
    int lineJoin;
    double miterLimit;

    public PenSettings(Pen pen)
    {
        // A pen whose brush is not a SolidColorBrush, or has no brush, gets a color with alpha 0,
        // so CreatePen would draw it fully transparent.
        if (pen.Brush is SolidColorBrush)
        {
            color = ((SolidColorBrush)pen.Brush).Color;
        }
        else
        {
            color = Color.FromArgb(0, 0, 0, 0);
        }

        thickness = pen.Thickness;
        startLineCap = (Int32)pen.StartLineCap;
        endLineCap = (Int32)pen.EndLineCap;
        dashCap = (Int32)pen.DashCap;
        lineJoin = (Int32)pen.LineJoin;
        miterLimit = pen.MiterLimit;
    }

    public PenSettings(Color color, double thickness, PenLineCap startLineCap, PenLineCap endLineCap, PenLineCap dashCap, PenLineJoin lineJoin, double miterLimit)
    {
        this.color = color;
        this.thickness = thickness;
        this.startLineCap = (Int32)startLineCap;
        this.endLineCap = (Int32)endLineCap;
        this.dashCap = (Int32)dashCap;
        this.lineJoin = (Int32)lineJoin;
        this.miterLimit = miterLimit;
    }

    /// <summary>
    /// Always paints with a new SolidColorBrush of the stored color. Use CreatePenWithBrush when a
    /// gradient or other brush must be kept.
    /// </summary>
    public Pen CreatePen()
    {
        return this.CreatePenWithBrush(new SolidColorBrush(this.color));
    }

    public Pen CreatePenWithBrush(Brush brush)
    {
        return new Pen(brush, this.thickness)
        {
            StartLineCap = (PenLineCap)this.startLineCap,
            EndLineCap = (PenLineCap)this.endLineCap,
            DashCap = (PenLineCap)this.dashCap,
            LineJoin = (PenLineJoin)this.lineJoin,
            MiterLimit = this.miterLimit
        };
    }
}

/// <summary>
/// Rebuilds any Geometry as a StreamGeometry by first flattening it to PathGeometry figures and
/// then replaying each segment into a StreamGeometryContext.
/// </summary>
internal class StreamGeometryConverter
{
    public static StreamGeometry ToStreamGeometry(Geometry geometry)
    {
        // A null input gives an empty StreamGeometry rather than an exception.
        if (geometry == null)
        {
            return new StreamGeometry();
        }

        PathGeometry pathGeometry = PathGeometry.CreateFromGeometry(geometry);
        if (pathGeometry == null)
        {
            throw new ApplicationException("Something is wrong: pg SHOULD NOT be null!");
        }

        StreamGeometry streamGeometry = new StreamGeometry();
        // The fill rule is taken from the converted path, so it is set before the figures are
        // written.
        streamGeometry.FillRule = pathGeometry.FillRule;
        if (geometry.Transform != null) // the figures of any geometry are read without its transform
        {
            streamGeometry.Transform = geometry.Transform;
        }

        // Disposing the context at the end of the using block is what commits the figures into
        // streamGeometry. It must close before the geometry is returned.
        using (StreamGeometryContext context = streamGeometry.Open())
        {
            foreach (PathFigure figure in pathGeometry.Figures)
            {
                // Each figure's start, fill and closed flags are carried over, and then its
                // segments are appended in order.
                context.BeginFigure(figure.StartPoint, figure.IsFilled, figure.IsClosed);
                foreach (PathSegment segment in figure.Segments)
                {
                    AddSegment(context, segment);
                }
            }
        }

        return streamGeometry;
    }

    /// <summary>
    /// Dispatches on the concrete segment type and calls the matching context method, passing
    /// IsStroked and IsSmoothJoin through unchanged. Any type not listed throws
    /// ApplicationException, which aborts the whole conversion.
    /// </summary>
    private static void AddSegment(StreamGeometryContext context, PathSegment segment)
    {
        if (segment is ArcSegment)
        {
            context.ArcTo(((ArcSegment)segment).Point, ((ArcSegment)segment).Size, ((ArcSegment)segment).RotationAngle, ((ArcSegment)segment).IsLargeArc, ((ArcSegment)segment).SweepDirection, ((ArcSegment)segment).IsStroked, ((ArcSegment)segment).IsSmoothJoin);
            return;
        }

        if (segment is BezierSegment)
        {
            context.BezierTo(((BezierSegment)segment).Point1, ((BezierSegment)segment).Point2, ((BezierSegment)segment).Point3, ((BezierSegment)segment).IsStroked, ((BezierSegment)segment).IsSmoothJoin);
            return;
        }

        if (segment is LineSegment)
        {
            context.LineTo(((LineSegment)segment).Point, ((LineSegment)segment).IsStroked, ((LineSegment)segment).IsSmoothJoin);
            return;
        }

        if (segment is PolyBezierSegment)
        {
            context.PolyBezierTo((IList<Point>)((PolyBezierSegment)segment).Points, ((PolyBezierSegment)segment).IsStroked, ((PolyBezierSegment)segment).IsSmoothJoin);
            return;
        }

        if (segment is PolyLineSegment)
        {
            context.PolyLineTo((IList<Point>)((PolyLineSegment)segment).Points, ((PolyLineSegment)segment).IsStroked, ((PolyLineSegment)segment).IsSmoothJoin);
            return;
        }

        if (segment is PolyQuadraticBezierSegment)
        {
            context.PolyQuadraticBezierTo((IList<Point>)((PolyQuadraticBezierSegment)segment).Points, ((PolyQuadraticBezierSegment)segment).IsStroked, ((PolyQuadraticBezierSegment)segment).IsSmoothJoin);
            return;
        }

        if (segment is QuadraticBezierSegment)
        {
            context.QuadraticBezierTo(((QuadraticBezierSegment)segment).Point1, ((QuadraticBezierSegment)segment).Point2, ((QuadraticBezierSegment)segment).IsStroked, ((QuadraticBezierSegment)segment).IsSmoothJoin);
            return;
        }

        throw new ApplicationException("Unsupported Segment type!");
    }
}

internal class DoubleUtil
{
    /// <summary>
    /// Uses an absolute tolerance, not a relative one. For example, 1.0 + 1e-16 counts as one, but
    /// 1.0 + 1e-14 does not.
    /// </summary>
    public static bool IsOne(double value)
    {
        return Math.Abs(value - 1d) < 2.220446049250313e-15;
    }

    public static bool IsZero(double value)
    {
        return Math.Abs(value) < 2.220446049250313e-15;
    }

    /// <summary>
    /// Compares through the difference, so the tolerance is the same fixed absolute bound for large
    /// values as for small ones.
    /// </summary>
    public static bool AreEqual(double value1, double value2)
    {
        return IsZero(value1 - value2);
    }
}

internal class NativeMethods
{
    /// <summary>
    /// Returns the calling thread's last Win32 error code by calling the kernel32 export directly.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "GetLastError")]
    public static extern int GetLastError();
}

/// <summary>
/// Named integer result values. Success is zero. NegativeCode2147221040A and
/// NegativeCode2147221040B hold the same value, so comparisons cannot tell them apart.
/// </summary>
internal class ResultCodes
{
    public const Int32 Success = 0;
    public const Int32 Code1418 = 1418;
    public const Int32 NegativeCode2147221037 = -2147221037;
    public const Int32 NegativeCode2147221036 = -2147221036;
    public const Int32 NegativeCode2147221039 = -2147221039;
    public const Int32 NegativeCode2147221040A = -2147221040;
    public const Int32 NegativeCode2147221038 = -2147221038;
    public const Int32 NegativeCode2147221040B = -2147221040;
    public const Int32 NegativeCode2147221025 = -2147221025;
    public const Int32 Code262608 = 262608;
    public const Int32 Code262623 = 262623;
}

internal static class SizeHelper
{
    /// <summary>
    /// NaN, either infinity, zero and any negative number all return false.
    /// </summary>
    public static bool IsPositiveFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;
    }

    public static bool IsPositiveFiniteSize(Size size)
    {
        return IsPositiveFinite(size.Width) && IsPositiveFinite(size.Height);
    }

    /// <summary>
    /// Picks a target size from optional width and height, keeping the aspect ratio when only one
    /// is given. For example, with an original of 200x100 and width 50 (height 0 or NaN), the
    /// height is 50/200*100 = 25, so the result is 50x25. An original dimension of zero used as a
    /// divisor gives an infinite or NaN result under double division.
    /// </summary>
    public static Size ComputeSize(Size originalSize, double width, double height, bool emptyWhenNotSet)
    {
        bool isWidthSet = IsPositiveFinite(width);
        bool isHeightSet = IsPositiveFinite(height);
        double finalWidth, finalHeight;
        if (isWidthSet & isHeightSet)
        {
            finalWidth = width;
            finalHeight = height;
        }
        else if (isWidthSet)
        {
            finalWidth = width;
            finalHeight = (width / originalSize.Width) * originalSize.Height;
        }
        else if (isHeightSet)
        {
            finalWidth = (height / originalSize.Height) * originalSize.Width;
            finalHeight = height;
        }
        else
        {
            finalWidth = originalSize.Width;
            finalHeight = originalSize.Height;
        }

        #pragma warning disable 219
        Size result;
        // When neither dimension is valid, emptyWhenNotSet chooses between Size.Empty and the
        // original size.
        if ((isWidthSet | isHeightSet || !emptyWhenNotSet))
        {
            result = new Size(finalWidth, finalHeight);
        }
        else
        {
            result = Size.Empty;
        }
        #pragma warning restore 219

        return result;
    }
}

internal class InteropHelper
{
    /// <summary>
    /// Set once by the static constructor from IntPtr.Size (8 on a 64-bit process). The pointer
    /// helpers below branch on it, so 32-bit pointers are read with ToInt32.
    /// </summary>
    public static bool Is64Bit;
    static InteropHelper()
    {

        if (IntPtr.Size == 8)
        {
            Is64Bit = true;
        }
        else
        {
            Is64Bit = false;
        }

    }
    /// <summary>
    /// Always moves the origin when a size is negative, so the rectangle covers the same area after
    /// its size is made positive.
    /// </summary>
    public static Rect CreateRect(double x, double y, double width, double height)
    {
        return CreateNormalizedRect(x, y, width, height, true);
    }

    /// <summary>
    /// Turns negative sizes positive. With adjustPosition, the origin also moves to the other edge.
    /// For example, x = 10 and width = -4 gives x = 6 and width = 4. Without adjustPosition, x
    /// stays 10.
    /// </summary>
    public static Rect CreateNormalizedRect(double x, double y, double width, double height, bool adjustPosition)
    {
        if (width < 0d)
        {
            width = -width;
            if (adjustPosition)
            {
                x -= width;
            }
        }

        if (height < 0d)
        {
            height = -height;
            if (adjustPosition)
            {
                y -= height;
            }
        }

        return new Rect(x, y, width, height);
    }

    public static IntPtr AddOffset(IntPtr pointer, int offset)
    {
        if (Is64Bit)
        {
            return new IntPtr(pointer.ToInt64() + offset);
        }
        else
        {
            return new IntPtr(pointer.ToInt32() + offset);
        }

    }

    /// <summary>
    /// On a 32-bit process, the sum is a long passed to new IntPtr, which throws OverflowException
    /// if it falls outside the Int32 range.
    /// </summary>
    public static IntPtr AddLongOffset(IntPtr pointer, long offset)
    {
        if (Is64Bit)
        {
            return new IntPtr(pointer.ToInt64() + offset);
        }
        else
        {
            return new IntPtr(pointer.ToInt32() + offset);
        }

    }

    /// <summary>
    /// Widens a 32-bit pointer value to long, so callers get a 64-bit number on either platform.
    /// </summary>
    public static long ToInt64Safe(IntPtr pointer)
    {
        if (Is64Bit)
        {
            return pointer.ToInt64();
        }
        else
        {
            return Convert.ToInt64(pointer.ToInt32());
        }
    }

    /// <summary>
    /// Counts direct children plus, recursively, the children of any child that is itself a Panel.
    /// A nested panel is counted once as a child and once more for each of its descendants. For
    /// example, 2 children where one is a panel holding 3 gives 5.
    /// </summary>
    public static int CountChildrenRecursive(System.Windows.Controls.Panel panel)
    {
        int count = panel.Children.Count;
        foreach (Object child in panel.Children)
        {
            if (child is System.Windows.Controls.Panel)
            {
                count += CountChildrenRecursive((System.Windows.Controls.Panel)child);
            }
        }

        return count;
    }

    /// <summary>
    /// Counts the 1 bits by testing the low bit eight times while shifting right. For example,
    /// 0b1011 gives 3.
    /// </summary>
    public static int CountSetBits(byte value)
    {
        int count = 0;
        for (int i = 0; i < 8; i++)
        {
            count += value & 1;
            value >>= 1;
        }

        return count;
    }
}

internal class PathGeometryTransformer
{
    /// <summary>
    /// Applies the transform to every start point and segment point of the PathGeometry returned by
    /// CreateFromGeometry, then returns that geometry. PolyBezierSegment points are handled here,
    /// and all other segment types are passed to PathTransformer.TransformSegment.
    /// </summary>
    public static PathGeometry TransformPathGeometry(PathGeometry pathGeometry, Transform transform)
    {
        PathGeometry result = PathGeometry.CreateFromGeometry(pathGeometry);
        foreach (PathFigure figure in result.Figures)
        {
            figure.StartPoint = transform.Transform(figure.StartPoint);
            foreach (PathSegment segment in figure.Segments)
            {
                if (segment is PolyBezierSegment)
                {
                    PolyBezierSegment polyBezierSegment = segment as PolyBezierSegment;
                    // The original collection is kept in a local before Points is cleared, so the
                    // transformed copy can still be built from it.
                    PointCollection originalPoints = polyBezierSegment.Points;
                    polyBezierSegment.Points = null;
                    PointCollection transformedPoints = new PointCollection(originalPoints.Count);
                    foreach (Point point in originalPoints)
                    {
                        transformedPoints.Add(transform.Transform(point));
                    }

                    polyBezierSegment.Points = transformedPoints;
                }
                else
                    PathTransformer.TransformSegment(segment, transform);
            }
        }

        return result;
    }
}

internal class GraphicsConverter
{
    /// <summary>
    /// Cached screen values. A zero width or height means not yet queried, so a device that reports
    /// zero causes a new query on every call.
    /// </summary>
    private static Size screenResolution;
    private static Size screenPhysicalSize;
    public static void GetScreenSizes(out Size resolution, out Size physicalSize)
    {
        if (screenResolution.Width == 0 || screenResolution.Height == 0)
        {
            // A zero window handle asks GetDC for the device context of the whole screen. It is
            // released again once the four capability values have been read.
            IntPtr windowHandle = System.IntPtr.Zero;
            IntPtr deviceContext = ClipboardNative.GetDC(windowHandle);
            int horizontalResolution = NativeGdi.GetDeviceCaps(deviceContext, 8), verticalResolution = NativeGdi.GetDeviceCaps(deviceContext, 10);
            int horizontalSize = NativeGdi.GetDeviceCaps(deviceContext, 4), verticalSize = NativeGdi.GetDeviceCaps(deviceContext, 6);
            screenResolution = new Size(horizontalResolution, verticalResolution);
            screenPhysicalSize = new Size(horizontalSize, verticalSize);
            ClipboardNative.ReleaseDC(windowHandle, deviceContext);
        }

        resolution = screenResolution;
        physicalSize = screenPhysicalSize;
    }

    public static Matrix ToWpfMatrix(NativeGdi.AffineMatrix matrix)
    {
        return new Matrix(matrix.eM11, matrix.eM12, matrix.eM21, matrix.eM22, matrix.eDx, matrix.eDy);
    }

    /// <summary>
    /// Narrows each double to float, then snaps the four linear terms below 0.000001 in magnitude
    /// to exactly 0. For example, a rotation term of 1e-7 becomes 0. The offsets eDx and eDy are
    /// never snapped.
    /// </summary>
    public static NativeGdi.AffineMatrix FromWpfMatrix(Matrix matrix)
    {
        NativeGdi.AffineMatrix result = default(NativeGdi.AffineMatrix);
        result.eM11 = System.Convert.ToSingle(matrix.M11);
        result.eM12 = System.Convert.ToSingle(matrix.M12);
        result.eM21 = System.Convert.ToSingle(matrix.M21);
        result.eM22 = System.Convert.ToSingle(matrix.M22);
        result.eDx = System.Convert.ToSingle(matrix.OffsetX);
        result.eDy = System.Convert.ToSingle(matrix.OffsetY);
        if (Math.Abs(result.eM11) < 0.000001)
        {
            result.eM11 = 0f;
        }

        if (Math.Abs(result.eM12) < 0.000001)
        {
            result.eM12 = 0f;
        }

        if (Math.Abs(result.eM22) < 0.000001)
        {
            result.eM22 = 0f;
        }

        if (Math.Abs(result.eM21) < 0.000001)
        {
            result.eM21 = 0f;
        }

        return result;
    }

    public static System.Drawing.Drawing2D.Matrix ToGdiMatrix(NativeGdi.AffineMatrix matrix)
    {
        return new System.Drawing.Drawing2D.Matrix(matrix.eM11, matrix.eM12, matrix.eM21, matrix.eM22, matrix.eDx, matrix.eDy);
    }

    /// <summary>
    /// Elements is read in the order M11, M12, M21, M22, and the same near-zero snapping as
    /// FromWpfMatrix is applied to those four terms only.
    /// </summary>
    public static NativeGdi.AffineMatrix FromGdiMatrix(System.Drawing.Drawing2D.Matrix matrix)
    {
        NativeGdi.AffineMatrix result = default(NativeGdi.AffineMatrix);
        result.eM11 = matrix.Elements[0];
        result.eM12 = matrix.Elements[1];
        result.eM21 = matrix.Elements[2];
        result.eM22 = matrix.Elements[3];
        result.eDx = matrix.OffsetX;
        result.eDy = matrix.OffsetY;
        if (Math.Abs(result.eM11) < 0.000001)
        {
            result.eM11 = 0f;
        }

        if (Math.Abs(result.eM12) < 0.000001)
        {
            result.eM12 = 0f;
        }

        if (Math.Abs(result.eM22) < 0.000001)
        {
            result.eM22 = 0f;
        }

        if (Math.Abs(result.eM21) < 0.000001)
        {
            result.eM21 = 0f;
        }

        return result;
    }

    /// <summary>
    /// Orders each pair of edges so the width and height are never negative. For example, left 10
    /// and right 4 give X = 4 and Width = 6. Equal edges give zero size.
    /// </summary>
    public static System.Drawing.Rectangle ToGdiRectangle(NativeGdi.RECT rect)
    {
        System.Drawing.Rectangle result = default(System.Drawing.Rectangle);
        if (rect.left < rect.right)
        {
            result.X = rect.left;
            result.Width = rect.right - rect.left;
        }
        else
        {
            result.X = rect.right;
            result.Width = rect.left - rect.right;
        }

        if (rect.top < rect.bottom)
        {
            result.Y = rect.top;
            result.Height = rect.bottom - rect.top;
        }
        else
        {
            result.Y = rect.bottom;
            result.Height = rect.top - rect.bottom;
        }

        return result;
    }

    public static System.Drawing.Rectangle ToGdiRectangleFromLong(NativeGdi.RECTL rect)
    {
        System.Drawing.Rectangle result = default(System.Drawing.Rectangle);
        if (rect.left < rect.right)
        {
            result.X = rect.left;
            result.Width = rect.right - rect.left;
        }
        else
        {
            result.X = rect.right;
            result.Width = rect.left - rect.right;
        }

        if (rect.top < rect.bottom)
        {
            result.Y = rect.top;
            result.Height = rect.bottom - rect.top;
        }
        else
        {
            result.Y = rect.bottom;
            result.Height = rect.top - rect.bottom;
        }

        return result;
    }

    /// <summary>
    /// Copies the RECT fields into a RECTL so both rectangle kinds share one conversion path.
    /// </summary>
    public static Rect ToWpfRect(NativeGdi.RECT rect, RenderContext context)
    {
        NativeGdi.RECTL rectl = new NativeGdi.RECTL();
        rectl.left = rect.left;
        rectl.top = rect.top;
        rectl.right = rect.right;
        rectl.bottom = rect.bottom;
        return ToWpfRectOriented(rectl, context);
    }

    /// <summary>
    /// Picks the edges according to the context's flip flags, then orders each pair as in
    /// ToGdiRectangle. The result always has its origin at the smaller coordinate and a
    /// non-negative size.
    /// </summary>
    public static Rect ToWpfRectOriented(NativeGdi.RECTL rect, RenderContext context)
    {
        Rect result = default(Rect);
        int left, right, top, bottom;
        if (context.IsFlippedX)
        {
            left = rect.right;
            right = rect.left;
        }
        else
        {
            left = rect.left;
            right = rect.right;
        }

        if (context.IsFlippedY)
        {
            top = rect.bottom;
            bottom = rect.top;
        }
        else
        {
            top = rect.top;
            bottom = rect.bottom;
        }

        if (left < right)
        {
            result.X = left;
            result.Width = right - left;
        }
        else
        {
            result.X = right;
            result.Width = left - right;
        }

        if (top < bottom)
        {
            result.Y = top;
            result.Height = bottom - top;
        }
        else
        {
            result.Y = bottom;
            result.Height = top - bottom;
        }

        return result;
    }

    /// <summary>
    /// Same result as ordering the edges: the size is the absolute difference, and the origin is
    /// the smaller of each coordinate pair. For example, top 50 and bottom 20 give Y = 20 and
    /// Height = 30.
    /// </summary>
    public static Rect ToWpfRectFromLong(NativeGdi.RECTL rect)
    {
        Rect result = default(Rect);
        double width = rect.right - rect.left;
        double height = rect.bottom - rect.top;
        if (width < 0d)
        {
            width = -width;
        }

        if (height < 0d)
        {
            height = -height;
        }

        result.X = Math.Min(rect.left, rect.right);
        result.Y = Math.Min(rect.top, rect.bottom);
        result.Width = width;
        result.Height = height;
        return result;
    }

    /// <summary>
    /// Passes the bitmap's pixel width and height as doubles to BitmapConverter.CreateBitmapImage,
    /// which builds the WPF image.
    /// </summary>
    public static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        return BitmapConverter.CreateBitmapImage(bitmap, Convert.ToDouble(bitmap.Width), Convert.ToDouble(bitmap.Height));
    }
}
