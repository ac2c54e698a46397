/*
 * Declares the gdi32 and user32 entry points that turn metafile bytes into enhanced-metafile
 * handles, enumerate and copy their records, build bitmaps and read the clipboard, together with
 * managed mirrors of the EMF header, record layouts and mode values. Records with trailing arrays
 * come in pairs: a Native struct with StructLayout covers the fixed prefix, and a struct without
 * it holds that prefix plus the arrays that follow it. Handles from SetEnhMetaFileBits,
 * SetWinMetaFileBits and CopyEnhMetaFile are released with DeleteEnhMetaFile, and bitmaps with
 * DeleteObject. ToStretchBltRecord lets EMR_STRETCHDIBITS records be handled through the
 * EMR_STRETCHBLT layout.
 */
using System;
using System.Runtime.InteropServices;

// GDI (gdi32) functions that read and play a metafile, and the EMF structures and records
// read from the metafile memory with Marshal.PtrToStructure.
// Each record struct starts with the record type and size and follows the layout of the EMF record
// ([MS-EMF]) and its field names.
internal class NativeGdi
{
    /// <summary>
    /// Matches the EnumEnhMetaFile callback: GDI calls it once per record with the handle table, a
    /// pointer to the record and the table size; returning nonzero continues the enumeration and
    /// zero stops it.
    /// </summary>
    public delegate int EnhancedMetafileCallback(IntPtr hdc, IntPtr lpht, IntPtr lpmr, int nObj, IntPtr data);

    /// <summary>
    /// Each handle returned by the creating functions below must be passed here exactly once, or
    /// the GDI memory of the metafile stays allocated.
    /// </summary>
    [DllImport("gdi32")]
    public static extern bool DeleteEnhMetaFile(IntPtr hemf);

    /// <summary>
    /// Builds an enhanced metafile from the complete EMF bytes and returns its handle, or
    /// IntPtr.Zero when the bytes are rejected.
    /// </summary>
    [DllImport("gdi32")]
    public static extern IntPtr SetEnhMetaFileBits(int nSize, byte[] pb);

    // A copy of the metafile in memory when lpszFile is null
    [DllImport("gdi32")]
    public static extern IntPtr CopyEnhMetaFile(IntPtr hemfSrc, string lpszFile);

    /// <summary>
    /// Converts plain Windows metafile bits into an enhanced metafile; the 22-byte placeable header
    /// described by PlaceableMetafileHeader is not part of that format. The METAFILEPICT supplies
    /// the mapping mode and picture extents.
    /// </summary>
    [DllImport("gdi32")]
    public static extern IntPtr SetWinMetaFileBits(int nSize, byte[] lpMeta16Data, IntPtr hdcRef, ref MetafileCreateParams lpMFP);

    /// <summary>
    /// Called twice in the usual pattern: with a null buffer it returns the size needed, then with
    /// a buffer of that size it copies the bytes; zero means failure.
    /// </summary>
    [DllImport("gdi32")]
    public static extern uint GetEnhMetaFileBits(IntPtr hemf, uint nSize, byte[] lpData);

    /// <summary>
    /// Plays or enumerates every record inside lpRect, calling lpProc for each; the result is
    /// nonzero only when the callback let the enumeration reach the last record.
    /// </summary>
    [DllImport("gdi32")]
    public static extern int EnumEnhMetaFile(IntPtr hdc, IntPtr hemf, EnhancedMetafileCallback lpProc, ref byte[] lpParam, ref RECT lpRect);

    // Copies the header of the enhanced metafile into the buffer.
    [DllImport("gdi32")]
    public static extern uint GetEnhMetaFileHeader(IntPtr hemf, uint nSize, IntPtr lpEnhMetaHeader);

    /// <summary>
    /// nIndex is a GDI capability index; the result is the value of that capability for the device
    /// context.
    /// </summary>
    [DllImport("gdi32")]
    public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    /// <summary>
    /// The bitmap belongs to the caller and must be released with DeleteObject.
    /// </summary>
    [DllImport("gdi32")]
    public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

    /// <summary>
    /// lpbmi points to a BITMAPINFO (a BitmapInfoRecord header plus its colour table) and
    /// fuColorUse says whether that table holds RGB values or palette indices; the result is the
    /// number of scan lines copied, zero on failure.
    /// </summary>
    [DllImport("gdi32")]
    public static extern int SetDIBits(IntPtr hdc, IntPtr hbmp, uint uStartScan, uint cScanLines, IntPtr lpvBits, IntPtr lpbmi, RasterOperation fuColorUse);

    [DllImport("gdi32")]
    public static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Converts an EMR_STRETCHDIBITS record to the EMR_STRETCHBLT layout, so that both are drawn by the same code.
    /// The bitmap offsets stay relative to the start of the record.
    /// </summary>
    public static StretchDibRecord ToStretchBltRecord(BitmapConvertRecord record)
    {
        // Fields are copied by name because the two layouts order them differently. For example
        // cxSrc 100, cySrc 50, cxDest 200, cyDest 100 keep those values, so a scale of 2 follows
        // only from cxDest/cxSrc and cyDest/cySrc.
        StretchDibRecord result = new StretchDibRecord();
        // The header is copied unchanged, so recordType and recordSize still describe the
        // EMR_STRETCHDIBITS record, not an EMR_STRETCHBLT one.
        result.header = record.header;
        result.rclBounds = record.rclBounds;
        result.xDest = record.xDest;
        result.yDest = record.yDest;
        result.cxDest = record.cxDest;
        result.cyDest = record.cyDest;
        result.dwRop = record.dwRop;
        result.xSrc = record.xSrc;
        result.ySrc = record.ySrc;
        // EMR_STRETCHDIBITS has no source transform, so the identity is built: eM11 and eM22 are 1
        // and the other four terms keep their default 0; crBkColorSrc also stays 0.
        result.xformSrc.eM11 = 1f;
        result.xformSrc.eM22 = 1f;
        result.iUsageSrc = record.iUsageSrc;
        result.offBmiSrc = record.offBmiSrc;
        result.cbBmiSrc = record.cbBmiSrc;
        result.offBitsSrc = record.offBitsSrc;
        result.cbBitsSrc = record.cbBitsSrc;
        result.cxSrc = record.cxSrc;
        result.cySrc = record.cySrc;
        return result;
    }

    #region Basic structures

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTS
    {
        /// <summary>
        /// 16-bit coordinates of the *16 records, limited to -32768..32767.
        /// </summary>
        public short x;
        public short y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTL
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;

        /// <summary>
        /// Copies the two 32-bit coordinates; POINTL and POINT have the same layout.
        /// </summary>
        public POINT(POINTL point)
        {
            x = point.x;
            y = point.y;
        }
    }

    /// <summary>
    /// Same layout as RECTL; this type is the one EnumEnhMetaFile takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECTL
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZEL
    {
        public int cx;
        public int cy;
    }

    // XFORM: eM11, eM12, eM21, eM22, eDx, eDy
    [StructLayout(LayoutKind.Sequential)]
    public struct AffineMatrix
    {
        /// <summary>
        /// Maps x' = x*eM11 + y*eM21 + eDx and y' = x*eM12 + y*eM22 + eDy; with eM11 = eM22 = 1 and
        /// eDx = 10, the point (5, 5) becomes (15, 5).
        /// </summary>
        public float eM11;
        public float eM12;
        public float eM21;
        public float eM22;
        public float eDx;
        public float eDy;
    }

    // COLORREF: 0x00BBGGRR
    [StructLayout(LayoutKind.Sequential)]
    public struct COLORREF
    {
        /// <summary>
        /// In memory the little-endian value comes low byte first, so reading 0x000000FF gives red
        /// 255, green 0, blue 0.
        /// </summary>
        public byte red;
        public byte green;
        public byte blue;
        public byte reserved;
    }

    // Type and size that start every EMF record
    [StructLayout(LayoutKind.Sequential)]
    public struct EmrHeader
    {
        public uint recordType;
        /// <summary>
        /// Counts the whole record, these 8 bytes included, so the next record starts recordSize
        /// bytes after this one.
        /// </summary>
        public uint recordSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EmfRecordData
    {
        /// <summary>
        /// Same two fields and layout as EmrHeader.
        /// </summary>
        public uint iType;
        public uint nSize;
    }

    // ENHMETAHEADER
    [StructLayout(LayoutKind.Sequential)]
    public class MetafileHeader
    {
        public uint iType;
        public uint nSize;
        /// <summary>
        /// rclBounds is in device units, while rclFrame is in hundredths of a millimetre, the unit
        /// of MetafileUnits.GdiCompatable.
        /// </summary>
        public RECTL rclBounds;
        public RECTL rclFrame;
        public uint dSignature;
        public uint nVersion;
        public uint nBytes;
        public uint nRecords;
        /// <summary>
        /// Number of entries in the object handle table of the metafile; entry 0 is reserved.
        /// </summary>
        public ushort nHandles;
        public ushort sReserved;
        public uint nDescription;
        public uint offDescription;
        public uint nPalEntries;
        /// <summary>
        /// Dividing szlDevice by szlMillimeters gives the reference resolution: cx 1920 and 508 mm
        /// give 1920 / 508 * 25.4 = 96 dots per inch.
        /// </summary>
        public SIZEL szlDevice;
        public SIZEL szlMillimeters;
        /// <summary>
        /// The class marshals 108 bytes, but a header whose nSize is 88 ends after szlMillimeters,
        /// so this field and the ones after it are meaningful only when nSize reaches their
        /// offsets.
        /// </summary>
        public uint cbPixelFormat;
        public uint offPixelFormat;
        public uint bOpenGL;
        public SIZEL szlMicrometers;

        /// <summary>
        /// Size in bytes of the whole metafile, the size a buffer for GetEnhMetaFileBits needs.
        /// </summary>
        public uint TotalBytes { get { return nBytes; } }
    }

    // BITMAPINFOHEADER
    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoRecord
    {
        public int biSize;
        public int biWidth;
        /// <summary>
        /// Positive heights are bottom-up rows and negative heights are top-down rows.
        /// </summary>
        public int biHeight;
        public short biPlanes;
        /// <summary>
        /// Each row is padded to 4 bytes: ((biWidth * biBitCount + 31) / 32) * 4, so a width of 10
        /// at 24 bits needs (240 + 31) / 32 * 4 = 32 bytes.
        /// </summary>
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        /// <summary>
        /// Zero means the full colour table for the bit count is present when biBitCount is 8 or
        /// less.
        /// </summary>
        public uint biClrUsed;
        public uint biClrImportant;
    }

    // Header of a placeable WMF file (22 bytes)
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct PlaceableMetafileHeader
    {
        /// <summary>
        /// With the default packing, Reserved keeps offset 16 but the struct size is padded to 24;
        /// Pack = 2 keeps Marshal.SizeOf at the 22 bytes of the file header.
        /// </summary>
        public uint Key;
        public short Handle;
        public BoundingRect BoundingBox;
        /// <summary>
        /// Logical units per inch of BoundingBox: with 1440, a box 2880 units wide is 2 inches
        /// wide.
        /// </summary>
        public ushort Inch;
        public uint Reserved;
        /// <summary>
        /// XOR of the ten 16-bit words that come before it in the header.
        /// </summary>
        public ushort Checksum;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct BoundingRect
    {
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;
    }

    // METAFILEPICT
    [StructLayout(LayoutKind.Sequential)]
    public struct MetafileCreateParams
    {
        /// <summary>
        /// For MM_ISOTROPIC and MM_ANISOTROPIC the extents are in hundredths of a millimetre.
        /// </summary>
        public int MappingMode;
        public int XExtent;
        public int YExtent;
        public IntPtr MetafileHandle;
    }

    #endregion

    #region Point array records (read by MetafileStructs)

    // EMR_POLYGON16, EMR_POLYLINE16, EMR_POLYBEZIER16, ...
    public struct PointsRecord
    {
        /// <summary>
        /// The arrays are not part of the marshalled layout; the 28-byte fixed part comes first,
        /// then cntPts 4-byte points, so 3 points make a 40-byte record.
        /// </summary>
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
        public POINTS[] aPts;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PointsRecordNative
    {
        /// <summary>
        /// Fixed prefix of PointsRecord; its size, 28, is the offset of the first point.
        /// </summary>
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
    }

    // EMR_POLYBEZIERTO (32 bit points)
    public struct PointLRecord
    {
        /// <summary>
        /// 8-byte points follow the 28-byte fixed part, so 3 points take 24 bytes.
        /// </summary>
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
        public POINTL[] aPts;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PointLRecordNative
    {
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
    }

    // EMR_POLYPOLYGON16, EMR_POLYPOLYLINE16
    public struct PolyPolyRecord
    {
        /// <summary>
        /// After the 32-byte fixed part come cntPolygons counts and then cntPts points; counts 3
        /// and 4 give cntPts 7, counts at offset 32 and points at 40. The counts add up to cntPts.
        /// </summary>
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPolygons;
        public uint cntPts;
        public uint[] aPolyCounts;
        public POINTS[] aPts;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PolyPolyRecordNative
    {
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPolygons;
        public uint cntPts;
    }

    // EMR_POLYDRAW16: points followed by one point type byte a point
    public struct BytePointsRecord
    {
        /// <summary>
        /// The cntPts type bytes follow the points and the record is padded to 4 bytes: 3 points
        /// end at 40, their types at 43, and recordSize is 44.
        /// </summary>
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
        public POINTS[] aPts;
        /// <summary>
        /// One point type byte for each entry of aPts.
        /// </summary>
        public byte[] intercepTable;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BytePointsRecordNative
    {
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
    }

    #endregion

    #region Records

    // EMR_SETWINDOWEXTEX, EMR_SETVIEWPORTEXTEX
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowExtentRecord
    {
        public EmrHeader header;
        /// <summary>
        /// In anisotropic mapping, device = (logical - window origin) * viewport extent / window
        /// extent + viewport origin; window extent 1000 and viewport extent 500 with zero origins
        /// turn 200 into 100.
        /// </summary>
        public SIZEL szlExtent;
    }

    // EMR_SETWINDOWORGEX, EMR_SETVIEWPORTORGEX
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowOriginRecord
    {
        public EmrHeader header;
        public POINTL ptlOrigin;
    }

    // EMR_SETWORLDTRANSFORM, EMR_MODIFYWORLDTRANSFORM
    [StructLayout(LayoutKind.Sequential)]
    public struct TransformRecord
    {
        public EmrHeader header;
        public AffineMatrix xform;
        /// <summary>
        /// For EMR_MODIFYWORLDTRANSFORM, selects whether xform resets to the identity or is
        /// multiplied on the left or right of the current transform.
        /// </summary>
        public uint iMode;
    }

    // EMR_SETBKMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct TextColorRecord
    {
        public EmrHeader header;
        public int iMode;
    }

    // EMR_SETTEXTCOLOR, EMR_SETBKCOLOR
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorRefRecord
    {
        public EmrHeader header;
        public COLORREF crColor;
    }

    // EMR_SETMAPMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct MapModeRecord
    {
        public EmrHeader header;
        public int iMode;
    }

    // EMR_RESTOREDC
    [StructLayout(LayoutKind.Sequential)]
    public struct RestoreDcRecord
    {
        public EmrHeader header;
        /// <summary>
        /// Negative values count back from the latest saved state, so -1 restores the state saved
        /// last.
        /// </summary>
        public int iRelative;
    }

    // EMR_SELECTOBJECT, EMR_DELETEOBJECT
    [StructLayout(LayoutKind.Sequential)]
    public struct SelectObjectRecord
    {
        public EmrHeader header;
        /// <summary>
        /// Index into the object handle table; values with the top bit set name stock objects
        /// instead of table entries.
        /// </summary>
        public uint ihObject;
    }

    // EMR_SETROP2
    [StructLayout(LayoutKind.Sequential)]
    public struct EmptyRecord
    {
        public EmrHeader header;
        public uint iMode;
    }

    // EMR_SETICMMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct NoOpRecord
    {
        public EmrHeader header;
        public uint iMode;
    }

    // EMR_SELECTCLIPPATH
    [StructLayout(LayoutKind.Sequential)]
    public struct SelectClipPathRecord
    {
        public EmrHeader header;
        public uint iMode;
    }

    // EMR_SETSTRETCHBLTMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct StretchBltModeRecord
    {
        public EmrHeader header;
        public uint iMode;
    }

    // LOGPEN: lopnStyle, lopnWidth, lopnColor
    [StructLayout(LayoutKind.Sequential)]
    public struct LogPen
    {
        public uint elpPenStyle;
        /// <summary>
        /// Only x holds the pen width; y is not used.
        /// </summary>
        public POINTL elpWidth;
        public COLORREF elpColor;
    }

    // EMR_CREATEPEN
    [StructLayout(LayoutKind.Sequential)]
    public struct CreatePenRecord
    {
        public EmrHeader header;
        /// <summary>
        /// Handle table slot of the new pen, the index later EMR_SELECTOBJECT records use.
        /// </summary>
        public uint ihPen;
        public LogPen elp;
    }

    // EXTLOGPEN (without the style entries): elpPenStyle, elpWidth, elpBrushStyle, elpColor, elpHatch, elpNumEntries
    [StructLayout(LayoutKind.Sequential)]
    public struct ExtLogPen
    {
        public uint style;
        public uint width;
        public uint brushStyle;
        public COLORREF color;
        public uint hatch;
        /// <summary>
        /// numEntries style entries follow this struct in the record and are not part of it.
        /// </summary>
        public uint numEntries;
    }

    // EMR_EXTCREATEPEN
    [StructLayout(LayoutKind.Sequential)]
    public struct CreateBrushRecord
    {
        public EmrHeader header;
        public uint ihPen;
        /// <summary>
        /// Bitmap offsets count from the start of the record; zero sizes mean the pen has no
        /// pattern bitmap.
        /// </summary>
        public uint offBmi;
        public uint cbBmi;
        public uint offBits;
        public uint cbBits;
        public ExtLogPen lopn;
    }

    // LOGBRUSH32: lbStyle, lbColor, lbHatch
    [StructLayout(LayoutKind.Sequential)]
    public struct FillData
    {
        /// <summary>
        /// Solid, null and hatched styles are the common cases; lbHatch matters only for a hatched
        /// brush.
        /// </summary>
        public int lbStyle;
        public COLORREF lbColor;
        public int lbHatch;
    }

    // EMR_CREATEBRUSHINDIRECT
    [StructLayout(LayoutKind.Sequential)]
    public struct CreateSolidBrushRecord
    {
        public EmrHeader header;
        public uint ihBrush;
        public FillData lb;
    }

    // EMR_CREATEMONOBRUSH: ihBrush, iUsage, offBmi, cbBmi, offBits, cbBits
    [StructLayout(LayoutKind.Sequential)]
    public struct DibBitmapRecord
    {
        public EmrHeader header;
        public uint ihBrush;
        /// <summary>
        /// DIB_RGB_COLORS or DIB_PAL_COLORS, the values of RasterOperation; offBmi and offBits
        /// count from the start of the record.
        /// </summary>
        public uint iUsage;
        public uint offBmi;
        public uint cbBmi;
        public uint offBits;
        public uint cbBits;
    }

    // EMR_CREATEDIBPATTERNBRUSHPT: ihBrush, iUsage, offBmi, cbBmi, offBits, cbBits
    [StructLayout(LayoutKind.Sequential)]
    public struct DibTransferRecord
    {
        public EmrHeader header;
        public uint ihBrush;
        public uint iUsage;
        public uint offBmi;
        public uint cbBmi;
        public uint offBits;
        public uint cbBits;
    }

    // EMR_BITBLT
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapBlitRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int xDest;
        public int yDest;
        public int cxDest;
        public int cyDest;
        /// <summary>
        /// When cbBmiSrc is zero there is no source bitmap and the raster operation alone fills the
        /// destination.
        /// </summary>
        public uint dwRop;
        public int xSrc;
        public int ySrc;
        public AffineMatrix xformSrc;
        public COLORREF crBkColorSrc;
        public uint iUsageSrc;
        public uint offBmiSrc;
        public uint cbBmiSrc;
        public uint offBitsSrc;
        public uint cbBitsSrc;
    }

    // EMR_STRETCHBLT
    [StructLayout(LayoutKind.Sequential)]
    public struct StretchDibRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int xDest;
        public int yDest;
        public int cxDest;
        public int cyDest;
        public uint dwRop;
        public int xSrc;
        public int ySrc;
        public AffineMatrix xformSrc;
        public COLORREF crBkColorSrc;
        public uint iUsageSrc;
        public uint offBmiSrc;
        public uint cbBmiSrc;
        public uint offBitsSrc;
        public uint cbBitsSrc;
        /// <summary>
        /// Unlike EMR_BITBLT, the source size comes last; the stretch factor is cxDest / cxSrc
        /// horizontally and cyDest / cySrc vertically.
        /// </summary>
        public int cxSrc;
        public int cySrc;
    }

    // EMR_STRETCHDIBITS
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapConvertRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int xDest;
        public int yDest;
        public int xSrc;
        public int ySrc;
        public int cxSrc;
        public int cySrc;
        public uint offBmiSrc;
        public uint cbBmiSrc;
        public uint offBitsSrc;
        public uint cbBitsSrc;
        public uint iUsageSrc;
        public uint dwRop;
        /// <summary>
        /// Here the destination size follows dwRop, and the source size comes before the offsets.
        /// </summary>
        public int cxDest;
        public int cyDest;
    }

    // EMR_ALPHABLEND
    [StructLayout(LayoutKind.Sequential)]
    public struct DibBlitRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int xDest;
        public int yDest;
        public int cxDest;
        public int cyDest;
        /// <summary>
        /// In EMR_ALPHABLEND these 4 bytes hold the blend function: operation, flags, constant
        /// alpha and alpha format.
        /// </summary>
        public uint dwRop;
        public int xSrc;
        public int ySrc;
        public AffineMatrix xformSrc;
        public COLORREF crBkColorSrc;
        public uint iUsageSrc;
        public uint offBmiSrc;
        public uint cbBmiSrc;
        public uint offBitsSrc;
        public uint cbBitsSrc;
        public int cxSrc;
        public int cySrc;
    }

    // EMR_ARC, EMR_ARCTO, EMR_CHORD, EMR_PIE: box, start and end point
    [StructLayout(LayoutKind.Sequential)]
    public struct PolyDrawRecord
    {
        public EmrHeader header;
        public RECTL rclBox;
        /// <summary>
        /// The arc runs from the radial through ptlStart to the radial through ptlEnd,
        /// counterclockwise by default; the points need not lie on the ellipse.
        /// </summary>
        public POINTL ptlStart;
        public POINTL ptlEnd;
    }

    // EMR_ELLIPSE, EMR_RECTANGLE
    [StructLayout(LayoutKind.Sequential)]
    public struct PaintRegionRecord
    {
        public EmrHeader header;
        public RECTL rclBox;
    }

    // EMR_ROUNDRECT
    [StructLayout(LayoutKind.Sequential)]
    public struct PaintRectRecord
    {
        public EmrHeader header;
        public RECTL rclBox;
        /// <summary>
        /// Width and height of the corner ellipse, so 20 by 10 gives radii of 10 and 5.
        /// </summary>
        public SIZEL szlCorner;
    }

    // EMR_EXCLUDECLIPRECT, EMR_INTERSECTCLIPRECT
    [StructLayout(LayoutKind.Sequential)]
    public struct ClipRectRecord
    {
        public EmrHeader header;
        public RECTL rclClip;
    }

    // RGNDATAHEADER: dwSize, iType, nCount, nRgnSize, rcBound
    [StructLayout(LayoutKind.Sequential)]
    public struct RegionDataHeader
    {
        public uint dwSize;
        public uint iType;
        /// <summary>
        /// nCount rectangles of 16 bytes follow the 32-byte header, nRgnSize bytes in all: 2
        /// rectangles take 32 bytes.
        /// </summary>
        public uint nCount;
        public uint nRgnSize;
        public RECTL rcBound;
    }

    // RGNDATA without the rectangles that follow the header
    [StructLayout(LayoutKind.Sequential)]
    public struct RegionData
    {
        public RegionDataHeader rdh;
    }

    // EMR_EXTSELECTCLIPRGN: cbRgnData, iMode, RgnData
    [StructLayout(LayoutKind.Sequential)]
    public struct ClipRegionRecord
    {
        public EmrHeader header;
        public uint cbRgnData;
        /// <summary>
        /// Combine mode with the current clip; with the copy mode and no region data, clipping
        /// returns to the default.
        /// </summary>
        public uint iMode;
        public RegionData RgnData;
    }

    // EMRTEXT: ptlReference, nChars, offString, fOptions, rcl, offDx
    [StructLayout(LayoutKind.Sequential)]
    public struct EmrText
    {
        public POINTL ptlReference;
        public uint nChars;
        /// <summary>
        /// Offsets count from the start of the whole record, not from this struct; the W record
        /// stores 2 bytes a character.
        /// </summary>
        public uint offString;
        public uint fOptions;
        public RECTL rcl;
        /// <summary>
        /// Offset of nChars 32-bit advance widths, one for each character.
        /// </summary>
        public uint offDx;
    }

    // EMR_EXTTEXTOUTA, EMR_EXTTEXTOUTW
    [StructLayout(LayoutKind.Sequential)]
    public struct ExtTextRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        /// <summary>
        /// exScale and eyScale apply only in compatible graphics mode.
        /// </summary>
        public uint iGraphicsMode;
        public float exScale;
        public float eyScale;
        public EmrText emrtext;
    }

    // LOGFONTW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LogFont
    {
        /// <summary>
        /// Negative values give the character height and positive values the cell height; zero asks
        /// for a default size.
        /// </summary>
        public int lfHeight;
        public int lfWidth;
        /// <summary>
        /// Tenths of a degree, so 900 is 90 degrees.
        /// </summary>
        public int lfEscapement;
        public int lfOrientation;
        /// <summary>
        /// 400 is normal and 700 is bold.
        /// </summary>
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
        /// <summary>
        /// 32 UTF-16 characters, 64 bytes, which makes LOGFONTW 92 bytes long.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string lfFaceName;
    }

    // The LOGFONTW that starts the font description of EMR_EXTCREATEFONTINDIRECTW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ExtLogFont
    {
        public LogFont elfLogFont;
    }

    // EMR_EXTCREATEFONTINDIRECTW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CreateFontRecord
    {
        public EmrHeader header;
        /// <summary>
        /// Handle table slot of the new font.
        /// </summary>
        public uint ihFont;
        public ExtLogFont elfw;
    }

    // EMR_SETTEXTALIGN
    [StructLayout(LayoutKind.Sequential)]
    public struct FontSizeRecord
    {
        public EmrHeader header;
        public int iMode;
    }

    // EMR_SETMITERLIMIT
    [StructLayout(LayoutKind.Sequential)]
    public struct ScaleRecord
    {
        public EmrHeader header;
        public uint eMiterLimit;
    }

    // EMR_GDICOMMENT: cbData, then the comment data
    [StructLayout(LayoutKind.Sequential)]
    public struct GenericRecord
    {
        public EmrHeader header;
        /// <summary>
        /// cbData bytes of comment data follow at offset 12; EMF+ records are carried inside such
        /// comments after a 4-byte identifier.
        /// </summary>
        public uint cbData;
    }

    // EMF+ header record: Type, Flags, Size, DataSize, Version
    [StructLayout(LayoutKind.Sequential)]
    public struct EmfPlusHeaderRecord
    {
        public ushort Type;
        public ushort Flags;
        /// <summary>
        /// Size includes the 12-byte common header, so DataSize is Size - 12: 28 gives 16.
        /// </summary>
        public uint Size;
        public uint DataSize;
        public uint Version;
    }

    // EMR_MOVETOEX, EMR_LINETO
    [StructLayout(LayoutKind.Sequential)]
    public struct PointRecord
    {
        public EmrHeader header;
        /// <summary>
        /// EMR_MOVETOEX sets the current position and EMR_LINETO draws from it to ptl, which
        /// becomes the new position.
        /// </summary>
        public POINTL ptl;
    }

    // EMR_SETPIXELV
    [StructLayout(LayoutKind.Sequential)]
    public struct EllipseRecord
    {
        public EmrHeader header;
        public POINTL ptlPixel;
        public COLORREF crColor;
    }

    #endregion

    #region Enums

    // Polygon fill mode (EMR_SETPOLYFILLMODE); Opaque means that no mode was set
    public enum BackgroundMode
    {
        ALTERNATE = 1,
        WINDING = 2,
        Opaque
    }

    // Colour usage of a DIB
    public enum RasterOperation : uint
    {
        /// <summary>
        /// Passed as fuColorUse of SetDIBits and matching iUsage of the bitmap records.
        /// </summary>
        DIB_RGB_COLORS = 0,
        DIB_PAL_COLORS = 1
    }

    // Type of an EMF+ image object in a GDI comment
    public enum EmbedKind
    {
        Comment = 0,
        Image = 1
    }

    // Stretch mode (EMR_SETSTRETCHBLTMODE)
    public enum ShapeStyle
    {
        BlackOnWhite = 1,
        WhiteOnBlack = 2,
        ColorOnColor = 3,
        Halftone = 4
    }

    // Layout (EMR_SETLAYOUT)
    public enum LayoutInfo
    {
        LeftToRight = 0,
        RightToLeft = 1
    }

    #endregion
}

// Clipboard and device context functions (user32)
internal class ClipboardNative
{
    /// <summary>
    /// Nonzero when the format is on the clipboard; the clipboard need not be open for this check.
    /// </summary>
    [DllImport("user32")]
    public static extern int IsClipboardFormatAvailable(uint format);

    /// <summary>
    /// Each successful call must be followed by CloseClipboard, or no other window can open the
    /// clipboard.
    /// </summary>
    [DllImport("user32", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);

    /// <summary>
    /// The clipboard owns the returned handle: it must not be freed and is used only while the
    /// clipboard is open.
    /// </summary>
    [DllImport("user32", SetLastError = true)]
    public static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("user32")]
    public static extern bool CloseClipboard();

    /// <summary>
    /// IntPtr.Zero gives the screen device context; each one obtained must be returned with
    /// ReleaseDC.
    /// </summary>
    [DllImport("user32")]
    public static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32")]
    public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
}
