/*
 * Builds a new Image that shares the original's Source, copies its layout and stretch settings,
 * then maps size, render transform, clip and canvas position through the given transform, in that
 * order.
 */
using System.Windows.Controls;
using System.Windows.Media;

internal class ImageCopier
{
    private Image original;
    private Image copy;

    public ImageCopier(Image original)
    {
        this.original = original;
    }

    public Image CreateCopy(Transform transform)
    {
        copy = new Image();
        ElementCopier.CopyLayout(original, copy);
        copy.Source    = original.Source;
        if (original.Stretch != copy.Stretch)
        {
            copy.Stretch    = original.Stretch;
        }
        if (original.StretchDirection != copy.StretchDirection)
        {
            copy.StretchDirection = original.StretchDirection;
        }
        ElementCopier.CopyWithTransform(transform, copy);
        TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
        return copy;
    }
}
