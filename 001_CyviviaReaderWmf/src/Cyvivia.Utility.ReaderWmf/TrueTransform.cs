/*
 * Applies a WPF Transform to a panel, shape, geometry or viewbox. Each overload passes the input
 * and the transform to a helper (PanelCopier, ShapeCopier or GeometryTransformer) and returns what
 * that helper builds. The Viewbox overload wraps the transformed copy of its Panel child in a new
 * Viewbox.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;


namespace Cyvivia.Utility.ReaderWmf
{
    public class TrueTransform
    {
        public static object Transform(Panel originalPanel, Transform transformation)
        {
            var transformPanel = new PanelCopier(originalPanel);
            return transformPanel.CreateCopy(transformation);
        }

        public static Shape Transform(Shape originalShape, Transform transformation)
        {
            ShapeCopier shapeTransformer = new ShapeCopier(originalShape);
            return shapeTransformer.CreateCopy(transformation);
        }

        public static object Transform(Geometry originalGeometry, Transform transformation)
        {
            return GeometryTransformer.TransformGeometry(transformation, originalGeometry);
        }


        public static Viewbox Transform(Viewbox originalViewbox, Transform transformation)
        {
            // Only a Panel child is supported; any other child, or none, throws before anything is
            // built.
            var originalViewboxChild = originalViewbox.Child as Panel;
            if (originalViewboxChild == null)
                throw new Exception("Child of Viewbox must be derived from Panel");

            Viewbox newVB = new Viewbox();
            ScaleTransform newScale = TransformHelper.GetScaleTransform(transformation);

            if (newScale != null)
            {
                // Example: a 100x50 viewbox with ScaleX 2 and ScaleY 3 becomes 200x150. If no
                // scale part is found, the size is copied unchanged.
                newVB.Width = originalViewbox.Width * newScale.ScaleX;
                newVB.Height = originalViewbox.Height * newScale.ScaleY;
            }
            else
            {
                newVB.Width = originalViewbox.Width;
                newVB.Height = originalViewbox.Height;
            }

            // The Panel overload returns object, so the as cast gives null if the result is not a
            // UIElement.
            newVB.Child = Transform(originalViewboxChild, transformation) as UIElement;
            return newVB;
        }
    }
}
