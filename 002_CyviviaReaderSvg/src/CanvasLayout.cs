using System.Windows;
using System.Windows.Controls;

/// <summary>
/// CanvasLayout class contains helper functions that work with Canvas.Left and Canvas.Top values.
/// </summary>
internal class CanvasLayout
{
    /// <summary>
    /// TryGetPosition function return Canvas.Left and Canvas.Top values.
    /// </summary>
    /// <param name="element">Element for which we want to retrieve the Canvas.Left and Canvas.Top value.</param>
    /// <param name="left">Value for Canvas.Left</param>
    /// <param name="top">Value for Canvas.Top.</param>
    /// <returns>Retrun true if Canvas.Left or Canvas.Top is set.</returns>
    public static bool TryGetPosition(FrameworkElement element, out double left, out double top)
    {
        // A null element reports no position and zeroed outputs instead of throwing.
        if (element == null)
        {
            left = top = 0;
            return false;
        }

        // Canvas.GetLeft and GetTop return NaN when the property was never set; NaN becomes 0 so
        // callers always get a usable number.
        left = Canvas.GetLeft(element);
        top = Canvas.GetTop(element);

        left = double.IsNaN(left) ? 0 : left;
        top = double.IsNaN(top) ? 0 : top;

        // Because unset maps to 0, an explicit position of (0, 0) cannot be told apart from none
        // and returns false.
        return left != 0 || top != 0; // return true if left or top is different from 0 (it there are specified)
    }


    /// <summary>
    /// HasPosition function checks Canvas.Left and Canvas.Top values.
    /// In comparison to TryGetPosition, this function does not have out parameters, so it can be used for example to check if two values are set.
    /// </summary>
    /// <param name="element">Element for which we want to retrieve the Canvas.Left and Canvas.Top value.</param>
    /// <returns>Retrun true if Canvas.Left or Canvas.Top is set.</returns>
    public static bool HasPosition(FrameworkElement element)
    {
        if (element == null)
            return false;

        double left = Canvas.GetLeft(element);
        double top = Canvas.GetTop(element);

        left = double.IsNaN(left) ? 0 : left;
        top = double.IsNaN(top) ? 0 : top;

        return left != 0 || top != 0; // return true if left or top is different from 0 (it there are specified)
    }
 

    /// <summary>
    /// CopyPosition function copies Canvas.Left and Canvas.Top values to newElement (if they exist) 
    /// </summary>
    /// <param name="oldElement">FrameworkElement from which to retrieve Canvas.Left and Canvas.Top values</param>
    /// <param name="newElement">FrameworkElement where values are written</param>
    public static void CopyPosition(FrameworkElement oldElement, FrameworkElement newElement)
    {
        double left;
        double top;

        // Unset or (0, 0) positions are not copied, so newElement keeps its own values;
        // Canvas.SetLeft throws if newElement is null and a position exists.
        if (TryGetPosition(oldElement, out left, out top))
        {
            Canvas.SetLeft(newElement, left);
            Canvas.SetTop(newElement, top);
        }
    }


    /// <summary>
    /// CountNestedChildren functions counts all child elements inside the Panel. This function is recursive.
    /// </summary>
    /// <param name="panel">Panel with child elements</param>
    /// <returns>Count</returns>
    public static int CountNestedChildren(Panel panel)
    {
        // Counts direct children plus, recursively, children of nested Panels only; content inside
        // non-Panel containers is not descended into. A Panel with two children, one a Panel
        // holding three, gives 5.
        int count = panel.Children.Count;

        foreach (var child in panel.Children)
        {
            var childPanel = child as Panel;

            if (childPanel == null)
                continue;

            count += CountNestedChildren(childPanel);
        }

        return count;
    }
}
