/*
 * Recursively copies a Canvas and its children under a given transform. CreateCopy builds the new
 * panel with its layout copied and transformed, then sends each child by type to the matching
 * copier and adds the returned element in the original child order. A nested Canvas recurses with
 * the same transform. Children of any other type are not copied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

internal class PanelCopier
{
    private Panel original;
    private Panel copy;

    public PanelCopier(Panel original)
    {
        this.original = original;
    }

    /// <summary>
    /// Returns FrameworkElement so a nested copy can be added to its parent's Children like any
    /// other converted child.
    /// </summary>
    public FrameworkElement CreateCopy(Transform transform)
    {
        CreatePanel();
        ApplyTransform(transform);
        copy.Children.Clear();
        foreach (var child in original.Children)
        {
            if (child is Canvas)
            {
                // The same transform is passed down, so every level of nesting is mapped by the
                // one transform, not by a product of transforms.
                PanelCopier panelCopier = new PanelCopier((Canvas)child);
                FrameworkElement convertedPanel = panelCopier.CreateCopy(transform);
                copy.Children.Add(convertedPanel);
            }
            else if (child is Shape)
            {
                ShapeCopier shapeCopier = new ShapeCopier((Shape)child);
                Shape convertedShape = shapeCopier.CreateCopy(transform);
                copy.Children.Add(convertedShape);
            }
            else if (child is TextBlock)
            {
                TextBlockCopier textBlockCopier = new TextBlockCopier((TextBlock)child);
                TextBlock convertedTB = textBlockCopier.CreateCopy(transform);
                copy.Children.Add(convertedTB);
            }
            else if (child is Image)
            {
                ImageCopier imageCopier = new ImageCopier((Image)child);
                Image convertedImage = imageCopier.CreateCopy(transform);
                copy.Children.Add(convertedImage);
            }
            else if (child is TextBox)
            {
                TextBoxCopier textBoxCopier = new TextBoxCopier((TextBox)child);
                TextBox convertedTextBox = textBoxCopier.CreateCopy(transform);
                copy.Children.Add(convertedTextBox);
            }
            else if (child is ComboBox)
            {
                ComboBoxCopier comboBoxCopier = new ComboBoxCopier((ComboBox)child);
                ComboBox convertedComboBox = comboBoxCopier.CreateCopy(transform);
                copy.Children.Add(convertedComboBox);
            }
        }
        return copy;
    }

    private void CreatePanel()
    {
        // Only a Canvas gets a new panel; for any other panel type copy stays null.
        if (original is Canvas)
        {
            copy = new Canvas();
        }
        else
        {
            copy = null;
        }
        if (copy != null)
        {
            ElementCopier.CopyLayout(original, copy);
        }
    }

    /// <summary>
    /// Size, render transform and clip are mapped before the canvas position, the same order the
    /// control copiers use.
    /// </summary>
    private void ApplyTransform(Transform transform)
    {
        ElementCopier.CopyWithTransform(transform, copy);
        TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
    }
}
