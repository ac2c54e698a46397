namespace Cyvivia.Common.ReaderWmf
{
    /// <summary>
    /// Units in which the size of a read metafile is expressed.
    /// </summary>
    public enum MetafileUnits
    {
        /// <summary>Pixels (1/96 inch); the default.</summary>
        Pixel,
        /// <summary>Millimeters.</summary>
        Millimeter,
        /// <summary>Inches.</summary>
        Inch,
        /// <summary>Hundredths of a millimeter, the unit GDI uses for a metafile frame.</summary>
        GdiCompatable
    }
}
