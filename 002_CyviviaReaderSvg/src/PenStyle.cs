/*
 * Captures a Pen's color, thickness, caps, line join and miter limit as plain values and rebuilds
 * a Pen from them. Enum values are kept as ints and cast back in ToPen. Only a SolidColorBrush
 * contributes a color; any other brush is recorded as transparent black, so ToSolidPen then yields
 * an invisible pen. A default PenStyle has zero thickness, Flat caps and a Miter join.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Ab.Common.Licensing;

/// <summary>
/// PenStyle struct stores the properties of a Pen
/// </summary>
struct PenStyle
{
    private Color _color;
    private double _thickness;
    private int _startLineCap;
    private int _endLineCap;
    private int _dashCap;
    private int _lineJoin;
    private double _mitterLimit;


    /// <summary>
    /// newPen must not be null; a null Brush fails the type test and also falls back to
    /// transparent.
    /// </summary>
    public PenStyle(Pen newPen)
    {
        if (newPen.Brush is System.Windows.Media.SolidColorBrush)
            this._color = ((System.Windows.Media.SolidColorBrush)newPen.Brush).Color;
        else
            this._color = Color.FromArgb(0, 0, 0, 0);

        this._thickness = newPen.Thickness;

        this._startLineCap = (int) newPen.StartLineCap;
        this._endLineCap = (int) newPen.EndLineCap;
        this._dashCap = (int) newPen.DashCap;
        this._lineJoin = (int) newPen.LineJoin;
        this._mitterLimit = newPen.MiterLimit;
    }

    public PenStyle(Color color,
                    double thickness,
                    PenLineCap startLineCap,
                    PenLineCap endLineCap,
                    PenLineCap dashCap,
                    PenLineJoin lineJoin,
                    double mitterLimit)
    {
        this._color = color;
        this._thickness = thickness;

        this._startLineCap = (int)startLineCap;
        this._endLineCap = (int)endLineCap;
        this._dashCap = (int)dashCap;
        this._lineJoin = (int)lineJoin;
        this._mitterLimit = mitterLimit;
    }

    public Pen ToSolidPen()
    {
        // Builds a new brush on each call, so the pens returned share no brush.
        return ToPen(new SolidColorBrush(_color));
    }

    /// <summary>
    /// The caller's brush is used as given, so a gradient or any other brush can replace the stored
    /// color.
    /// </summary>
    public Pen ToPen(Brush brush)
    {
        Pen newPen = new Pen(brush, _thickness);

        newPen.StartLineCap = (PenLineCap) _startLineCap;
        newPen.EndLineCap = (PenLineCap) _endLineCap;
        newPen.DashCap = (PenLineCap) _dashCap;
        newPen.LineJoin = (PenLineJoin)_lineJoin;
        newPen.MiterLimit = _mitterLimit;

        return newPen;
    }
}
