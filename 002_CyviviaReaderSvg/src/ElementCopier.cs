/*
 * Shared helpers for the copier classes. CopyLayout copies name, size, alignment, margin, tooltip,
 * clip, effect, visibility, opacity, both transforms and canvas position from one element to
 * another. CopyWithTransform then maps the target's size, render transform and clip through a
 * given transform, so callers run CopyLayout first and CopyWithTransform on its result.
 */
using System.Windows;
using System.Windows.Media;

internal class ElementCopier
{
    public static void CopyLayout(FrameworkElement source, FrameworkElement target)
    {
        if (target.Name != source.Name)
        {
            target.Name = source.Name;
        }
        // NaN is automatic sizing, so it is not copied and the target keeps its default.
        if (!double.IsNaN(source.Width))
        {
            target.Width = source.Width;
        }
        if (!double.IsNaN(source.Height))
        {
            target.Height = source.Height;
        }
        if (target.HorizontalAlignment != source.HorizontalAlignment)
        {
            target.HorizontalAlignment = source.HorizontalAlignment;
        }
        if (target.VerticalAlignment != source.VerticalAlignment)
        {
            target.VerticalAlignment = source.VerticalAlignment;
        }
        if (target.Margin != source.Margin)
        {
            target.Margin = source.Margin;
        }
        if (target.ToolTip != source.ToolTip)
        {
            target.ToolTip = source.ToolTip;
        }
        if (target.Clip != source.Clip)
        {
            target.Clip = source.Clip;
        }
        if (target.Effect != source.Effect)
        {
            target.Effect = source.Effect;
        }
        if (target.SnapsToDevicePixels != source.SnapsToDevicePixels)
        {
            target.SnapsToDevicePixels = source.SnapsToDevicePixels;
        }
        if (target.Visibility != source.Visibility)
        {
            target.Visibility = source.Visibility;
        }
        if (target.Opacity != source.Opacity)
        {
            target.Opacity = source.Opacity;
        }
        if (target.RenderTransformOrigin != source.RenderTransformOrigin)
        {
            target.RenderTransformOrigin = source.RenderTransformOrigin;
        }
        // Both transforms are assigned without a comparison; CopyWithTransform may later replace
        // the render transform.
        target.LayoutTransform = source.LayoutTransform;
        target.RenderTransform = source.RenderTransform;
        CanvasLayout.CopyPosition(source, target);
    }

    public static void CopyWithTransform(Transform transform, FrameworkElement target)
    {
        TransformHelper.ApplyTransformToSize(transform, target);
        // A null or identity render transform is left unchanged; any other one is rebased onto the
        // given transform by TransformRebaser.
        if (target.RenderTransform != null)
        {
            if (!target.RenderTransform.Value.IsIdentity)
            {
                TransformRebaser rebaser = new TransformRebaser(target.RenderTransform);
                target.RenderTransform = rebaser.Rebase(transform);
            }
        }
        // The clip is rebuilt with its points mapped through the transform, so it keeps covering
        // the same part of the moved element.
        if (target.Clip != null)
        {
            target.Clip = GeometryTransformer.TransformGeometry(transform, target.Clip);
        }
    }
}
