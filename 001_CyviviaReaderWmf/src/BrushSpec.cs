/*
 * Describes a fill in GDI terms (style, hatch index, color, pattern image, or a ready WPF brush)
 * and turns it into a WPF brush on demand through CreateBrush. Each data setter clears isDefault,
 * so a spec built with the parameterless constructor and never changed renders as plain white.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

// Stores info about a brush: fill mode, color, pattern image or an already created brush
internal class BrushSpec
{
    // True until any brush data is set
    private bool isDefault;
    private int mode;
    private int index;
    private Color color;
    private BitmapSource image;
    private Brush brush;
    private double opacity;
    private bool isNone;

    public double Opacity
    {
        get { return opacity; }
        private set { opacity = value; }
    }

    public bool IsNone
    {
        get { return isNone; }
        set
        {
            isNone = value;
            isDefault = false;
        }
    }

    public int Mode
    {
        get { return mode; }
        set
        {
            mode = value;
            isDefault = false;
        }
    }

    public int Index
    {
        get { return index; }
        set
        {
            index = value;
            isDefault = false;
        }
    }

    public Color Color
    {
        get { return color; }
        set
        {
            color = value;
            isDefault = false;
        }
    }

    public bool HasImage
    {
        get { return image != null; }
    }

    public BrushSpec()
    {
        IsNone = false;
        // Setting IsNone above goes through its setter, which clears isDefault, so the flag must
        // be restored afterwards for the white default to apply.
        isDefault = true;
    }

    public BrushSpec(NativeGdi.FillData fillData)
    {
        mode = fillData.lbStyle;
        index = fillData.lbHatch;
        color = ColorCodec.FromEmr(fillData.lbColor);
        image = null;
        isDefault = false;
    }

    public BrushSpec(BitmapSource image)
    {
        this.image = image;
        isDefault = false;
    }

    public BrushSpec(BitmapSource image, double opacity, Color color)
    {
        this.image = image;
        Opacity = opacity;
        this.color = color;
        isDefault = false;
    }

    public BrushSpec(Brush brush)
    {
        // This constructor leaves isDefault at its field default of false, so CreateBrush returns
        // the given brush unchanged.
        this.brush = brush;
    }

    // Creates the WPF brush; null is returned for a hollow brush
    public Brush CreateBrush()
    {
        Brush result;

        // Checks run in a fixed priority: an untouched default gives white, then a supplied brush,
        // then hollow (IsNone or mode 1) gives null, then a pattern image, and otherwise a solid
        // color.
        if (isDefault)
        {
            result = Brushes.White;
        }
        else if (brush != null)
        {
            result = brush;
        }
        else if (isNone || mode == 1)
        {
            result = null;
        }
        else if (image != null)
        {
            // The image is tiled at its own size from the origin, without stretching, so the
            // pattern repeats across the filled area.
            result = new ImageBrush(image)
            {
                Stretch = Stretch.None,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, image.Width, image.Height),
                TileMode = TileMode.Tile
            };
        }
        else
        {
            result = new SolidColorBrush(color);
        }

        return result;
    }
}
