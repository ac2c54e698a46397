using System;
using System.Windows.Media;
using Cyvivia.Common.ReaderWmf;

/// <summary>
/// Wraps a GDI pen for WPF drawing. A pen stays null (IsNull) until it is built from a record or
/// until StyleFlags, PenWidth or Color is set.
/// </summary>
internal class PenInfo : ICloneable
{
    private const uint PS_DASH = 1;
    private const uint PS_DOT = 2;
    private const uint PS_DASHDOT = 3;
    private const uint PS_DASHDOTDOT = 4;
    private const uint PS_ENDCAP_SQUARE = 0x100;
    private const uint PS_ENDCAP_FLAT = 0x200;
    private const uint PS_JOIN_BEVEL = 0x1000;
    private const uint PS_JOIN_MITER = 0x2000;

    private object settings;
    private bool isNone;
    private uint style;
    private double width;        
    private bool widthMapping;
    private System.Windows.Media.Color color;

    public PenInfo()
    {
        isNone = true;
        widthMapping = false;
    }

    ///<summary>
    /// Create PenInfo object from specified extended pen creation record
    ///</summary>
    public PenInfo(NativeGdi.CreatePenRecord p)
    {
        settings = p;
        color = ColorCodec.FromEmr(p.elp.elpColor);
        // Convert.ToUInt32 checks the range, so a negative signed style value throws instead of
        // wrapping.
        style = Convert.ToUInt32(p.elp.elpPenStyle);
        // Only the x component of the width is used.
        width = p.elp.elpWidth.x;
        widthMapping = false;
        isNone = false;
    }

    ///<summary>
    /// Create PenInfo object from specified logical pen record
    ///</summary>
    public PenInfo(NativeGdi.CreateBrushRecord p)
    {
        settings = p;
        color = ColorCodec.FromEmr(p.lopn.color);
        width = Convert.ToDouble(p.lopn.width);
        style = p.lopn.style;
        widthMapping = false;
        isNone = false;
    }

    /// <summary>
    /// Indicates that current pen not specified
    /// </summary>
    public bool IsNull
    {
        get
        {
            return isNone;
        }
    }

    ///<summary>
    /// Return PenLineJoin enum. This value defined how lines join.
    ///</summary>
    public System.Windows.Media.PenLineJoin LineJoin
    {
        get
        {
            // Bevel is tested before miter, so a style with both bits set gets a bevel join. With
            // neither bit set the join is Round.
            if ((style & PS_JOIN_BEVEL) != 0)
            {
                return PenLineJoin.Bevel;
            }
            else if ((style & PS_JOIN_MITER) != 0)
            {
                return PenLineJoin.Miter;
            }
            else
            {
                return PenLineJoin.Round;
            }
        }
    }

    ///<summary>
    /// Return PenLineCap enum. This value defined how lines cap.
    ///</summary>
    public System.Windows.Media.PenLineCap LineCap
    {
        get
        {
            // Flat wins over square when both bits are set. With neither bit set the cap is Round.
            if ((style & PS_ENDCAP_FLAT) != 0)
            {
                return PenLineCap.Flat;
            }
            else if ((style & PS_ENDCAP_SQUARE) != 0)
            {
                return PenLineCap.Square;
            }
            else
            {
                return PenLineCap.Round;
            }
        }
    }

    ///<summary>
    /// Defined Dash style. This style defined dashed or plain line.
    ///</summary>
    public System.Windows.Media.DashStyle DashStyle
    {
        get
        {
            // The low four bits hold the line type, and any value not listed here draws solid. For
            // 0x2201, the 1 gives Dash, the 0x200 a flat cap and the 0x2000 a miter join.
            if ((style & 0xF) == PS_DASH)
            {
                return DashStyles.Dash;
            }
            else if ((style & 0xF) == PS_DASHDOT)
            {
                return DashStyles.DashDot;
            }
            else if ((style & 0xF) == PS_DASHDOTDOT)
            {
                return DashStyles.DashDotDot;
            }
            else if ((style & 0xF) == PS_DOT)
            {
                return DashStyles.Dot;
            }
            else
            {
                return DashStyles.Solid;
            }
        }
    }

    ///<summary>
    /// Return or set the pen style flags.
    /// Setting a value marks the pen as specified.
    ///</summary>
    public uint StyleFlags
    {
        get
        {
            return style;
        }
        set
        {
            style = value;
            isNone = false;
        }
    }

    ///<summary>
    /// Return or set flag indicate is width scaled or not
    ///</summary>
    public bool IsSimple
    {
        get { return widthMapping; }
        // This is only stored; setting it does not mark the pen as specified.
        set { widthMapping = value; }
    }

    ///<summary>
    /// Return or set pen's width.
    /// Setting a value marks the pen as specified.
    ///</summary>
    public double PenWidth
    {
        get
        {
            return width;
        }
        set
        {
            width = value;
            isNone = false;
        }
    }

    ///<summary>
    /// Return or set color as System.Windows.Media.Color structure.
    /// Setting a value marks the pen as specified.
    ///</summary>
    public System.Windows.Media.Color Color
    {
        get
        {
            return color;
        }
        set
        {
            color = value;
            isNone = false;
        }
    }

    ///<summary>
    /// Return string value as "Color: <see cref="Color"/>, Width:<see cref="PenWidth"/>,
    /// Style: <see cref="StyleFlags"/>.
    ///</summary>
    public override string ToString()
    {
        if (isNone) return "<null>";
        return string.Format("Color:{0}, Width:{1}, Style:{2}", color.ToString(), width, style);
    }


    #region ICloneable Members

    public object Clone()
    {
        // Shallow copy: the clone shares the settings object, while style, width and the Color
        // struct are copied.
        return MemberwiseClone();
    }

    #endregion
}
