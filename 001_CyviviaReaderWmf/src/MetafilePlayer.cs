/*
 * Replays enhanced-metafile records one at a time onto a drawing back end. The caller hands each
 * record header and its native pointer to DispatchRecord, which marshals the record into its
 * structure and then either updates the current RenderContext or forwards a drawing call, with
 * that context, to Renderer. Pens, brushes and fonts built from records are stored as tags on the
 * context under their object index, and SelectObject makes them current. SaveDc and RestoreDc push
 * and pop clones of the context on a stack. Bitmap records become GDI+ bitmaps through temporary
 * GDI handles and then WPF BitmapSource images, unless an image decoded earlier from an EMF+
 * comment record is waiting to be used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Cyvivia.Common.ReaderWmf;
using static Cyvivia.ReaderWmf;

using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

// ReSharper disable once CheckNamespace
internal class MetafilePlayer
{
    /// <summary>
    /// The context that every record reads and changes. After SaveDc it is the same object as the
    /// top of stateStack, so later changes land in the pushed clone and RestoreDc can drop them by
    /// popping it.
    /// </summary>
    private RenderContext currentState;

    /// <summary>
    /// Holds the starting context at the bottom and one clone for each SaveDc still in effect.
    /// </summary>
    private Stack<RenderContext> stateStack;

    /// <summary>
    /// Set by EnsureReferenceDevice so the header sizes are copied only once, on the first map-mode
    /// record.
    /// </summary>
    private bool isReferenceDeviceRead;

    /// <summary>
    /// Reference device width in millimetres, taken from the header; SetMapMode derives the actual
    /// extent of the metric and inch modes from it.
    /// </summary>
    private int referenceWidthMm;

    private int referenceHeightMm;

    /// <summary>
    /// Reference device width in pixels, taken from the header; it becomes the nominal width in the
    /// metric and inch map modes.
    /// </summary>
    private int referenceWidthPixels;

    private int referenceHeightPixels;

    /// <summary>
    /// Hundredths of a millimetre per pixel, computed with integer division in
    /// EnsureReferenceDevice: 320 mm over 1280 pixels gives 25.
    /// </summary>
    private float horizontalScale;

    private float verticalScale;

    /// <summary>
    /// Becomes true after the first comment record seen while ReadEmfPlusRecords is on. Only that
    /// first record is tested as a header; later ones are parsed for embedded images.
    /// </summary>
    private bool isFirstCommentRead;

    /// <summary>
    /// True once the first comment record passes the header test. The bitmap records then prefer an
    /// image decoded from a later comment record over their own DIB.
    /// </summary>
    private bool hasEmfPlus;

    /// <summary>
    /// Copied from the header's Flags field being exactly 1.
    /// </summary>
    private bool emfPlusDualMode;

    private IntPtr metafileHandle;

    private MetafileReader reader;

    /// <summary>
    /// Numbers the names passed to Renderer.DrawImage. It starts at 1 and grows after each drawn
    /// image, giving Image_1, Image_2 and so on.
    /// </summary>
    private int imageIndex;

    /// <summary>
    /// Passed unchanged to Renderer.ExtTextOut with every text record.
    /// </summary>
    public bool RenderTextAsPath;

    /// <summary>
    /// Parses comment records after the first one. The Image it leaves behind is consumed by the
    /// next bitmap record that manages to decode it.
    /// </summary>
    private EmbeddedImageReader embeddedImageReader;

    /// <summary>
    /// When not null, polyline records are read from this stream at RecordStreamOffset instead of
    /// from the native pointer.
    /// </summary>
    public BinaryReader RecordStream;

    public long RecordStreamOffset;

    /// <summary>
    /// Created on the first glyph-index text record and reused for later ones.
    /// </summary>
    private GlyphMapCache glyphMapCache;

    /// <summary>
    /// Receives every drawing, path-fill and clip call. No null check guards it, so it must be
    /// assigned before such records are dispatched.
    /// </summary>
    public ColorCodec Renderer;

    /// <summary>
    /// Optional. When not null, each BitmapSource that is drawn or turned into a pattern brush is
    /// appended.
    /// </summary>
    private List<BitmapSource> renderedImages;

    /// <summary>
    /// Optional. When not null, it keeps the GDI+ bitmaps and EMF+ image data. When null, those
    /// bitmaps are disposed right after conversion.
    /// </summary>
    private List<EmbeddedImageData> embeddedImages;

    private bool readEmfPlusRecords;

    /// <summary>
    /// Checked only by the DIB pattern-brush record. When false, that record is skipped and nothing
    /// is stored under its brush index.
    /// </summary>
    private bool drawImages;

    /// <summary>
    /// Turns on a grey approximation for uncompressed one-bit pattern brushes, used instead of a
    /// bitmap brush.
    /// </summary>
    private bool alphaEnabled;

    private bool autoSize;

    private MetafileUnits units;

    private bool isScaleCorrection;
    
    /// <summary>
    /// Asked for a brush when a bit-block transfer uses a raster code the player does not draw
    /// itself. A null answer drops the record.
    /// </summary>
    public ResolveRasterOperationHandler RasterOpResolver;
    
    /// <summary>
    /// Applied only to bitmaps from alpha-blend records, together with the record's raster code. It
    /// may return another bitmap or null, and null means nothing is drawn.
    /// </summary>
    public Func<Bitmap, uint, Bitmap> BitmapTransform;

    public bool HasEmfPlus
    {
        get { return hasEmfPlus; }
        private set { hasEmfPlus = value; }
    }

    public bool EmfPlusDualMode
    {
        get { return emfPlusDualMode; }
        private set { emfPlusDualMode = value; }
    }

    public RenderContext CurrentState
    {
        get { return currentState; }
    }

    public List<BitmapSource> RenderedImages
    {
        get { return renderedImages; }
        set { renderedImages = value; }
    }

    public List<EmbeddedImageData> EmbeddedImages
    {
        get { return embeddedImages; }
        set { embeddedImages = value; }
    }

    public bool ReadEmfPlusRecords
    {
        get { return readEmfPlusRecords; }
        set { readEmfPlusRecords = value; }
    }

    public bool DrawImages
    {
        get { return drawImages; }
        set { drawImages = value; }
    }

    public bool AlphaEnabled
    {
        get { return alphaEnabled; }
        set { alphaEnabled = value; }
    }

    /// <summary>
    /// The starting context is pushed at once, so RestoreDc always has a state to Peek, and the
    /// bottom of the stack is the initial context object itself.
    /// </summary>
    public MetafilePlayer(IntPtr metafileHandle, MetafileReader reader, bool autoSize, MetafileUnits units, bool isScaleCorrection)
    {
        this.autoSize = autoSize;
        this.units = units;
        this.isScaleCorrection = isScaleCorrection;
        this.metafileHandle = metafileHandle;
        this.reader = reader;
        isReferenceDeviceRead = false;
        imageIndex = 1;
        embeddedImageReader = new EmbeddedImageReader();
        currentState = new RenderContext();
        stateStack = new Stack<RenderContext>();
        stateStack.Push(currentState);
    }

    /// <summary>
    /// The record type picks a case, and the record is marshalled from data into its structure.
    /// Then either currentState changes or Renderer draws; unknown types return with no effect.
    /// data must point at the whole record, because several cases read fields by byte offset or
    /// follow offsets stored in the record.
    /// </summary>
    public void DispatchRecord(NativeGdi.EmfRecordData record, IntPtr data)
    {
        uint function = record.iType;
        switch (function)
        {
            default:
                return;
            case 9u:
                {
                    // Window extent sets the actual sizes. If no viewport extent has arrived yet
                    // (IsSmooth false), the nominal sizes copy them, so the ratio stays 1 until
                    // the viewport extent comes.
                    NativeGdi.WindowExtentRecord windowExtent = (NativeGdi.WindowExtentRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.WindowExtentRecord));
                    currentState.ActualWidth = windowExtent.szlExtent.cx;
                    currentState.ActualHeight = windowExtent.szlExtent.cy;
                    currentState.IsEnabled = true;
                    if (!currentState.IsSmooth)
                    {
                        currentState.NominalWidth = currentState.ActualWidth;
                        currentState.NominalHeight = currentState.ActualHeight;
                    }

                    currentState.Recalculate();
                    return;
                }
            case 10u:
                {
                    NativeGdi.WindowOriginRecord windowOrigin = (NativeGdi.WindowOriginRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.WindowOriginRecord));
                    currentState.Pivot = new Point(windowOrigin.ptlOrigin.x, windowOrigin.ptlOrigin.y);
                    currentState.Recalculate();
                    return;
                }
            case 11u:
                {
                    // Viewport extent mirrors the window case: it sets the nominal sizes and
                    // copies them to the actual ones if no window extent has been seen (IsEnabled
                    // false).
                    NativeGdi.WindowExtentRecord viewportExtent = (NativeGdi.WindowExtentRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.WindowExtentRecord));
                    currentState.NominalWidth = viewportExtent.szlExtent.cx;
                    currentState.NominalHeight = viewportExtent.szlExtent.cy;
                    currentState.IsSmooth = true;
                    if (!currentState.IsEnabled)
                    {
                        currentState.ActualWidth = currentState.NominalWidth;
                        currentState.ActualHeight = currentState.NominalHeight;
                    }

                    // Precision 7 is stored by SetMapMode and makes both axes scale equally. The
                    // axis with the smaller actual-to-nominal ratio is raised to the larger one.
                    // For example, actual 1000x1000 against nominal 500x-250 gives ratios 2 and 4,
                    // so NominalWidth becomes 1000/4 = 250 and both ratios are 4.
                    if (currentState.Precision == 7)
                    {
                        double scaleX = Math.Abs(currentState.ActualWidth / currentState.NominalWidth);
                        double scaleY = Math.Abs(currentState.ActualHeight / currentState.NominalHeight);
                        if (scaleX < scaleY)
                        {
                            bool isWidthNegative = currentState.NominalWidth < 0.0;
                            // Convert.ToInt32 rounds to the nearest integer, with halves going to
                            // the even one. The old sign of the recomputed size is put back below.
                            currentState.NominalWidth = Convert.ToInt32(currentState.ActualWidth / scaleY);
                            if (isWidthNegative)
                            {
                                currentState.NominalWidth = -currentState.NominalWidth;
                            }
                        }
                        else if (scaleY < scaleX)
                        {
                            bool isHeightNegative = currentState.NominalHeight < 0.0;
                            currentState.NominalHeight = Convert.ToInt32(currentState.ActualHeight / scaleX);
                            if (isHeightNegative)
                            {
                                currentState.NominalHeight = -currentState.NominalHeight;
                            }
                        }

                        currentState.Recalculate();
                        return;
                    }

                    currentState.Recalculate();
                    return;
                }
            case 12u:
                {
                    NativeGdi.WindowOriginRecord viewportOrigin = (NativeGdi.WindowOriginRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.WindowOriginRecord));
                    // The viewport origin goes to Offset, while the window origin goes to Pivot.
                    // Each is followed by Recalculate, so derived values never lag behind a
                    // changed field.
                    currentState.Offset = new Point(viewportOrigin.ptlOrigin.x, viewportOrigin.ptlOrigin.y);
                    currentState.Recalculate();
                    return;
                }
            case 36u:
                ModifyWorldTransform((NativeGdi.TransformRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.TransformRecord)), data);
                return;
            case 35u:
                SetWorldTransform((NativeGdi.TransformRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.TransformRecord)), data);
                return;
            case 98u:
                _ = (NativeGdi.NoOpRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.NoOpRecord));
                return;
            case 18u:
                {
                    NativeGdi.TextColorRecord textColorRecord = (NativeGdi.TextColorRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.TextColorRecord));
                    // Stores the record's mode value in Quality with no conversion.
                    currentState.Quality = textColorRecord.iMode;
                    return;
                }
            case 25u:
                {
                    NativeGdi.ColorRefRecord backColorRecord = (NativeGdi.ColorRefRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ColorRefRecord));
                    // ColorCodec.FromEmr turns the record's colour reference into a WPF colour.
                    currentState.BackColor = ColorCodec.FromEmr(backColorRecord.crColor);
                    return;
                }
            case 20u:
                SetRop2((NativeGdi.EmptyRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.EmptyRecord)));
                return;
            case 17u:
                SetMapMode((NativeGdi.MapModeRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.MapModeRecord)));
                return;
            case 33u:
                SaveDc();
                return;
            case 34u:
                RestoreDc((NativeGdi.RestoreDcRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.RestoreDcRecord)));
                return;
            case 37u:
                SelectObject((NativeGdi.SelectObjectRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.SelectObjectRecord)));
                return;
            case 40u:
                DeleteObject((NativeGdi.SelectObjectRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.SelectObjectRecord)));
                return;
            case 95u:
                CreateExtPen((NativeGdi.CreateBrushRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.CreateBrushRecord)));
                return;
            case 38u:
                CreatePen((NativeGdi.CreatePenRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.CreatePenRecord)));
                return;
            case 39u:
                CreateBrushIndirect((NativeGdi.CreateSolidBrushRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.CreateSolidBrushRecord)));
                return;
            case 93u:
                CreateMonoBrush(data, (NativeGdi.DibBitmapRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.DibBitmapRecord)));
                return;
            case 19u:
                {
                    // Copies all nSize bytes of the record and tests the first byte after the
                    // 8-byte type-and-size header. Only the ALTERNATE value selects ALTERNATE; any
                    // other value selects WINDING.
                    byte[] recordBytes = new byte[(int)record.nSize];
                    Marshal.Copy(data, recordBytes, 0, recordBytes.Length);
                    if (recordBytes[8] == Convert.ToInt32(NativeGdi.BackgroundMode.ALTERNATE))
                    {
                        currentState.ScaleMode = NativeGdi.BackgroundMode.ALTERNATE;
                    }
                    else
                    {
                        currentState.ScaleMode = NativeGdi.BackgroundMode.WINDING;
                    }

                    return;
                }
            case 58u:
                {
                    NativeGdi.ScaleRecord scaleRecord = (NativeGdi.ScaleRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ScaleRecord));
                    // The record's miter limit is stored as StrokeWidth.
                    currentState.StrokeWidth = Convert.ToDouble(scaleRecord.eMiterLimit);
                    return;
                }
            case 86u:
                // The MetafileStructs helpers read the point arrays that follow the fixed part of
                // each record at data.
                DrawPolygon(MetafileStructs.ReadPointsRecordPtr(data));
                return;
            case 91u:
                DrawPolyPolygon(MetafileStructs.ReadPolyPolyRecordPtr(data));
                return;
            case 85u:
                DrawPolyBezier(MetafileStructs.ReadPointsRecordPtrAlt(data));
                return;
            case 88u:
                DrawPolyBezierTo(MetafileStructs.ReadPointsRecordPtrAlt(data));
                return;
            case 5u:
                DrawPolyBezierToLong(MetafileStructs.ReadPointLRecordPtr(data));
                return;
            case 27u:
                {
                    NativeGdi.PointRecord moveTo = (NativeGdi.PointRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PointRecord));
                    Renderer.MoveTo(moveTo.ptl.x, moveTo.ptl.y, currentState);
                    return;
                }
            case 54u:
                LineTo((NativeGdi.PointRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PointRecord)));
                return;
            case 45u:
                DrawArc((NativeGdi.PolyDrawRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PolyDrawRecord)), false);
                return;
            case 55u:
                DrawArc((NativeGdi.PolyDrawRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PolyDrawRecord)), true);
                return;
            case 42u:
                DrawEllipse((NativeGdi.PaintRegionRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PaintRegionRecord)));
                return;
            case 47u:
                DrawPieOrChord((NativeGdi.PolyDrawRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PolyDrawRecord)), false);
                return;
            case 46u:
                DrawPieOrChord((NativeGdi.PolyDrawRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PolyDrawRecord)), true);
                return;
            case 92u:
                DrawPolyDraw(MetafileStructs.ReadBytePointsRecordPtr(data));
                return;
            case 87u:
                // The stream path reads the same record from RecordStream at RecordStreamOffset,
                // so the caller must keep that offset on the current record.
                if (RecordStream != null)
                {
                    DrawPolyline(MetafileStructs.ReadPointsRecord(RecordStream, RecordStreamOffset));
                }
                else
                {
                    DrawPolyline(MetafileStructs.ReadPointsRecordPtr(data));
                }

                return;
            case 89u:
                DrawPolylineTo(MetafileStructs.ReadPointsRecordPtr(data));
                return;
            case 90u:
                DrawPolyPolyline(MetafileStructs.ReadPolyPolyRecordPtr(data));
                return;
            case 43u:
                DrawRectangle((NativeGdi.PaintRegionRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PaintRegionRecord)));
                return;
            case 44u:
                DrawRoundRect((NativeGdi.PaintRectRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.PaintRectRecord)));
                return;
            case 15u:
                SetPixel((NativeGdi.EllipseRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.EllipseRecord)));
                return;
            case 83u:
            case 84u:
                DrawExtText((NativeGdi.ExtTextRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ExtTextRecord)), data);
                return;
            case 82u:
                CreateFont((NativeGdi.CreateFontRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.CreateFontRecord)));
                return;
            case 22u:
                {
                    NativeGdi.FontSizeRecord fontSizeRecord = (NativeGdi.FontSizeRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.FontSizeRecord));
                    // Stores the record's mode value in LayerIndex.
                    currentState.LayerIndex = fontSizeRecord.iMode;
                    return;
                }
            case 24u:
                {
                    NativeGdi.ColorRefRecord foreColorRecord = (NativeGdi.ColorRefRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ColorRefRecord));
                    currentState.ForeColor = ColorCodec.FromEmr(foreColorRecord.crColor);
                    return;
                }
            case 59u:
                // The path records only change the context's path state; drawing happens when a
                // fill or stroke record arrives.
                currentState.StartPath();
                return;
            case 60u:
                currentState.ResetPath();
                return;
            case 68u:
                currentState.ClosePath();
                return;
            case 62u:
                // The three fill and stroke records differ only in the two flags passed to
                // Renderer. Each then resets the path, so the next path starts empty.
                Renderer.FillAndStrokePath(true, false, currentState);
                currentState.ResetPath();
                return;
            case 64u:
                Renderer.FillAndStrokePath(false, true, currentState);
                currentState.ResetPath();
                return;
            case 63u:
                Renderer.FillAndStrokePath(true, true, currentState);
                currentState.ResetPath();
                return;
            case 61u:
                {
                    // Closes the open figure by flagging it, without adding a segment. With no
                    // open figure, the record does nothing.
                    if (currentState.IsFigureOpen && currentState.CurrentFigure != null)
                    {
                        currentState.CurrentFigure.IsClosed = true;
                    }

                    return;
                }
            case 67u:
                {
                    _ = (NativeGdi.SelectClipPathRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.SelectClipPathRecord));
                    SelectClipPath();
                    return;
                }
            case 30u:
                {
                    NativeGdi.ClipRectRecord clipRectRecord = (NativeGdi.ClipRectRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ClipRectRecord));
                    IntersectClipRect(clipRectRecord, fill: true);
                    return;
                }
            case 29u:
                _ = (NativeGdi.ClipRectRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ClipRectRecord));
                return;
            case 75u:
                {
                    NativeGdi.ClipRegionRecord clipRegionRecord = (NativeGdi.ClipRegionRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.ClipRegionRecord));
                    // Any active clip ends first, so a region record with any mode other than 5
                    // just removes clipping.
                    if (Renderer.IsClipped)
                    {
                        Renderer.EndClip();
                    }

                    // Only mode 5 with region data installs a new clip. The clip is the region's
                    // bounding rectangle, scaled through the context; the region's separate
                    // rectangles are not read.
                    if (clipRegionRecord.iMode != 5u)
                    {
                        return;
                    }

                    if (clipRegionRecord.cbRgnData <= 0u)
                    {
                        return;
                    }

                    // Any failure while converting or applying the rectangle is swallowed, which
                    // leaves the record with no clip.
                    try
                    {
                        Rect rect = GraphicsConverter.ToWpfRectFromLong(clipRegionRecord.RgnData.rdh.rcBound);
                        currentState.ScaleRect(ref rect);
                        ApplyClip(rect, outermost: false);
                    }
                    catch
                    {
                    }

                    return;
                }
            case 77u:
                {
                    NativeGdi.StretchDibRecord stretchRecord = (NativeGdi.StretchDibRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.StretchDibRecord));
                    DrawStretchBlt(data, stretchRecord);
                    return;
                }
            case 81u:
                {
                    NativeGdi.BitmapConvertRecord convertRecord = (NativeGdi.BitmapConvertRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.BitmapConvertRecord));
                    // The record is converted to the stretch layout and drawn by DrawStretchBlt
                    // with the same data pointer, so its offsets still resolve against this
                    // record.
                    NativeGdi.StretchDibRecord stretchRecord = NativeGdi.ToStretchBltRecord(convertRecord);
                    DrawStretchBlt(data, stretchRecord);
                    return;
                }
            case 76u:
                {
                    NativeGdi.BitmapBlitRecord bitBltRecord = (NativeGdi.BitmapBlitRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.BitmapBlitRecord));
                    // DrawBitBlt hands the record back unchanged.
                    bitBltRecord = DrawBitBlt(data, bitBltRecord);
                    return;
                }
            case 21u:
                _ = (NativeGdi.StretchBltModeRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.StretchBltModeRecord));
                return;
            case 114u:
                {
                    NativeGdi.DibBlitRecord alphaBlendRecord = 
                        (NativeGdi.DibBlitRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.DibBlitRecord));
                    DrawAlphaBlend(data, alphaBlendRecord);
                    return;
                }
            case 94u:
                {
                    // When skipped, the brush index stays empty, and SelectObject keeps the
                    // current brush if the index yields null.
                    if (!DrawImages)
                    {
                        return;
                    }

                    NativeGdi.DibTransferRecord transferRecord = 
                        (NativeGdi.DibTransferRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.DibTransferRecord));
                    Bitmap bitmap = null;
                    NativeGdi.BitmapInfoRecord bitmapInfo = null;
                    IntPtr hBitmap = IntPtr.Zero;
                    IntPtr hdc = IntPtr.Zero;
                    double grayLevel = -1.0;
                    try
                    {
                        // offBmi and offBits are byte offsets from the start of the record, for
                        // the bitmap header and the pixel bits.
                        IntPtr bitmapInfoPtr = InteropHelper.AddLongOffset(data, transferRecord.offBmi);
                        IntPtr bitsPtr = InteropHelper.AddLongOffset(data, transferRecord.offBits);
                        bitmapInfo = (NativeGdi.BitmapInfoRecord)Marshal.PtrToStructure(bitmapInfoPtr, typeof(NativeGdi.BitmapInfoRecord));
                        hdc = ClipboardNative.GetDC(IntPtr.Zero);
                        // A negative height marks a top-down DIB; the GDI bitmap is sized from the
                        // absolute values.
                        int height = bitmapInfo.biHeight;
                        if (height < 0)
                        {
                            height = -height;
                        }

                        int width = bitmapInfo.biWidth;
                        if (width < 0)
                        {
                            width = -width;
                        }

                        // SetDIBits writes every row, from 0 to height, into a bitmap compatible
                        // with the device context fetched for a null window. The record's usage
                        // value is passed as the colour-table mode.
                        hBitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
                        NativeGdi.SetDIBits(hdc, hBitmap, Convert.ToUInt32(0), Convert.ToUInt32(height), bitsPtr, bitmapInfoPtr, (NativeGdi.RasterOperation)transferRecord.iUsage);
                        // For an uncompressed one-bit DIB with AlphaEnabled, the pattern is
                        // reduced to one grey level that blends its two palette colours by the
                        // share of set bits.
                        if (AlphaEnabled && bitmapInfo.biBitCount == 1 && bitmapInfo.biCompression == 0)
                        {
                            byte[] palette = new byte[8];
                            // The two 4-byte palette entries sit biSize bytes into the header. The
                            // first three bytes of each are combined into one value scaled to
                            // 0..1, so 0,0,0 gives 0 and 255,255,255 gives 1.
                            Marshal.Copy(InteropHelper.AddOffset(bitmapInfoPtr, bitmapInfo.biSize), palette, 0, 8);
                            double firstColor = (palette[0] * 65536 + palette[1] * 256 + palette[2]) / 16777215.0;
                            double secondColor = (palette[4] * 65536 + palette[5] * 256 + palette[6]) / 16777215.0;
                            int byteCount = bitmapInfo.biSizeImage;
                            if (byteCount == 0)
                                byteCount = (width + 31) / 32 * 4 * height; // the image size may be 0 for an uncompressed bitmap
                            // Width 8 gives (8+31)/32*4 = 4 bytes per row, so 8 rows need 32
                            // bytes.
                            byte[] bits = new byte[byteCount];
                            Marshal.Copy(bitsPtr, bits, 0, byteCount);
                            int setBitCount = 0;
                            // Only every fourth byte is sampled, so full coverage is 8 set bits
                            // per 4 bytes, or 2 per byte. Dividing by 2*byteCount maps that to 1.
                            for (int i = 0; i < byteCount; i += 4)
                            {
                                setBitCount += InteropHelper.CountSetBits(bits[i]);
                            }

                            // Example: 32 bytes with each sampled byte 0xAA gives 8*4 = 32 set
                            // bits and 32/64 = 0.5. With a black first colour and a white second
                            // colour the level is 0.5, and the brush channels are (byte)127.5 =
                            // 127.
                            grayLevel = (double)setBitCount / (2.0 * (double)byteCount);
                            grayLevel = (1.0 - grayLevel) * firstColor + grayLevel * secondColor;
                            // The level is kept in Tolerance for DrawBitBlt's opacity blend.
                            // bitmap stays null, so the bitmap-brush code below does not run for
                            // this record.
                            currentState.Tolerance = grayLevel;
                            currentState.SetTag(Convert.ToInt32(transferRecord.ihBrush), new BrushSpec(new SolidColorBrush(Color.FromRgb((byte)(255.0 * grayLevel), (byte)(255.0 * grayLevel), (byte)(255.0 * grayLevel)))));
                            bitmap = null;
                        }
                        else
                        {
                            bitmap = Image.FromHbitmap(hBitmap);
                        }
                    }
                    catch (Exception)
                    {
                        // On any failure no brush is stored. The finally block still releases the
                        // device context and deletes the GDI bitmap, which Image.FromHbitmap has
                        // already copied.
                        if (bitmap != null)
                        {
                            bitmap.Dispose();
                            bitmap = null;
                        }
                    }
                    finally
                    {
                        if (hdc != IntPtr.Zero)
                        {
                            ClipboardNative.ReleaseDC(IntPtr.Zero, hdc);
                        }

                        if (hBitmap != IntPtr.Zero)
                        {
                            NativeGdi.DeleteObject(hBitmap);
                        }
                    }

                    if (bitmap != null)
                    {
                        BitmapSource bitmapSource = GraphicsConverter.ToBitmapSource(bitmap);
                        if (EmbeddedImages != null)
                        {
                            EmbeddedImages.Add(new EmbeddedImageData(bitmap));
                        }
                        else
                        {
                            bitmap.Dispose(); // the bitmap source holds a copy of the pixels
                        }

                        bitmap = null;
                        BrushSpec brushSpec = ((!(grayLevel >= 0.0)) ? new BrushSpec(bitmapSource) : new BrushSpec(bitmapSource, grayLevel, currentState.Brush.Color));
                        if (RenderedImages != null)
                        {
                            RenderedImages.Add(bitmapSource);
                        }

                        // Stored under the record's brush index, replacing any earlier object
                        // there, until DeleteObject removes it or SelectObject makes it current.
                        currentState.SetTag(Convert.ToInt32(transferRecord.ihBrush), brushSpec);
                    }

                    return;
                }
            case 70u:
                {
                    NativeGdi.GenericRecord commentRecord = (NativeGdi.GenericRecord)Marshal.PtrToStructure(data, typeof(NativeGdi.GenericRecord));
                    // With ReadEmfPlusRecords off, comment records are ignored completely, so
                    // HasEmfPlus stays false and no embedded image is ever pending.
                    if (ReadEmfPlusRecords)
                    {
                        // Offset 12 is the first data word, after the type, size and data-length
                        // fields. Only comments whose first word equals this signature value are
                        // examined further.
                        if (Marshal.ReadInt32(InteropHelper.AddOffset(data, 12)) == 726027589)
                        {
                            if (!isFirstCommentRead)
                            {
                                try
                                {
                                    // The header structure starts at offset 16, right after the
                                    // signature word.
                                    NativeGdi.EmfPlusHeaderRecord emfPlusHeader = (NativeGdi.EmfPlusHeaderRecord)Marshal.PtrToStructure(InteropHelper.AddOffset(data, 16), typeof(NativeGdi.EmfPlusHeaderRecord));
                                    // Both the type and the masked upper bits of Version must
                                    // match. The mask clears the low 12 bits, so any version that
                                    // differs only there still passes. A marshalling failure is
                                    // swallowed and leaves HasEmfPlus false.
                                    if (emfPlusHeader.Type == 16385 && (emfPlusHeader.Version & 0xFFFFF000L) == 0xDBC01000L)
                                    {
                                        HasEmfPlus = true;
                                        EmfPlusDualMode = emfPlusHeader.Flags == 1;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                // cbData counts the signature word as well, so 4 bytes fewer are
                                // copied, starting at offset 16.
                                byte[] commentData = new byte[(int)commentRecord.cbData - 4];
                                try
                                {
                                    Marshal.Copy(InteropHelper.AddOffset(data, 16), commentData, 0, Convert.ToInt32(commentRecord.cbData - 4u));
                                    embeddedImageReader.ReadRecords(commentData);
                                }
                                catch (Exception)
                                {
                                    // A parse failure drops any pending image, so a half-read one
                                    // is never drawn.
                                    embeddedImageReader.Image = null;
                                }
                            }
                        }

                        // The flag is set for the first comment record of any kind, so a first
                        // comment without the signature means the header test never runs.
                        isFirstCommentRead = true;
                    }

                    return;
                }
        }
    }

    /// <summary>
    /// Has three outcomes for a bit-block transfer: adjust the last drawn element through the
    /// stored grey level, fill the destination rectangle with a brush, or draw the source bitmap.
    /// It always returns the record it was given.
    /// </summary>
    private NativeGdi.BitmapBlitRecord DrawBitBlt(IntPtr data, NativeGdi.BitmapBlitRecord record)
    {
        Brush resolvedBrush = null;
        Rect rect = InteropHelper.CreateRect(record.xDest, record.yDest, record.cxDest, record.cyDest);
        // Four raster codes are handled here without help. Any other code first tries the
        // grey-level blend and then RasterOpResolver, and is dropped when neither applies.
        if (record.dwRop != 13369376u && record.dwRop != 15728673u && record.dwRop != 66u && record.dwRop != 16711778u)
        {
            // A non-negative Tolerance comes from the grey pattern-brush path of the DIB
            // pattern-brush record.
            if (currentState.Tolerance >= 0.0)
            {
                bool handled = false;
                double opacity = -1.0;
                // One code uses the inverse of the grey level as opacity and the other uses the
                // level itself. Any other code keeps -1 and skips the blend.
                if (record.dwRop == 5898313u)
                {
                    opacity = 1.0 - currentState.Tolerance;
                }
                else if (record.dwRop == 10485961u)
                {
                    opacity = currentState.Tolerance;
                }

                if (opacity >= 0.0)
                {
                    // The blend changes the most recent element Renderer produced rather than
                    // drawing anything new; if there is none, the record falls through to the
                    // resolver.
                    UIElement lastElement = Renderer.GetLastElement();
                    if (lastElement != null)
                    {
                        System.Windows.Shapes.Shape shape = lastElement as System.Windows.Shapes.Shape;
                        if (shape != null && shape.Fill is SolidColorBrush)
                        {
                            Color color = ((SolidColorBrush)shape.Fill).Color;
                            // Each channel becomes opacity*colour plus 255*(1-opacity), clamped at
                            // 255. With opacity 0.25 and red 200, lightness is (byte)191.25 = 191
                            // and red becomes (int)(50+191) = 241.
                            byte lightness = (byte)(255.0 * (1.0 - opacity));
                            int red = (int)(opacity * (double)color.R + (double)(int)lightness);
                            int green = (int)(opacity * (double)color.G + (double)(int)lightness);
                            int blue = (int)(opacity * (double)color.B + (double)(int)lightness);
                            if (red > 255)
                            {
                                red = 255;
                            }

                            if (green > 255)
                            {
                                green = 255;
                            }

                            if (blue > 255)
                            {
                                blue = 255;
                            }

                            // Alpha comes from the current brush, and the RGB values from the
                            // blended shape fill.
                            Color brushColor = currentState.Brush.Color;
                            Color blendedColor = Color.FromArgb(brushColor.A, (byte)red, (byte)green, (byte)blue);
                            shape.Fill = new SolidColorBrush(blendedColor);
                        }
                        else
                        {
                            // A shape without a solid fill, or an element that is not a shape, is
                            // faded through its Opacity.
                            lastElement.Opacity = opacity;
                        }

                        handled = true;
                    }
                }

                if (handled)
                {
                    return record;
                }
            }

            if (RasterOpResolver != null)
            {
                resolvedBrush = RasterOpResolver(record.dwRop, rect);
            }

            if (resolvedBrush == null)
            {
                return record;
            }
        }

        // Fills the destination rectangle when the resolver gave a brush, when there are no source
        // bits, or for the three fill codes. Code 66 forces black, 16711778 forces white, and
        // 15728673 keeps the current brush.
        if (resolvedBrush != null || record.cbBitsSrc == 0u || record.dwRop == 15728673u || record.dwRop == 66u || record.dwRop == 16711778u)
        {
            // The pen and brush are saved so the fill can swap them and then restore the context
            // exactly.
            PenInfo savedPen = currentState.Annotations;
            BrushSpec savedBrush = currentState.Brush;
            currentState.Annotations = null;
            if (resolvedBrush != null)
            {
                currentState.Brush = new BrushSpec(resolvedBrush);
            }
            else if (record.dwRop == 66u)
            {
                BrushSpec blackBrush = new BrushSpec();
                blackBrush.Color = Colors.Black;
                currentState.Brush = blackBrush;
            }
            else if (record.dwRop == 16711778u)
            {
                BrushSpec whiteBrush = new BrushSpec();
                whiteBrush.Color = Colors.White;
                currentState.Brush = whiteBrush;
            }

            uint previousStyle;
            bool isTemporaryPen;
            // Annotations was set to null just above, so a temporary PenInfo carries style 5, the
            // same style that stock object 8 selects, for the rectangle drawn through RoundRect
            // with zero corners.
            if (currentState.Annotations == null)
            {
                currentState.Annotations = new PenInfo();
                previousStyle = 0u;
                isTemporaryPen = true;
            }
            else
            {
                previousStyle = currentState.Annotations.StyleFlags;
                isTemporaryPen = false;
            }

            currentState.Annotations.StyleFlags = 5u;
            Renderer.RoundRect(rect, 0, 0, currentState);
            if (isTemporaryPen)
            {
                currentState.Annotations = null;
            }
            else
            {
                currentState.Annotations.StyleFlags = previousStyle;
            }

            // Restoring both saved objects leaves the context as it was before the record,
            // whichever pen branch ran.
            currentState.Annotations = savedPen;
            currentState.Brush = savedBrush;
        }
        else
        {
            // Only code 13369376 with source bits reaches this branch.
            BitmapSource bitmapSource;
            // A pending EMF+ image takes priority over the record's own DIB when one was decoded
            // and the header was valid.
            if (HasEmfPlus && embeddedImageReader.Image != null && embeddedImageReader.Image.Data != null)
            {
                BitmapImage bitmapImage = new BitmapImage();
                using (MemoryStream memoryStream = new MemoryStream(embeddedImageReader.Image.Data))
                {
                    try
                    {
                        bitmapImage.BeginInit();
                        // OnLoad makes EndInit read the whole stream at once, so the MemoryStream
                        // can be disposed when the using block ends.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = memoryStream;
                        bitmapImage.EndInit();
                    }
                    catch (FileFormatException)
                    {
                        // Only FileFormatException is caught. The pending image then stays for a
                        // later record, and the record's own DIB is used.
                        bitmapImage = null;
                    }
                }

                if (bitmapImage != null)
                {
                    if (EmbeddedImages != null)
                    {
                        EmbeddedImages.Add(embeddedImageReader.Image);
                    }

                    // The pending image is consumed, so each decoded EMF+ image is drawn by at
                    // most one bitmap record.
                    embeddedImageReader.Image = null;
                    bitmapSource = bitmapImage;
                }
                else
                {
                    bitmapSource = null;
                }
            }
            else
            {
                bitmapSource = null;
            }

            if (bitmapSource == null)
            {
                Bitmap bitmap;
                try
                {
                    // Any exception while building the bitmap counts as no bitmap, and the record
                    // then draws nothing.
                    bitmap = CreateBitBltBitmap(record, data);
                }
                catch (Exception)
                {
                    bitmap = null;
                }

                if (bitmap != null)
                {
                    bitmapSource = GraphicsConverter.ToBitmapSource(bitmap);
                    if (EmbeddedImages != null)
                    {
                        EmbeddedImages.Add(new EmbeddedImageData(bitmap));
                    }
                    else
                    {
                        bitmap.Dispose(); // the bitmap source holds a copy of the pixels
                    }
                }
                else
                {
                    bitmapSource = null;
                }
            }

            if (bitmapSource != null)
            {
                // The name is built before the counter moves, so the first image is Image_1.
                string imageName = "Image_" + imageIndex;
                Renderer.DrawImage(imageName, bitmapSource, record.xDest, record.yDest, record.cxDest, record.cyDest, currentState);
                imageIndex++;
                if (RenderedImages != null)
                {
                    RenderedImages.Add(bitmapSource);
                }
            }
        }

        return record;
    }

    /// <summary>
    /// Follows the same image-selection order as DrawBitBlt's image branch, with no raster-code
    /// filter. A bitmap built from the record also passes through BitmapTransform before
    /// conversion.
    /// </summary>
    private void DrawAlphaBlend(IntPtr data, NativeGdi.DibBlitRecord record)
    {
        BitmapSource bitmapSource = null;
        if (HasEmfPlus && embeddedImageReader.Image != null && embeddedImageReader.Image.Data != null)
        {
            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream memoryStream = new MemoryStream(embeddedImageReader.Image.Data))
            {
                try
                {
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = memoryStream;
                    bitmapImage.EndInit();
                }
                catch (FileFormatException)
                {
                    bitmapImage = null;
                }
            }

            if (bitmapImage != null)
            {
                if (EmbeddedImages != null)
                {
                    EmbeddedImages.Add(embeddedImageReader.Image);
                }

                embeddedImageReader.Image = null;
                bitmapSource = bitmapImage;
            }
            else
            {
                bitmapSource = null;
            }
        }

        if (bitmapSource == null)
        {
            Bitmap bitmap;
            try
            {
                bitmap = CreateAlphaBlendBitmap(record, data);
            }
            catch (Exception)
            {
                bitmap = null;
            }

            if (bitmap != null)
            {
                if (BitmapTransform != null)
                {
                    // The transform may replace the bitmap; a null result leaves bitmapSource
                    // null, and nothing is drawn.
                    bitmap = BitmapTransform(bitmap, record.dwRop);
                }

                if (bitmap != null)
                {
                    bitmapSource = GraphicsConverter.ToBitmapSource(bitmap);
                    if (EmbeddedImages != null)
                    {
                        EmbeddedImages.Add(new EmbeddedImageData(bitmap));
                    }
                    else
                    {
                        bitmap.Dispose(); // the bitmap source holds a copy of the pixels
                    }
                }
            }
            else
            {
                bitmapSource = null;
            }
        }

        if (bitmapSource != null)
        {
            string imageName = "Image_" + imageIndex;
            Renderer.DrawImage(imageName, bitmapSource, record.xDest, record.yDest, record.cxDest, record.cyDest, currentState);
            if (RenderedImages != null)
            {
                RenderedImages.Add(bitmapSource);
            }

            imageIndex++;
        }
    }

    /// <summary>
    /// Draws only for codes 13369376 and 8913094; any other code drops the record without drawing
    /// or consuming a pending image.
    /// </summary>
    private void DrawStretchBlt(IntPtr data, NativeGdi.StretchDibRecord record)
    {
        BitmapSource bitmapSource = null;
        if (record.dwRop == 13369376u || record.dwRop == 8913094u)
        {
            if (HasEmfPlus && embeddedImageReader.Image != null && embeddedImageReader.Image.Data != null)
            {
                BitmapImage bitmapImage = new BitmapImage();
                using (MemoryStream memoryStream = new MemoryStream(embeddedImageReader.Image.Data))
                {
                    try
                    {
                        bitmapImage.BeginInit();
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = memoryStream;
                        bitmapImage.EndInit();
                    }
                    catch (FileFormatException)
                    {
                        bitmapImage = null;
                    }
                }

                if (bitmapImage != null)
                {
                    if (EmbeddedImages != null)
                    {
                        EmbeddedImages.Add(embeddedImageReader.Image);
                    }

                    embeddedImageReader.Image = null;
                    bitmapSource = bitmapImage;
                }
                else
                {
                    bitmapSource = null;
                }
            }

            if (bitmapSource == null)
            {
                Bitmap bitmap;
                try
                {
                    bitmap = CreateStretchBltBitmap(record, data);
                }
                catch (Exception)
                {
                    bitmap = null;
                }

                if (bitmap != null)
                {
                    bitmapSource = GraphicsConverter.ToBitmapSource(bitmap);
                    if (EmbeddedImages != null)
                    {
                        EmbeddedImages.Add(new EmbeddedImageData(bitmap));
                    }
                    else
                    {
                        bitmap.Dispose(); // the bitmap source holds a copy of the pixels
                    }
                }
                else
                {
                    bitmapSource = null;
                }
            }

            if (bitmapSource != null)
            {
                string imageName = "Image_" + imageIndex;
                Renderer.DrawImage(imageName, bitmapSource, record.xDest, record.yDest, record.cxDest, record.cyDest, currentState);
                if (RenderedImages != null)
                {
                    RenderedImages.Add(bitmapSource);
                }

                imageIndex++;
            }
        }
    }

    /// <summary>
    /// Builds a GDI+ bitmap from a pattern-brush DIB. Unlike the other builders, it returns null
    /// when the GDI bitmap cannot be created.
    /// </summary>
    private Bitmap CreateMonoBrushBitmap(NativeGdi.DibBitmapRecord record, IntPtr data)
    {
        NativeGdi.BitmapInfoRecord bitmapInfo = (NativeGdi.BitmapInfoRecord)Marshal.PtrToStructure(InteropHelper.AddLongOffset(data, record.offBmi), typeof(NativeGdi.BitmapInfoRecord));
        int height = bitmapInfo.biHeight;
        if (height < 0)
        {
            height = -height;
        }

        int width = bitmapInfo.biWidth;
        if (width < 0)
        {
            width = -width;
        }

        IntPtr hBitmap = IntPtr.Zero;
        IntPtr hdc = IntPtr.Zero;
        try
        {
            hdc = ClipboardNative.GetDC(IntPtr.Zero);
            hBitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
            if (hBitmap != IntPtr.Zero)
            {
                // The colour-table mode is always DIB_PAL_COLORS here, not a value taken from the
                // record.
                NativeGdi.SetDIBits(hdc, hBitmap, Convert.ToUInt32(0), Convert.ToUInt32(height), InteropHelper.AddLongOffset(data, record.offBits), InteropHelper.AddLongOffset(data, record.offBmi), NativeGdi.RasterOperation.DIB_PAL_COLORS);
                // Image.FromHbitmap copies the GDI bitmap, and the finally block runs on this
                // return too, deleting the handle and releasing the device context.
                return Image.FromHbitmap(hBitmap);
            }

            return null;
        }
        finally
        {
            if (hdc != IntPtr.Zero)
            {
                ClipboardNative.ReleaseDC(IntPtr.Zero, hdc);
            }

            if (hBitmap != IntPtr.Zero)
            {
                NativeGdi.DeleteObject(hBitmap);
            }
        }
    }

    /// <summary>
    /// Builds the source bitmap of an alpha-blend record from its source header and bits, using the
    /// record's source usage value.
    /// </summary>
    private Bitmap CreateAlphaBlendBitmap(NativeGdi.DibBlitRecord record, IntPtr data)
    {
        NativeGdi.BitmapInfoRecord bitmapInfo = (NativeGdi.BitmapInfoRecord)Marshal.PtrToStructure(InteropHelper.AddLongOffset(data, record.offBmiSrc), typeof(NativeGdi.BitmapInfoRecord));
        int height = bitmapInfo.biHeight;
        if (height < 0)
        {
            height = -height;
        }

        int width = bitmapInfo.biWidth;
        if (width < 0)
        {
            width = -width;
        }

        IntPtr hBitmap = IntPtr.Zero;
        IntPtr hdc = IntPtr.Zero;
        try
        {
            hdc = ClipboardNative.GetDC(IntPtr.Zero);
            hBitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
            NativeGdi.SetDIBits(hdc, hBitmap, Convert.ToUInt32(0), Convert.ToUInt32(height), InteropHelper.AddLongOffset(data, record.offBitsSrc), InteropHelper.AddLongOffset(data, record.offBmiSrc), (NativeGdi.RasterOperation)record.iUsageSrc);
            return Image.FromHbitmap(hBitmap);
        }
        finally
        {
            if (hdc != IntPtr.Zero)
            {
                ClipboardNative.ReleaseDC(IntPtr.Zero, hdc);
            }

            if (hBitmap != IntPtr.Zero)
            {
                NativeGdi.DeleteObject(hBitmap);
            }
        }
    }

    private Bitmap CreateBitBltBitmap(NativeGdi.BitmapBlitRecord record, IntPtr data)
    {
        // Returns null when the record has no bitmap header or uses a code other than the two
        // image-copy codes.
        if (record.cbBmiSrc == 0 || (record.dwRop != 13369376u && record.dwRop != 8913094u))
        {
            return null;
        }

        NativeGdi.BitmapInfoRecord bitmapInfo = (NativeGdi.BitmapInfoRecord)Marshal.PtrToStructure(InteropHelper.AddLongOffset(data, record.offBmiSrc), typeof(NativeGdi.BitmapInfoRecord));
        int height = bitmapInfo.biHeight;
        if (height < 0)
        {
            height = -height;
        }

        int width = bitmapInfo.biWidth;
        if (width < 0)
        {
            width = -width;
        }

        IntPtr hBitmap = IntPtr.Zero;
        IntPtr hdc = IntPtr.Zero;
        try
        {
            hdc = ClipboardNative.GetDC(IntPtr.Zero);
            hBitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
            NativeGdi.SetDIBits(hdc, hBitmap, Convert.ToUInt32(0), Convert.ToUInt32(height), InteropHelper.AddLongOffset(data, record.offBitsSrc), InteropHelper.AddLongOffset(data, record.offBmiSrc), (NativeGdi.RasterOperation)record.iUsageSrc);
            return Image.FromHbitmap(hBitmap);
        }
        finally
        {
            if (hdc != IntPtr.Zero)
            {
                ClipboardNative.ReleaseDC(IntPtr.Zero, hdc);
            }

            if (hBitmap != IntPtr.Zero)
            {
                NativeGdi.DeleteObject(hBitmap);
            }
        }
    }

    private Bitmap CreateStretchBltBitmap(NativeGdi.StretchDibRecord record, IntPtr data)
    {
        // The same code filter as DrawStretchBlt, so a direct caller with another code also gets
        // null.
        if (record.dwRop != 13369376u && record.dwRop != 8913094u)
        {
            return null;
        }

        NativeGdi.BitmapInfoRecord bitmapInfo = (NativeGdi.BitmapInfoRecord)Marshal.PtrToStructure(InteropHelper.AddLongOffset(data, record.offBmiSrc), typeof(NativeGdi.BitmapInfoRecord));
        int height = bitmapInfo.biHeight;
        if (height < 0)
        {
            height = -height;
        }

        int width = bitmapInfo.biWidth;
        if (width < 0)
        {
            width = -width;
        }

        IntPtr hBitmap = IntPtr.Zero;
        IntPtr hdc = IntPtr.Zero;
        Bitmap bitmap;
        try
        {
            hdc = ClipboardNative.GetDC(IntPtr.Zero);
            hBitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
            NativeGdi.SetDIBits(hdc, hBitmap, Convert.ToUInt32(0), Convert.ToUInt32(height), InteropHelper.AddLongOffset(data, record.offBitsSrc), InteropHelper.AddLongOffset(data, record.offBmiSrc), (NativeGdi.RasterOperation)record.iUsageSrc);
            bitmap = Image.FromHbitmap(hBitmap);
        }
        finally
        {
            if (hdc != IntPtr.Zero)
            {
                ClipboardNative.ReleaseDC(IntPtr.Zero, hdc);
            }

            if (hBitmap != IntPtr.Zero)
            {
                NativeGdi.DeleteObject(hBitmap);
            }
        }

        // When the source rectangle differs from the destination rectangle in any field, only the
        // source part is kept. For example, source 0,0,50,50 with destination 10,10,100,100 crops
        // to 50x50, which Renderer then stretches to 100x100.
        if (bitmap != null && (record.xSrc != record.xDest || record.ySrc != record.yDest || record.cxSrc != record.cxDest || record.cySrc != record.cyDest))
        {
            // Clone throws when the rectangle falls outside the bitmap; DrawStretchBlt's catch
            // turns that into no image.
            Bitmap croppedBitmap = bitmap.Clone(new Rectangle(record.xSrc, record.ySrc, record.cxSrc, record.cySrc), bitmap.PixelFormat);
            bitmap.Dispose();
            bitmap = croppedBitmap;
        }

        return bitmap;
    }

    private void DrawArc(NativeGdi.PolyDrawRecord record, bool isArcTo)
    {
        // Equal start and end points produce a full ellipse in the box instead of an arc.
        if (record.ptlStart.x == record.ptlEnd.x && record.ptlStart.y == record.ptlEnd.y)
        {
            Renderer.Ellipse(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), currentState);
        }
        else
        {
            Renderer.Arc(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), record.ptlStart, record.ptlEnd, false, false, currentState);
        }

        // The arc-to form then moves the current position to the end point, so the next line or
        // curve continues from there.
        if (isArcTo)
        {
            currentState.RecordPoint(record.ptlEnd.x, record.ptlEnd.y);
        }
    }

    private void DrawPieOrChord(NativeGdi.PolyDrawRecord record, bool isChord)
    {
        if (record.ptlStart.x == record.ptlEnd.x && record.ptlStart.y == record.ptlEnd.y)
        {
            Renderer.Ellipse(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), currentState);
            return;
        }

        // A pie passes true as the first flag and a chord passes true as the second. Equal start
        // and end points give a plain ellipse for both.
        Renderer.Arc(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), record.ptlStart, record.ptlEnd, !isChord, isChord, currentState);
    }

    /// <summary>
    /// Sets the actual-to-nominal extents for a map mode from the reference device size. Modes 2 to
    /// 6 pair a physical extent with the device pixels, with a negative nominal height that flips
    /// the y axis.
    /// </summary>
    private void SetMapMode(NativeGdi.MapModeRecord record)
    {
        System.Drawing.Size actualSize = default(System.Drawing.Size);
        System.Drawing.Size nominalSize = default(System.Drawing.Size);
        EnsureReferenceDevice();
        switch (record.iMode)
        {
            case 1:
                actualSize.Width = 1;
                actualSize.Height = 1;
                nominalSize.Width = 1;
                nominalSize.Height = 1;
                break;
            // Mode 2 gives 10 units per millimetre: 320 mm across 1280 pixels gives actual 3200
            // over nominal 1280.
            case 2:
                actualSize.Width = referenceWidthMm * 10;
                actualSize.Height = referenceHeightMm * 10;
                nominalSize.Width = referenceWidthPixels;
                nominalSize.Height = -referenceHeightPixels;
                break;
            case 3:
                actualSize.Width = referenceWidthMm * 100;
                actualSize.Height = referenceHeightMm * 100;
                nominalSize.Width = referenceWidthPixels;
                nominalSize.Height = -referenceHeightPixels;
                break;
            // Modes 4 to 6 convert millimetres through 254 tenths of a millimetre per inch with
            // integer division. For mode 6 with 320 mm, 14400*320/254 = 18141.
            case 4:
                actualSize.Width = 1000 * referenceWidthMm / 254;
                actualSize.Height = 1000 * referenceHeightMm / 254;
                nominalSize.Width = referenceWidthPixels;
                nominalSize.Height = -referenceHeightPixels;
                break;
            case 5:
                actualSize.Width = 10000 * referenceWidthMm / 254;
                actualSize.Height = 10000 * referenceHeightMm / 254;
                nominalSize.Width = referenceWidthPixels;
                nominalSize.Height = -referenceHeightPixels;
                break;
            case 6:
                actualSize.Width = 14400 * referenceWidthMm / 254;
                actualSize.Height = 14400 * referenceHeightMm / 254;
                nominalSize.Width = referenceWidthPixels;
                nominalSize.Height = -referenceHeightPixels;
                break;
            // Modes 7 and 8 start at 1:1 like mode 1; later extent records then set the real
            // sizes.
            case 7:
            case 8:
                actualSize.Width = 1;
                actualSize.Height = 1;
                nominalSize.Width = 1;
                nominalSize.Height = 1;
                break;
        }

        // Any mode outside 1 to 8 leaves all four sizes at zero before Recalculate.
        currentState.ActualWidth = actualSize.Width;
        currentState.ActualHeight = actualSize.Height;
        currentState.NominalWidth = nominalSize.Width;
        currentState.NominalHeight = nominalSize.Height;
        // The mode is kept in Precision so the viewport extent record can apply the equal-axis
        // rule of mode 7.
        currentState.Precision = record.iMode;
        currentState.Recalculate();
    }

    private void SetRop2(NativeGdi.EmptyRecord record)
    {
    }

    private void DrawRoundRect(NativeGdi.PaintRectRecord record)
    {
        // The corner width and height go to Renderer unchanged, after the box is oriented through
        // the context.
        Renderer.RoundRect(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), record.szlCorner.cx, record.szlCorner.cy, currentState);
    }

    private void DrawRectangle(NativeGdi.PaintRegionRecord record)
    {
        // A rectangle is drawn as a rounded rectangle with zero corners, so both share Renderer's
        // fill and stroke handling.
        Renderer.RoundRect(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), 0, 0, currentState);
    }

    private void DrawEllipse(NativeGdi.PaintRegionRecord record)
    {
        Renderer.Ellipse(GraphicsConverter.ToWpfRectOriented(record.rclBox, currentState), currentState);
    }

    private void SelectClipPath()
    {
        Renderer.ClipToPath(currentState);
    }

    /// <summary>
    /// The fill argument becomes ApplyClip's outermost flag; the rectangle is oriented through the
    /// context before clipping.
    /// </summary>
    private void IntersectClipRect(NativeGdi.ClipRectRecord record, bool fill)
    {
        Rect clipRect = GraphicsConverter.ToWpfRectOriented(record.rclClip, currentState);
        ApplyClip(clipRect, fill);
    }

    private void ApplyClip(Rect rect, bool outermost)
    {
        Renderer.ClipToRect(currentState, rect, outermost);
    }

    private void LineTo(NativeGdi.PointRecord record)
    {
        Renderer.LineTo(new NativeGdi.POINT(record.ptl), currentState);
        // The end point is recorded after drawing, so the next record that continues from the
        // current position starts here.
        currentState.RecordPoint(record.ptl.x, record.ptl.y);
    }

    private void SaveDc()
    {
        // The clone is pushed and also becomes current, so the object below it keeps the state as
        // it was at save time.
        RenderContext savedState = (RenderContext)currentState.Clone();
        stateStack.Push(savedState);
        currentState = savedState;
    }

    private void RestoreDc(NativeGdi.RestoreDcRecord record)
    {
        // A relative value of -1 pops one level. With one save in effect, the modified clone is
        // dropped and the untouched previous context becomes current again. Zero or a positive
        // value pops nothing.
        int popCount = -record.iRelative;
        if (Renderer.IsClipped)
        {
            // Any active clip ends before restoring, whatever the restored context holds.
            Renderer.EndClip();
        }

        for (int i = 0; i < popCount; i++)
        {
            // Popping more levels than the stack holds makes Stack.Pop throw
            // InvalidOperationException.
            stateStack.Pop();
        }

        currentState = stateStack.Peek();
    }

    private void SetWorldTransform(NativeGdi.TransformRecord record, IntPtr data)
    {
        // Replaces the world transform outright, with no combination with the current one.
        currentState.Transform = record.xform;
    }

    private void ModifyWorldTransform(NativeGdi.TransformRecord record, IntPtr data)
    {
        // Mode 1 resets to identity and mode 4 replaces the transform. Modes 2 and 3 combine it
        // with the current one, and any other mode leaves it unchanged.
        if (record.iMode == 1u)
        {
            currentState.Transform = GraphicsConverter.FromWpfMatrix(Matrix.Identity);
            return;
        }

        if (record.iMode == 4u)
        {
            currentState.Transform = record.xform;
            return;
        }

        Matrix currentMatrix = GraphicsConverter.ToWpfMatrix(currentState.Transform);
        Matrix recordMatrix = GraphicsConverter.ToWpfMatrix(record.xform);
        if (record.iMode == 2u)
        {
            // WPF matrices act on row vectors, so record*current applies the record's transform
            // first, and current*record applies it after the existing one.
            currentState.Transform = GraphicsConverter.FromWpfMatrix(recordMatrix * currentMatrix);
        }
        else if (record.iMode == 3u)
        {
            currentState.Transform = GraphicsConverter.FromWpfMatrix(currentMatrix * recordMatrix);
        }
    }

    private void DrawExtText(NativeGdi.ExtTextRecord record, IntPtr data)
    {
        string text = record.header.recordType == 83u // EMR_EXTTEXTOUTA holds single-byte text
            ? Marshal.PtrToStringAnsi(InteropHelper.AddLongOffset(data, record.emrtext.offString), Convert.ToInt32(record.emrtext.nChars))
            : Marshal.PtrToStringAuto(InteropHelper.AddLongOffset(data, record.emrtext.offString), Convert.ToInt32(record.emrtext.nChars));
        int[] characterSpacing;
        // Spacing values are read only when the record gives an offset: one int per character from
        // offDx.
        if (record.emrtext.offDx != 0)
        {
            characterSpacing = new int[record.emrtext.nChars];
            Marshal.Copy(InteropHelper.AddLongOffset(data, record.emrtext.offDx), characterSpacing, 0, (int)record.emrtext.nChars);
        }
        else
        {
            characterSpacing = null;
        }

        // The drawing rectangle comes from the record's bounds, not from the text reference point.
        double width = record.rclBounds.right - record.rclBounds.left;
        double height = record.rclBounds.bottom - record.rclBounds.top;
        Rect rect = InteropHelper.CreateRect(record.rclBounds.left, record.rclBounds.top, width, height);
        // Only an options value of exactly 16 triggers the mapping; any other combination of bits
        // leaves the text as read.
        if (record.emrtext.fOptions == 16)
        {
            try
            {
                if (glyphMapCache == null)
                {
                    glyphMapCache = new GlyphMapCache();
                }

                string mappedText = "";
                // Each code is looked up in the glyph map of the selected font's family. Codes
                // with no match become '?', and any exception keeps the unmapped text.
                GlyphMapCache.FontGlyphMap glyphMap = glyphMapCache.GetGlyphMap(currentState.Adornments.FontFamily);
                for (int i = 0; i < text.Length; i++)
                {
                    char mappedChar = glyphMap.FindCharacter(text[i]);
                    if (mappedChar == '\0')
                    {
                        mappedChar = '?';
                    }

                    mappedText += mappedChar;
                }

                text = mappedText;
            }
            catch (Exception)
            {
            }
        }

        // Text is drawn when it is non-empty, or when the bounds are a non-empty rectangle with a
        // positive finite size.
        if ((!string.IsNullOrEmpty(text) || (!rect.IsEmpty && SizeHelper.IsPositiveFiniteSize(rect.Size))))
            Renderer.ExtTextOut(record, currentState, text, rect, RenderTextAsPath, characterSpacing);
    }

    private void DrawPolyPolyline(NativeGdi.PolyPolyRecord record)
    {
        // The second argument is the only difference between poly-polyline and poly-polygon.
        Renderer.PolyPolygon(record, false, currentState);
    }

    private void DrawPolyPolygon(NativeGdi.PolyPolyRecord record)
    {
        Renderer.PolyPolygon(record, true, currentState);
    }

    private void DrawPolygon(NativeGdi.PointsRecord record)
    {
        // The three flags set the variant: polygon passes all true, polyline passes only the last
        // true, and polyline-to passes all false.
        Renderer.Polygon(record, currentState, true, true, true);
    }

    private void DrawPolyBezier(NativeGdi.PointsRecord record)
    {
        Renderer.PolyBezier(record, currentState);
    }

    private void DrawPolyBezierTo(NativeGdi.PointsRecord record)
    {
        Renderer.PolyBezierTo(record, currentState);
    }

    private void DrawPolyBezierToLong(NativeGdi.PointLRecord record)
    {
        // The 32-bit point form goes to the same Renderer.PolyBezierTo overload name as the 16-bit
        // form.
        Renderer.PolyBezierTo(record, currentState);
    }

    private void DrawPolyDraw(NativeGdi.BytePointsRecord record)
    {
        Renderer.PolyDraw(record, currentState);
    }

    private void DrawPolyline(NativeGdi.PointsRecord record)
    {
        Renderer.Polygon(record, currentState, false, false, true);
    }

    private void DrawPolylineTo(NativeGdi.PointsRecord record)
    {
        Renderer.Polygon(record, currentState, false, false, false);
    }

    private void SetPixel(NativeGdi.EllipseRecord record)
    {
        Renderer.SetPixel(record, currentState);
    }

    /// <summary>
    /// Values up to 0x7FFFFFFF are indexes into the context's tags; an empty tag leaves the
    /// selection unchanged. The kind of object stored decides whether it becomes the brush, the pen
    /// or the font.
    /// </summary>
    private void SelectObject(NativeGdi.SelectObjectRecord record)
    {
        if (record.ihObject <= 2147483647u)
        {
            int index = Convert.ToInt32(record.ihObject);
            object obj = currentState.GetTag(index);
            if (obj == null)
            {
                return;
            }

            if (obj is BrushSpec)
            {
                currentState.Brush = obj as BrushSpec;
            }
            else if (obj is PenInfo)
            {
                currentState.Annotations = obj as PenInfo;
            }
            else if (obj is FontInfo)
            {
                currentState.Adornments = obj as FontInfo;
            }

            return;
        }

        // Values with the top bit set are stock objects; clearing that bit gives the stock number,
        // so 0x80000004 gives 4, a black brush. Numbers with no case leave the selection
        // unchanged.
        int stockObject = Convert.ToInt32(record.ihObject & 0x7FFFFFFFu);
        switch (stockObject)
        {
            case 0:
            case 18:
                currentState.Brush = new BrushSpec();
                currentState.Brush.Color = Colors.White;
                break;
            case 1:
                currentState.Brush = new BrushSpec();
                currentState.Brush.Color = Colors.LightGray;
                break;
            case 2:
                currentState.Brush = new BrushSpec();
                currentState.Brush.Color = Colors.Gray;
                break;
            case 3:
                currentState.Brush = new BrushSpec();
                currentState.Brush.Color = Color.FromRgb(64, 64, 64);
                break;
            case 4:
                currentState.Brush = new BrushSpec();
                currentState.Brush.Color = Colors.Black;
                break;
            // Stock 5 selects a brush marked IsNone rather than one with a colour.
            case 5:
                currentState.Brush = new BrushSpec();
                currentState.Brush.IsNone = true;
                break;
            case 6:
                currentState.Annotations = new PenInfo();
                currentState.Annotations.IsSimple = true;
                currentState.Annotations.Color = Colors.White;
                currentState.Annotations.PenWidth = 1.0;
                break;
            case 7:
            case 19:
                currentState.Annotations = new PenInfo();
                currentState.Annotations.IsSimple = true;
                currentState.Annotations.Color = Colors.Black;
                currentState.Annotations.PenWidth = 1.0;
                break;
            // Stock 8 selects a pen with only StyleFlags 5 set, the same style DrawBitBlt uses for
            // its border-free fill.
            case 8:
                currentState.Annotations = new PenInfo();
                currentState.Annotations.StyleFlags = 5u;
                break;
            // Stocks 12 and 13 select an Arial font, while 10, 11 and 16 select Courier New; all
            // other font fields keep their FontInfo defaults.
            case 12:
            case 13:
                {
                    FontInfo variableFont = new FontInfo();
                    variableFont.FontFamily = "Arial";
                    currentState.Adornments = variableFont;
                    break;
                }
            case 10:
            case 11:
            case 16:
                {
                    FontInfo fixedFont = new FontInfo();
                    fixedFont.FontFamily = "Courier New";
                    currentState.Adornments = fixedFont;
                    break;
                }
        }
    }

    private void CreateFont(NativeGdi.CreateFontRecord record)
    {
        // Like the pen and brush creators, it replaces any object already stored under the same
        // index on the current context.
        int index = Convert.ToInt32(record.ihFont);
        FontInfo fontInfo = new FontInfo(record);
        currentState.SetTag(index, fontInfo);
    }

    private void CreatePen(NativeGdi.CreatePenRecord record)
    {
        int index = Convert.ToInt32(record.ihPen);
        PenInfo penInfo = new PenInfo(record);
        currentState.SetTag(index, penInfo);
    }

    /// <summary>
    /// The extended pen record is turned into the same PenInfo kind of object as a plain pen, so
    /// SelectObject treats both alike.
    /// </summary>
    private void CreateExtPen(NativeGdi.CreateBrushRecord record)
    {
        int index = Convert.ToInt32(record.ihPen);
        PenInfo penInfo = new PenInfo(record);
        currentState.SetTag(index, penInfo);
    }

    /// <summary>
    /// If the bitmap cannot be built, the index is left as it was and no image is collected.
    /// </summary>
    private void CreateMonoBrush(IntPtr data, NativeGdi.DibBitmapRecord record)
    {
        int index = Convert.ToInt32(record.ihBrush);
        Bitmap bitmap;
        try
        {
            bitmap = CreateMonoBrushBitmap(record, data);
        }
        catch (Exception)
        {
            bitmap = null;
        }

        if (bitmap != null)
        {
            BitmapSource bitmapSource = GraphicsConverter.ToBitmapSource(bitmap);
            if (EmbeddedImages != null)
            {
                EmbeddedImages.Add(new EmbeddedImageData(bitmap));
            }
            else
            {
                bitmap.Dispose(); // the bitmap source holds a copy of the pixels
            }

            BrushSpec brushSpec = new BrushSpec(bitmapSource);
            currentState.SetTag(index, brushSpec);
        }
    }

    private void CreateBrushIndirect(NativeGdi.CreateSolidBrushRecord record)
    {
        int index = Convert.ToInt32(record.ihBrush);
        // The brush is built from the record's logical brush structure.
        BrushSpec brushSpec = new BrushSpec(record.lb);
        currentState.SetTag(index, brushSpec);
    }

    /// <summary>
    /// Only object-table indexes are removed; values with the top bit set, the stock objects, are
    /// ignored.
    /// </summary>
    private void DeleteObject(NativeGdi.SelectObjectRecord record)
    {
        int index;
        if (record.ihObject <= 2147483647u)
        {
            index = Convert.ToInt32(record.ihObject);
            currentState.RemoveTag(index);
        }
    }

    /// <summary>
    /// Copies the reference device sizes from the reader's header on the first call only.
    /// </summary>
    private void EnsureReferenceDevice()
    {
        if (!isReferenceDeviceRead)
        {
            referenceWidthMm = reader.Header.szlMillimeters.cx;
            referenceHeightMm = reader.Header.szlMillimeters.cy;
            referenceWidthPixels = reader.Header.szlDevice.cx;
            referenceHeightPixels = reader.Header.szlDevice.cy;
            // Integer division happens before the float conversion, so 330 mm over 1280 pixels
            // gives 25, not 25.78. A header with zero device pixels makes this division throw
            // DivideByZeroException.
            horizontalScale = referenceWidthMm * 100 / referenceWidthPixels;
            verticalScale = referenceHeightMm * 100 / referenceHeightPixels;
            isReferenceDeviceRead = true;
        }
    }
}
