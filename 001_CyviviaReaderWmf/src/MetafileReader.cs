using System;
using System.Runtime.InteropServices;
using System.Windows;
using Cyvivia.Common.ReaderWmf;

///<summary>
/// Provide metafile properties and several additional methods for
/// measure conversions.
///</summary>    
internal class MetafileReader
{
    /// <summary>
    /// Compared with the header's dSignature; ApplyHeader rejects any header that does not carry
    /// this value.
    /// </summary>
    private const uint EnhancedMetafileSignature = 0x464D4520;

    private Rect rect;
    private Rect rectExt;
    private int mapMode;
    private int metafileSize;
    private NativeGdi.MetafileHeader metaHeader;
    private readonly bool isScaleCorrection;

    public double widthMmPerPixel;
    public double heightMmPerPixel;


    /// <summary>
    /// Initializes end provides all necessary information from metafile.
    /// </summary>
    /// <param name="src">Unmanaged memory block where metafile content store.</param>
    public MetafileReader(IntPtr src) : this(src, false)
    { }

    /// <summary>
    /// Initializes end provides all necessary information from metafile.
    /// </summary>
    /// <param name="src">Unmanaged memory block where metafile content store.</param>
    /// <param name="isScaleCorrection">When true, the frame size is divided by 10 before unit conversions.</param>
    public MetafileReader(IntPtr src, bool isScaleCorrection)
    {
        this.isScaleCorrection = isScaleCorrection;
        
        ReadFromHandle(src);
    }


    /// <summary>
    /// Initializes end provides all necessary information from metafile.
    /// </summary>
    /// <param name="src">Unmanaged memory block where metafile content store.</param>
    public void ReadFromHandle(IntPtr src)
    {
        int fileSize = Marshal.SizeOf(typeof(NativeGdi.MetafileHeader));
        IntPtr destptr = Marshal.AllocHGlobal(fileSize);

        NativeGdi.GetEnhMetaFileHeader(src, Convert.ToUInt32(fileSize), destptr);
        var metafile = (NativeGdi.MetafileHeader)Marshal.PtrToStructure(destptr, typeof(NativeGdi.MetafileHeader));
        Marshal.FreeHGlobal(destptr); // the header is copied, so the block is freed before it is checked

        ApplyHeader(metafile);
    }

    /// <summary>
    /// Initializes end provides all necessary information from metafile.
    /// </summary>
    /// <param name="metafile">Header of the enhanced metafile.</param>
    public void ApplyHeader(NativeGdi.MetafileHeader metafile)
    {
        // The check runs before any field is stored, so a rejected header leaves the previously
        // read values unchanged.
        if (metafile.dSignature != EnhancedMetafileSignature)
        {
            throw new System.IO.FileFormatException("Unknown file format! Cyvivia.ReaderWmf can read only valid metafiles.");
        }

        NativeGdi.RECTL tRect = metafile.rclBounds;
        NativeGdi.RECTL tRectExt = metafile.rclFrame;
        metaHeader = metafile;
        double X = tRect.right - tRect.left;

        // System.Windows.Rect throws ArgumentException for a negative width or height, so inverted
        // bounds become zero-sized instead.
        if (X < 0) X = 0;

        double Y = tRect.bottom - tRect.top;

        if (Y < 0) Y = 0;

        rect = new Rect(tRect.left, tRect.top, X, Y);

        // rclFrame is in hundredths of a millimetre: right 21000 minus left 0 gives 21000, that is
        // 210 mm. No extra unit is added for the right edge here.
        double XExt = tRectExt.right - tRectExt.left; 
        
        if (XExt < 0) XExt = 0;

        double YExt = tRectExt.bottom - tRectExt.top; 
        
        if (YExt < 0) YExt = 0;

        rectExt = new Rect(tRectExt.left, tRectExt.top, XExt, YExt);

        // Convert.ToInt32 throws OverflowException for a uint above int.MaxValue.
        mapMode = Convert.ToInt32(metafile.nSize);
        metafileSize = Convert.ToInt32(metafile.nRecords);
    }

   
    ///<summary>
    /// Horizontal ratio of reference device pixels to inches.
    ///</summary>
    public double MmPerPixelX
    {
        get
        {
            // Zero means the value has not been computed yet. Example: 1920 device pixels over 508
            // mm gives 1920 * 25.4 / 508 = 96. The division is in double, so a zero millimetre
            // size gives Infinity or NaN, not an exception.
            if (widthMmPerPixel == 0)
                widthMmPerPixel = metaHeader.szlDevice.cx * 25.4 / metaHeader.szlMillimeters.cx;

            return widthMmPerPixel;
        }
    }

    ///<summary>
    /// Vertical ratio of reference device pixels to inches.
    ///</summary>
    public double MmPerPixelY
    {
        get
        {
            if (heightMmPerPixel == 0)
                heightMmPerPixel = metaHeader.szlDevice.cy * 25.4 / metaHeader.szlMillimeters.cy;

            return heightMmPerPixel;
        }
    }


    ///<summary>
    /// Ratio between the metafile widths expressed in the two specified units.
    ///</summary>
    public double GetScaleFactor(MetafileUnits fromUnit, MetafileUnits toUnit)
    {
        Size from = GetSizeInUnits(fromUnit);
        Size to = GetSizeInUnits(toUnit);

        // Only the widths are compared. Example: from Inch to GdiCompatable gives (w / 25.4) / (w
        // * 100) = 1 / 2540. A zero target width gives Infinity, or NaN when both widths are zero.
        return from.Width / to.Width;
    }


    ///<summary>
    /// Size of the metafile frame expressed in the specified unit.
    ///</summary>
    public Size GetSizeInUnits(MetafileUnits unit)
    {
        // Without a header the result is an empty Size (0 x 0).
        if (metaHeader == null)
            return new Size();

        double width = rectExt.Width;
        double height = rectExt.Height;

        // Only the size computed here is divided by 10; BoundsRect and FrameRect keep the header
        // values as read.
        if (isScaleCorrection)
        {
            // !!! Metafiles with 10 times smaller size needs this correction
            width = width / 10;
            height = height / 10;
        }

        double wmmX, wmmY;
        
        // Frame hundredths of a millimetre times device pixels per millimetre, plus one pixel.
        // Example: 21000 * 1920 / (508 * 100) = 793.7, plus 1 is 794.7, rounded to 795. Math.Round
        // rounds exact midpoints to the even neighbour.
        if (unit == MetafileUnits.Pixel)
        {
            wmmX = Math.Round(width * metaHeader.szlDevice.cx / (metaHeader.szlMillimeters.cx * 100) + 1);
            wmmY = Math.Round(height * metaHeader.szlDevice.cy / (metaHeader.szlMillimeters.cy * 100) + 1);
        }
        else
        {
            // size in millimeters
            wmmX = (width + metaHeader.szlMillimeters.cx * 100.0 / metaHeader.szlDevice.cx) / 100;
            wmmY = (height + metaHeader.szlMillimeters.cy * 100.0 / metaHeader.szlDevice.cy) / 100;

            // The millimetre size includes one device pixel: (21000 + 50800 / 1920) / 100 = (21000
            // + 26.46) / 100 = 210.26 mm. Inch divides this by 25.4 (8.28) and GdiCompatable
            // multiplies it by 100 (21026.46). Any other unit returns millimetres.
            if (unit == MetafileUnits.Inch)
            {
                wmmX /= 25.4;
                wmmY /= 25.4;
            }
            else if (unit == MetafileUnits.GdiCompatable)
            {
                wmmX *= 100;
                wmmY *= 100;
            }
        }

        return new Size(wmmX, wmmY);
    }


    ///<summary>
    /// Return defined metafile header.
    ///</summary>
    public NativeGdi.MetafileHeader Header
    {
        // MetafileHeader is a class, so callers get the stored instance, and changes they make to
        // it affect later size calculations.
        get
        {
            return metaHeader;
        }
    }

    ///<summary>
    /// Return metafile's rectangle from bounds field -> contains coordinates of rectangle borders.
    ///</summary>
    public Rect BoundsRect
    {
        get
        {
            return rect;
        }
    }

    ///<summary>
    /// Return metafile's rectangle from frame field -> contains coordinates of rectangle borders.
    ///</summary>
    public Rect FrameRect
    {
        get { return rectExt; }
    }

    ///<summary>
    /// Value read from the header's size field.
    ///</summary>
    public int PixelWidth
    {
        get
        {
            return mapMode;
        }
    }

    ///<summary>
    /// Value read from the header's record count field.
    ///</summary>
    public int PixelHeight
    {
        get
        {
            return metafileSize;
        }
    }

    ///<summary>
    /// Width of the reference device in millimeters
    ///</summary>
    public double DeviceWidth
    {
        get
        {
            return metaHeader.szlMillimeters.cx;
        }
    }

    ///<summary>
    /// Height of the reference device in millimeters
    ///</summary>
    public double DeviceHeight
    {
        get
        {
            return metaHeader.szlMillimeters.cy;
        }
    }
}
