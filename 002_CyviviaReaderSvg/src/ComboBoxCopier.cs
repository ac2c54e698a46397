/*
 * Builds a new ComboBox from an existing one, with its geometry mapped through a given transform.
 * CreateCopy copies layout through ElementCopier.CopyLayout, moves the original's non-null items
 * into the copy, and copies the appearance properties. It then takes one of two routes: it
 * multiplies the transform's scale into a clone of the original's render transform and keeps the
 * font size, or it scales the font and passes size, render transform and clip through
 * ElementCopier.CopyWithTransform. The canvas position is mapped last on both routes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal class ComboBoxCopier
{
    /// <summary>
    /// Source control; CreateCopy takes its non-null items out of it.
    /// </summary>
    private ComboBox original;
    private ComboBox copy;

    public ComboBoxCopier(ComboBox comboBox)
    {
        original = comboBox;
    }

    public ComboBox CreateCopy(Transform transform)
    {
        // This multiplier is used for FontSize only when the render-transform route below is not
        // taken.
        var latestTotalLineThicknessAdjust = TransformHelper.GetScaleFactor(transform);
        copy = new ComboBox();
        ElementCopier.CopyLayout(original, copy);
        if (original.Items != null && original.Items.Count > 0)
        {
            // Read before any item is removed, because removing items from the original changes
            // its SelectedIndex.
            var selectedIndex = original.SelectedIndex;
            var items = new List<object>();
            // Walks backwards so RemoveAt does not shift the indexes still to be visited, and
            // Insert(0) puts the items back in their first order: A,B,C are visited as C,B,A and
            // the list ends up as A,B,C. Null items stay in the original and are not copied.
            for (var i = original.Items.Count - 1; i >= 0; i--)
            {
                var item = original.Items[i];
                if (item != null)
                {
                    original.Items.RemoveAt(i);
                    items.Insert(0, item);
                }
            }
            foreach (var movedItem in items)
            {
                copy.Items.Add(movedItem);
            }
            // -1 means nothing is selected, so the copy keeps its default selection.
            if (selectedIndex != -1)
            {
                copy.SelectedIndex = selectedIndex;
            }
        }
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
        var isFontSizeSet = false;
        if (original.RenderTransform != null)
        {
            if (!original.RenderTransform.Value.IsIdentity)
            {
                ScaleTransform scale = null;
                // Cloned so the copy gets its own render transform object instead of the
                // original's.
                var renderTransform = original.RenderTransform.Clone();
                scale = TransformHelper.GetScaleTransform(transform);
                var renderScale = TransformHelper.GetScaleTransform(renderTransform);
                // Scales are combined only when both the given transform and the cloned render
                // transform yield a ScaleTransform and the clone is not a MatrixTransform; in
                // every other case the font-scaling route below runs.
                if (scale != null && renderScale != null && !(renderTransform is MatrixTransform))
                {
                    // Scales multiply per axis: a render ScaleX of 2 under a transform ScaleX of
                    // 0.5 gives 1.
                    renderScale.ScaleX *= scale.ScaleX;
                    renderScale.ScaleY *= scale.ScaleY;
                    // A NaN center or a center at (0,0) is left as is; any other center is mapped
                    // through the transform so the scale pivots about the moved point.
                    if (!double.IsNaN(renderScale.CenterX) && !double.IsNaN(renderScale.CenterY) && (renderScale.CenterX != 0 || renderScale.CenterY != 0))
                    {
                        Point centerPoint = new Point(renderScale.CenterX, renderScale.CenterY);
                        var transformedCenter = transform.Transform(centerPoint);
                        renderScale.CenterX = transformedCenter.X;
                        renderScale.CenterY = transformedCenter.Y;
                    }
                    copy.RenderTransform = renderTransform;
                    // The combined render transform already carries the scale, so the font keeps
                    // its original size, and the flag skips CopyWithTransform below.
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
            ElementCopier.CopyWithTransform(transform, copy);
        }
        TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
        return copy;
    }
}
