/*
 * Builds a new TextBlock from an existing one under a given transform. Layout, text and the
 * typographic properties are copied, and line height and font size are multiplied by the factor
 * from TransformHelper.GetScaleFactor. Size, render transform, clip and canvas position are then
 * mapped through the transform. Unlike the TextBox and ComboBox copiers, it never combines the
 * scale into the element's own render transform, so the font is scaled every time it has a size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal class TextBlockCopier
{
    private TextBlock original;
    private TextBlock copy;

    public TextBlockCopier(TextBlock original)
    {
        this.original = original;
    }

    public TextBlock CreateCopy(Transform transform)
    {
        // One factor scales both the line height and the font size, so their ratio is kept.
        var latestTotalLineThicknessAdjust = TransformHelper.GetScaleFactor(transform);
        copy = new TextBlock();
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
        if (copy.TextTrimming != original.TextTrimming)
        {
            copy.TextTrimming = original.TextTrimming;
        }
        if (copy.TextWrapping != original.TextWrapping)
        {
            copy.TextWrapping = original.TextWrapping;
        }
        // Empty or null collections are skipped; non-empty ones are assigned as the same
        // collection objects, not cloned.
        if (original.TextEffects != null && original.TextEffects.Count > 0)
        {
            copy.TextEffects = original.TextEffects;
        }
        if (original.TextDecorations != null && original.TextDecorations.Count > 0)
        {
            copy.TextDecorations = original.TextDecorations;
        }
        // NaN is the automatic line height, so it stays unset and follows the font.
        if (!double.IsNaN(original.LineHeight))
        {
            copy.LineHeight = original.LineHeight * latestTotalLineThicknessAdjust;
        }
        if (!double.IsNaN(original.FontSize))
        {
            var fontSize = original.FontSize * latestTotalLineThicknessAdjust;
            // Results below 0.004 are raised to 0.004, because WPF rejects a FontSize of zero or
            // less: size 12 with a factor of 0.0001 gives 0.0012, which is raised, and a factor of
            // 0 or a negative factor lands here too.
            if (fontSize < 0.004)
            {
                fontSize = 0.004;
            }
            copy.FontSize = fontSize;
        }
        // Font properties are set before this call; it maps only size, render transform and clip.
        ElementCopier.CopyWithTransform(transform, copy);
        TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
        return copy;
    }
}
