/*
 * Maps progress within a named sub-range of an overall 0..100 percent scale. Setting MinValue or
 * MaxValue also stores that value divided by 100, and the conversions work from those fractions.
 */
using System;
using System.Windows;
using System.Windows.Controls;


/// <summary>
/// ProgressRegion contains all attributes of a named progress region
/// </summary>
class ProgressRegion
{
    private string _name;
    private int _start;
    private int _end;
    private double _startValue;
    private double _endValue;

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }
    public int MinValue
    {
        get { return _start; }
        set
        {
            _start = value;
            _startValue = (double)_start / 100d;
        }
    }
    public int MaxValue
    {
        get { return _end; }
        set
        {
            _end = value;
            _endValue = (double)_end / 100d;
        }
    }
    public double NormalizedMin
    {
        get { return _startValue; }
        private set { _startValue = value; }
    }
    public double NormalizedMax
    {
        get { return _endValue; }
        private set { _endValue = value; }
    }

    public double NormalizedRange
    {
        get { return _endValue - _startValue; }
    }

    public double Range
    {
        get { return _end - _start; }
    }

    public int ToRegionValue(int regionProgress)
    {
        // Region progress from 0 to 100 maps onto the overall scale. For a region of 20..60,
        // NormalizedRange is 0.4, and a progress of 50 gives 20 + 20 = 40. Convert.ToInt32 rounds
        // halves to even.
        int res = _start + Convert.ToInt32(regionProgress * NormalizedRange);
        if (res < 0)
            res = 0;
        if (res > 100)
            res = 100;
        return res;
    }

    public double ToRegionFraction(double regionProgress)
    {
        double res = _startValue + regionProgress * NormalizedRange;
        if (res < 0d)
            res = 0d;
        if (res > 100d)
            res = 100d;
        return res;
    }

    public int FromRegionValue(int mainProgress)
    {
        // This is the inverse of ToRegionValue: for a region of 20..60, 40 gives 20 / 0.4 = 50. If
        // MinValue equals MaxValue, the division yields infinity or NaN, and Convert.ToInt32
        // throws OverflowException.
        return Convert.ToInt32(Convert.ToDouble(mainProgress - _start) / NormalizedRange);
    }
}
