using System;
using System.Runtime.InteropServices;

// GDI (gdi32) functions that read and play a metafile, and the EMF structures and records
// read from the metafile memory with Marshal.PtrToStructure.
// Each record struct starts with the record type and size and follows the layout of the EMF record
// ([MS-EMF]); the short field names are the ones used by MetafilePlayer and the GDI object classes.
internal class NativeGdi
{
    public delegate int EnhancedMetafileCallback(IntPtr hdc, IntPtr lpht, IntPtr lpmr, int nObj, IntPtr data);

    [DllImport("gdi32")]
    public static extern bool DeleteEnhMetaFile(IntPtr hemf);

    [DllImport("gdi32")]
    public static extern IntPtr SetEnhMetaFileBits(int nSize, byte[] pb);

    // A copy of the metafile in memory when lpszFile is null
    [DllImport("gdi32")]
    public static extern IntPtr CopyEnhMetaFile(IntPtr hemfSrc, string lpszFile);

    [DllImport("gdi32")]
    public static extern IntPtr SetWinMetaFileBits(int nSize, byte[] lpMeta16Data, IntPtr hdcRef, ref MetafileCreateParams lpMFP);

    [DllImport("gdi32")]
    public static extern uint GetEnhMetaFileBits(IntPtr hemf, uint nSize, byte[] lpData);

    [DllImport("gdi32")]
    public static extern int EnumEnhMetaFile(IntPtr hdc, IntPtr hemf, EnhancedMetafileCallback lpProc, ref byte[] lpParam, ref RECT lpRect);

    // Copies the header of the enhanced metafile into the buffer.
    [DllImport("gdi32", EntryPoint = "GetEnhMetaFileHeader")]
    public static extern uint SafeCopy(IntPtr hemf, uint nSize, IntPtr lpEnhMetaHeader);

    // GetDeviceCaps
    [DllImport("gdi32", EntryPoint = "GetDeviceCaps")]
    public static extern int asu(IntPtr hdc, int nIndex);

    // CreateCompatibleBitmap
    [DllImport("gdi32", EntryPoint = "CreateCompatibleBitmap")]
    public static extern IntPtr atc(IntPtr hdc, int nWidth, int nHeight);

    // SetDIBits
    [DllImport("gdi32", EntryPoint = "SetDIBits")]
    public static extern int asx(IntPtr hdc, IntPtr hbmp, uint uStartScan, uint cScanLines, IntPtr lpvBits, IntPtr lpbmi, RasterOperation fuColorUse);

    // DeleteObject
    [DllImport("gdi32", EntryPoint = "DeleteObject")]
    public static extern bool aru(IntPtr hObject);

    /// <summary>
    /// Converts an EMR_STRETCHDIBITS record to the EMR_STRETCHBLT layout, so that both are drawn by the same code.
    /// The bitmap offsets stay relative to the start of the record.
    /// </summary>
    public static StretchDibRecord atd(BitmapConvertRecord record)
    {
        StretchDibRecord result = new StretchDibRecord();
        result.header = record.header;
        result.rclBounds = record.rclBounds;
        result.bki = record.xDest;
        result.bkj = record.yDest;
        result.bkk = record.cxDest;
        result.bkl = record.cyDest;
        result.bkm = record.dwRop;
        result.bkn = record.xSrc;
        result.bko = record.ySrc;
        result.xformSrc.bry = 1f;
        result.xformSrc.bsb = 1f;
        result.bkr = record.iUsageSrc;
        result.bks = record.offBmiSrc;
        result.cbBmiSrc = record.cbBmiSrc;
        result.bku = record.offBitsSrc;
        result.cbBitsSrc = record.cbBitsSrc;
        result.bkw = record.cxSrc;
        result.bkx = record.cySrc;
        return result;
    }

    #region Basic structures

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTS
    {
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

        public POINT(POINTL point)
        {
            x = point.x;
            y = point.y;
        }
    }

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

        public int bsg { get { return cx; } }

        public int bsh { get { return cy; } }
    }

    // XFORM: eM11, eM12, eM21, eM22, eDx, eDy
    [StructLayout(LayoutKind.Sequential)]
    public struct AffineMatrix
    {
        public float bry;
        public float brz;
        public float bsa;
        public float bsb;
        public float bsc;
        public float bsd;
    }

    // COLORREF: 0x00BBGGRR
    [StructLayout(LayoutKind.Sequential)]
    public struct COLORREF
    {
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
        public uint recordSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EmfRecordData
    {
        public uint awm;
        public uint awn;

        public uint Size { get { return awn; } }
    }

    // ENHMETAHEADER
    [StructLayout(LayoutKind.Sequential)]
    public class MetafileHeader
    {
        public uint iType;
        public uint nSize;
        public RECTL rclBounds;
        public RECTL rclFrame;
        public uint dSignature;
        public uint nVersion;
        public uint nBytes;
        public uint nRecords;
        public ushort nHandles;
        public ushort sReserved;
        public uint nDescription;
        public uint offDescription;
        public uint nPalEntries;
        public SIZEL szlDevice;
        public SIZEL szlMillimeters;
        public uint cbPixelFormat;
        public uint offPixelFormat;
        public uint bOpenGL;
        public SIZEL szlMicrometers;

        public uint TotalBytes { get { return nBytes; } }

        public SIZEL bmz { get { return szlDevice; } }

        public SIZEL bna { get { return szlMillimeters; } }
    }

    // BITMAPINFOHEADER
    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoRecord
    {
        public int btc;
        public int btd;
        public int bte;
        public short biPlanes;
        public short btg;
        public int bth;
        public int bti;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    // Header of a placeable WMF file (22 bytes)
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct PlaceableMetafileHeader
    {
        public uint Key;
        public short Handle;
        public BoundingRect BoundingBox;
        public ushort Inch;
        public uint Reserved;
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
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
        public POINTS[] aPts;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PointsRecordNative
    {
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
    }

    // EMR_POLYBEZIERTO (32 bit points)
    public struct PointLRecord
    {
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
        public EmrHeader header;
        public RECTL bounds;
        public uint cntPts;
        public POINTS[] aPts;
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
        public SIZEL bkb;
    }

    // EMR_SETWINDOWORGEX, EMR_SETVIEWPORTORGEX
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowOriginRecord
    {
        public EmrHeader header;
        public POINTL bkd;
    }

    // EMR_SETWORLDTRANSFORM, EMR_MODIFYWORLDTRANSFORM
    [StructLayout(LayoutKind.Sequential)]
    public struct TransformRecord
    {
        public EmrHeader header;
        public AffineMatrix bec;
        public uint bed;
    }

    // EMR_SETBKMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct TextColorRecord
    {
        public EmrHeader header;
        public int bsx;
    }

    // EMR_SETTEXTCOLOR, EMR_SETBKCOLOR
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorRefRecord
    {
        public EmrHeader header;
        public COLORREF bin;
    }

    // EMR_SETMAPMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct MapModeRecord
    {
        public EmrHeader header;
        public int bsz;
    }

    // EMR_RESTOREDC
    [StructLayout(LayoutKind.Sequential)]
    public struct RestoreDcRecord
    {
        public EmrHeader header;
        public int bhv;
    }

    // EMR_SELECTOBJECT, EMR_DELETEOBJECT
    [StructLayout(LayoutKind.Sequential)]
    public struct SelectObjectRecord
    {
        public EmrHeader header;
        public uint bih;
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
    public struct dj
    {
        public EmrHeader header;
        public uint iMode;
    }

    // EMR_SETSTRETCHBLTMODE
    [StructLayout(LayoutKind.Sequential)]
    public struct fl
    {
        public EmrHeader header;
        public uint iMode;
    }

    // LOGPEN: lopnStyle, lopnWidth, lopnColor
    [StructLayout(LayoutKind.Sequential)]
    public struct LogPen
    {
        public uint elpPenStyle;
        public POINTL elpWidth;
        public COLORREF elpColor;
    }

    // EMR_CREATEPEN
    [StructLayout(LayoutKind.Sequential)]
    public struct CreatePenRecord
    {
        public EmrHeader header;
        public uint azy;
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
        public uint numEntries;
    }

    // EMR_EXTCREATEPEN
    [StructLayout(LayoutKind.Sequential)]
    public struct CreateBrushRecord
    {
        public EmrHeader header;
        public uint bam;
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
        public int bnx;
        public COLORREF bny;
        public int bnz;
    }

    // EMR_CREATEBRUSHINDIRECT
    [StructLayout(LayoutKind.Sequential)]
    public struct CreateSolidBrushRecord
    {
        public EmrHeader header;
        public uint ays;
        public FillData ayt;
    }

    // EMR_CREATEMONOBRUSH: ihBrush, iUsage, offBmi, cbBmi, offBits, cbBits
    [StructLayout(LayoutKind.Sequential)]
    public struct DibBitmapRecord
    {
        public EmrHeader header;
        public uint azl;
        public uint iUsage;
        public uint azn;
        public uint cbBmi;
        public uint azp;
        public uint cbBits;
    }

    // EMR_CREATEDIBPATTERNBRUSHPT: ihBrush, iUsage, offBmi, cbBmi, offBits, cbBits
    [StructLayout(LayoutKind.Sequential)]
    public struct DibTransferRecord
    {
        public EmrHeader header;
        public uint aze;
        public uint azf;
        public uint azg;
        public uint cbBmi;
        public uint azi;
        public uint cbBits;
    }

    // EMR_BITBLT
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapBlitRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int axs;
        public int axt;
        public int axu;
        public int axv;
        public uint axw;
        public int xSrc;
        public int ySrc;
        public AffineMatrix xformSrc;
        public COLORREF crBkColorSrc;
        public uint ayb;
        public uint ayc;
        public uint ayd;
        public uint aye;
        public uint ayf;
    }

    // EMR_STRETCHBLT
    [StructLayout(LayoutKind.Sequential)]
    public struct StretchDibRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int bki;
        public int bkj;
        public int bkk;
        public int bkl;
        public uint bkm;
        public int bkn;
        public int bko;
        public AffineMatrix xformSrc;
        public COLORREF crBkColorSrc;
        public uint bkr;
        public uint bks;
        public uint cbBmiSrc;
        public uint bku;
        public uint cbBitsSrc;
        public int bkw;
        public int bkx;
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
        public int cxDest;
        public int cyDest;
    }

    // EMR_ALPHABLEND
    [StructLayout(LayoutKind.Sequential)]
    public struct DibBlitRecord
    {
        public EmrHeader header;
        public RECTL rclBounds;
        public int awr;
        public int aws;
        public int awt;
        public int awu;
        public uint awv;
        public int xSrc;
        public int ySrc;
        public AffineMatrix xformSrc;
        public COLORREF crBkColorSrc;
        public uint axa;
        public uint axb;
        public uint cbBmiSrc;
        public uint axd;
        public uint cbBitsSrc;
        public int cxSrc;
        public int cySrc;
    }

    // EMR_ARC, EMR_ARCTO, EMR_CHORD, EMR_PIE: box, start and end point
    [StructLayout(LayoutKind.Sequential)]
    public struct PolyDrawRecord
    {
        public EmrHeader header;
        public RECTL axn;
        public POINTL axo;
        public POINTL axp;
    }

    // EMR_ELLIPSE, EMR_RECTANGLE
    [StructLayout(LayoutKind.Sequential)]
    public struct PaintRegionRecord
    {
        public EmrHeader header;
        public RECTL bab;
    }

    // EMR_ROUNDRECT
    [StructLayout(LayoutKind.Sequential)]
    public struct PaintRectRecord
    {
        public EmrHeader header;
        public RECTL bhx;
        public SIZEL bhy;
    }

    // EMR_EXCLUDECLIPRECT, EMR_INTERSECTCLIPRECT
    [StructLayout(LayoutKind.Sequential)]
    public struct ClipRectRecord
    {
        public EmrHeader header;
        public RECTL bah;
    }

    // RGNDATAHEADER: dwSize, iType, nCount, nRgnSize, rcBound
    [StructLayout(LayoutKind.Sequential)]
    public struct RegionDataHeader
    {
        public uint dwSize;
        public uint iType;
        public uint nCount;
        public uint nRgnSize;
        public RECTL bbk;
    }

    // RGNDATA without the rectangles that follow the header
    [StructLayout(LayoutKind.Sequential)]
    public struct RegionData
    {
        public RegionDataHeader bbe;
    }

    // EMR_EXTSELECTCLIPRGN: cbRgnData, iMode, RgnData
    [StructLayout(LayoutKind.Sequential)]
    public struct ClipRegionRecord
    {
        public EmrHeader header;
        public uint bbb;
        public uint bbc;
        public RegionData bbd;
    }

    // EMRTEXT: ptlReference, nChars, offString, fOptions, rcl, offDx
    [StructLayout(LayoutKind.Sequential)]
    public struct EmrText
    {
        public POINTL ptlReference;
        public uint blp;
        public uint blq;
        public uint blr;
        public RECTL rcl;
        public uint blt;
    }

    // EMR_EXTTEXTOUTA, EMR_EXTTEXTOUTW
    [StructLayout(LayoutKind.Sequential)]
    public struct ExtTextRecord
    {
        public EmrHeader header;
        public RECTL bbm;
        public uint iGraphicsMode;
        public float exScale;
        public float eyScale;
        public EmrText bbq;
    }

    // LOGFONTW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LogFont
    {
        public int lfHeight;
        public int lfWidth;
        public int lfEscapement;
        public int lfOrientation;
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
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
        public uint baj;
        public ExtLogFont elfw;
    }

    // EMR_SETTEXTALIGN
    [StructLayout(LayoutKind.Sequential)]
    public struct FontSizeRecord
    {
        public EmrHeader header;
        public int btu;
    }

    // EMR_SETMITERLIMIT
    [StructLayout(LayoutKind.Sequential)]
    public struct ScaleRecord
    {
        public EmrHeader header;
        public uint bjp;
    }

    // EMR_GDICOMMENT: cbData, then the comment data
    [StructLayout(LayoutKind.Sequential)]
    public struct GenericRecord
    {
        public EmrHeader header;
        public uint bcj;
    }

    // EMF+ header record: Type, Flags, Size, DataSize, Version
    [StructLayout(LayoutKind.Sequential)]
    public struct EmfPlusHeaderRecord
    {
        public ushort bxp;
        public ushort bxq;
        public uint bxr;
        public uint bxs;
        public uint bxt;
    }

    // EMR_MOVETOEX, EMR_LINETO
    [StructLayout(LayoutKind.Sequential)]
    public struct PointRecord
    {
        public EmrHeader header;
        public POINTL bst;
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
    [DllImport("user32")]
    public static extern int IsClipboardFormatAvailable(uint format);

    [DllImport("user32", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32", SetLastError = true)]
    public static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("user32")]
    public static extern bool CloseClipboard();

    // GetDC
    [DllImport("user32", EntryPoint = "GetDC")]
    public static extern IntPtr bzd(IntPtr hWnd);

    // ReleaseDC
    [DllImport("user32", EntryPoint = "ReleaseDC")]
    public static extern int bze(IntPtr hWnd, IntPtr hDC);
}
