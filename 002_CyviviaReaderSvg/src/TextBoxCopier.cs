/*
 * Builds a new TextBox from an existing one under a given transform, copying layout, text and the
 * font and text properties. Suppose the original has a non-identity render transform that is not a
 * MatrixTransform, and a ScaleTransform can be obtained both from it and from the given transform.
 * Then the given scale is multiplied into a clone of that render transform and the font keeps its
 * size. Otherwise the font is scaled by TransformHelper.GetScaleFactor, and size, render transform
 * and clip go through ElementCopier.CopyWithTransform. Canvas position is mapped on both routes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal class TextBoxCopier
{
    private TextBox original;
    private TextBox copy;

    public TextBoxCopier(TextBox original)
    {
        this.original = original;
    }

    public TextBox CreateCopy(Transform transform)
    {
        // Used for FontSize only on the route where the render transform is not combined.
        var latestTotalLineThicknessAdjust = TransformHelper.GetScaleFactor(transform);
        copy = new TextBox();
        ElementCopier.CopyLayout(original, copy);
        copy.Text = original.Text;
        if (copy.Background != original.Background)
        {
            copy.Background = original.Background;
        }
        if (copy.Effect != original.Effect)
        {
            copy.Effect = original.Effect;
        }
        if (copy.FlowDirection != original.FlowDirection)
        {
            copy.FlowDirection = original.FlowDirection;
        }
        if (copy.FontFamily != original.FontFamily)
        {
            copy.FontFamily = original.FontFamily;
        }
        if (copy.FontStretch != original.FontStretch)
        {
            copy.FontStretch = original.FontStretch;
        }
        if (copy.FontStyle != original.FontStyle)
        {
            copy.FontStyle = original.FontStyle;
        }
        if (copy.FontWeight != original.FontWeight)
        {
            copy.FontWeight = original.FontWeight;
        }
        if (copy.Foreground != original.Foreground)
        {
            copy.Foreground = original.Foreground;
        }
        if (copy.Padding != original.Padding)
        {
            copy.Padding = original.Padding;
        }
        if (copy.TextAlignment != original.TextAlignment)
        {
            copy.TextAlignment = original.TextAlignment;
        }
        if (copy.TextWrapping != original.TextWrapping)
        {
            copy.TextWrapping = original.TextWrapping;
        }
        // Empty or null decoration collections are skipped, leaving the copy's default.
        if (original.TextDecorations != null && original.TextDecorations.Count > 0)
        {
            copy.TextDecorations = original.TextDecorations;
        }
        bool isFontSizeSet = false;
        if (original.RenderTransform != null)
        {
            if (!original.RenderTransform.Value.IsIdentity)
            {
                ScaleTransform scale = null;
                // The clone, not the original's render transform, is what the copy receives.
                var renderTransform = original.RenderTransform.Clone();
                scale = TransformHelper.GetScaleTransform(transform);
                var scaleTransform = TransformHelper.GetScaleTransform(renderTransform);
                // If any of the three conditions fails, isFontSizeSet stays false and the
                // font-scaling route below runs.
                if (scale != null && scaleTransform != null && !(renderTransform is MatrixTransform))
                {
                    scaleTransform.ScaleX *= scale.ScaleX;
                    // Per-axis product: a render ScaleY of 3 under a transform ScaleY of 2 gives
                    // 6.
                    scaleTransform.ScaleY *= scale.ScaleY;
                    // Only a real, nonzero center is moved; (0,0) maps to itself under a pure
                    // scale but would ignore a translation, so it is left as is.
                    if (!double.IsNaN(scaleTransform.CenterX) && !double.IsNaN(scaleTransform.CenterY) && (scaleTransform.CenterX != 0 || scaleTransform.CenterY != 0))
                    {
                        Point centerPoint = new Point(scaleTransform.CenterX, scaleTransform.CenterY);
                        var point = transform.Transform(centerPoint);
                        scaleTransform.CenterX = point.X;
                        scaleTransform.CenterY = point.Y;
                    }
                    copy.RenderTransform = renderTransform;
                    // The font is not scaled here, because the combined render transform already
                    // enlarges or shrinks the text.
                    isFontSizeSet = true;
                    copy.FontSize = original.FontSize;
                }
            }
        }
        if (!isFontSizeSet)
        {
            if (!double.IsNaN(original.FontSize))
            {
                copy.FontSize = original.FontSize * latestTotalLineThicknessAdjust;
            }
            // Runs only on the font-scaling route; on the other route the cloned render transform
            // must not be rebased a second time.
            ElementCopier.CopyWithTransform(transform, copy);
        }
        // Runs on both routes, so the copy is always placed at the mapped Canvas position.
        TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
        return copy;
    }
}
