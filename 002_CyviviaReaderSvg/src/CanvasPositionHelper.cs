using System.Windows;
using System.Windows.Controls;

internal class CanvasPositionHelper
{
    /// <summary>
    /// Gets and the Left and Top attached properties' values
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="left"></param>
    /// <param name="top"></param>
    /// <returns>true, if the values are set and not 0</returns>
    public static bool TryGetCanvasPosition(FrameworkElement obj, out double left, out double top)
    {
        if (obj == null)
        {
            left = top = 0d;
            return false;
        }

        left = Canvas.GetLeft(obj);
        top = Canvas.GetTop(obj);

        // Unset Left or Top reads as NaN; mapping it to 0 makes unset and an explicit 0,0 both
        // return false.
        left = double.IsNaN(left) ? 0 : left;
        top = double.IsNaN(top) ? 0 : top;
         
        return left != 0 || top != 0; 
    }

    /// <summary>
    /// Returns if the object has the Canvas.Left or the Canvas.Top attached properties set
    /// </summary>
    /// <param name="obj"></param>
    public static bool HasCanvasPosition(FrameworkElement obj)
    {
        if (obj == null)
            return false;

        // Tests NaN, not zero, so an explicit Left of 0 counts as set here.
        return !double.IsNaN(Canvas.GetLeft(obj)) || !double.IsNaN(Canvas.GetTop(obj));
    }
}
