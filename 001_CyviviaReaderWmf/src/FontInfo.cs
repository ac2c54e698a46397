using System;
using System.Windows.Media;
using Cyvivia.Common.ReaderWmf;

internal class FontInfo : ICloneable
{
    private NativeGdi.CreateFontRecord fontRecord;
    private string fontFamily;
    private int weight;
    private int fontWidth;
    private bool italic;
    private bool underline;
    private int fontSize;
    private double angle;

    /// <summary>
    /// Defaults used when no font record applies: Arial, weight 400, size 12, no rotation; the
    /// width stays 0.
    /// </summary>
    public FontInfo()
    {
        fontFamily = "Arial";
        weight = 400;
        italic = false;
        underline = false;
        fontSize = 12;
        angle = 0;
    }

    /// <summary>
    /// Create FontInfo object from specified font creation record
    /// </summary>
    /// <param name="p">Font creation record</param>
    public FontInfo(NativeGdi.CreateFontRecord p)
    {
        fontRecord = p;
        fontFamily = p.elfw.elfLogFont.lfFaceName;
        weight = p.elfw.elfLogFont.lfWeight;
        // Only the exact value 1 counts as set; any other nonzero value reads as false.
        underline = (p.elfw.elfLogFont.lfUnderline == 1) ? true : false;
        italic = (p.elfw.elfLogFont.lfItalic == 1) ? true : false;
        // lfHeight is kept as given and may be negative; NormalizeFontSize turns it into a
        // positive size.
        fontSize = p.elfw.elfLogFont.lfHeight;
        // lfEscapement is in tenths of a degree and its sign is flipped, so 900 gives -90.0.
        angle = -p.elfw.elfLogFont.lfEscapement / 10.0;
        fontWidth = p.elfw.elfLogFont.lfWidth;
    }

    /// <summary>
    /// Return font size. If the specified value is 0
    /// return 12, if the specified value is negative
    /// return its absolute value, in otherwise - return value.
    /// </summary>
    /// <param name="lfHeight">Height of logical font</param>
    /// <param name="device">Device</param>
    /// <returns>Correctable value of font size.</returns>
    public static int NormalizeFontSize(int lfHeight, RenderContext device)
    {
        int fSize;

        // For example -16 and 16 both give 16, and 0 gives 12.
        if (lfHeight == 0)
        {
            fSize = 12;
        }
        else if (lfHeight < 0)
        {
            fSize = -lfHeight;
        }
        else
        {
            fSize = lfHeight;
        }

        return fSize;
    }

    ///<summary>
    /// Return or set font's family name.
    ///</summary>
    public string FontFamily
    {
        get
        {
            return fontFamily;
        }
        set
        {
            fontFamily = value;
        }
    }

    ///<summary>
    /// Return or set font's size.
    ///</summary>
    public int FontSize
    {
        get
        {
            return fontSize;
        }
        set
        {
            fontSize = value;
        }
    }

    ///<summary>
    /// Return or set font's weight.
    ///</summary>
    public int Weight
    {
        get
        {
            return weight;
        }
        set
        {
            weight = value;
        }
    }

    ///<summary>
    /// Return or set font's width.
    ///</summary>
    public int Width
    {
        get
        {
            return fontWidth;
        }
        set
        {
            fontWidth = value;
        }
    }

    ///<summary>
    /// Return or set is font italic.
    ///</summary>
    public bool IsItalic
    {
        get
        {
            return italic;
        }
        set
        {
            italic = value;
        }
    }

    ///<summary>
    /// Return or set is font underlined.
    ///</summary>
    public bool IsUnderline
    {
        get
        {
            return underline;
        }
        set
        {
            underline = value;
        }
    }

    ///<summary>
    /// Return or set angle of rotated font.
    ///</summary>
    public double RotationAngle
    {
        get
        {
            return angle;
        }
        set
        {
            angle = value;
        }
    }

    ///<summary>
    /// Return string value as "Font Family:<see cref="FontFamily"/>, Weight:<see cref="Weight"/>,
    /// Undeline:<see cref="IsUnderline"/>, Italic:<see cref="IsItalic"/>, Font Width:<see cref="Width"/>,
    /// Font Size:<see cref="FontSize"/>, RotationAngle:<see cref="RotationAngle"/>
    ///</summary>
    public override string ToString()
    {
        return string.Format("Font Family:{0}, Weight:{1}, Undeline:{2}, Italic:{3}, Font Width:{4}, Font Size:{5}, RotationAngle:{6:0.0}",
                              fontFamily, weight, underline, italic, fontWidth, fontSize, angle);
    }


    #region ICloneable Members

    public object Clone()
    {
        // This is a shallow copy. The fields are value types or immutable strings, so setting
        // properties on the copy leaves the original untouched.
        return MemberwiseClone();
    }

    #endregion
}
