/*
 * Offers static overloads that produce transformed copies of panels, shapes, geometries and
 * viewboxes, each handing the transform to one helper: panels go to PanelCopier, shapes to
 * ShapeCopier and geometries to GeometryTransformer. The Viewbox overload builds a new viewbox and
 * fills it through the Panel overload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Security;
using System.Security.Permissions;
using System.Windows.Media.Animation;

namespace Cyvivia.Utility.ReaderSvg
{
    /// <summary>
    /// True Transform - applies a transformation by creating transformed copies of elements and geometries
    /// instead of setting the transformation on the element.
    /// </summary>
    public class TrueTransform
    {
        public static object Transform(Panel originalPanel, Transform transformation)
        {
            PanelCopier panelCopier = new PanelCopier(originalPanel);

            return panelCopier.CreateCopy(transformation);
        }

        public static Shape Transform(Shape originalShape, Transform transformation)
        {
            ShapeCopier shapeCopier = new ShapeCopier(originalShape);

            return shapeCopier.CreateCopy(transformation);
        }

        public static object Transform (Geometry originalGeometry, Transform transformation)
        {
            return GeometryTransformer.TransformGeometry(transformation, originalGeometry);
        }

        public static Viewbox Transform (Viewbox originalViewbox, Transform transformation)
        {
            var panel = originalViewbox.Child as Panel;

            if (panel == null)
            {
                // Only a Panel child can be copied, so any other child, or no child, throws.
                throw new Exception("Child of Viewbox must be derived from Panel");
            }

            var resultViewbox = new Viewbox();

            // When the transform carries a scale, the new viewbox is resized by it; for example,
            // width 100 with ScaleX 2 becomes 200. Without a scale, the original size is kept.
            var scaleTransform = TransformHelper.GetScaleTransform(transformation);

            if (scaleTransform != null)
            {
                resultViewbox.Width = originalViewbox.Width * scaleTransform.ScaleX;
                resultViewbox.Height = originalViewbox.Height * scaleTransform.ScaleY;
            }
            else
            {
                resultViewbox.Width = originalViewbox.Width;
                resultViewbox.Height = originalViewbox.Height;
            }

            // The transformed panel copy becomes the child; the as cast leaves the child null if
            // the copy is not a UIElement.
            resultViewbox.Child = Transform(panel, transformation) as UIElement;

            return resultViewbox;
        }
    }
}
