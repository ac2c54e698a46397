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

    public FrameworkElement CreateCopy(Transform transform)
    {
        CreatePanel();
        ApplyTransform(transform);
        copy.Children.Clear();
        foreach (var child in original.Children)
        {
            if (child is Canvas)
            {
                PanelCopier panelCopier     = new PanelCopier((Canvas)child);
                FrameworkElement uiElement1 = panelCopier.CreateCopy(transform);
                copy.Children.Add(uiElement1);
            }
            else if (child is Shape)
            {
                ShapeCopier shapeCopier         = new ShapeCopier((Shape)child);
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
                ImageCopier imageConverter1 = new ImageCopier((Image)child);
                Image convertedImage = imageConverter1.CreateCopy(transform);
                copy.Children.Add(convertedImage);
            }
            else if (child is TextBox)
            {
                TextBoxCopier textBoxConverter1   = new TextBoxCopier((TextBox)child);
                TextBox convertedTextBox = textBoxConverter1.CreateCopy(transform);
                copy.Children.Add(convertedTextBox);
            }
            else if (child is ComboBox)
            {
                ComboBoxCopier comboBoxConverter1  = new ComboBoxCopier((ComboBox)child);
                ComboBox convertedComu = comboBoxConverter1.CreateCopy(transform);
                copy.Children.Add(convertedComu);
            }
        }
        return copy;
    }

    private void CreatePanel()
    {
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

    private void ApplyTransform(Transform transform)
    {
        ElementCopier.CopyWithTransform(transform, copy);
        TransformHelper.ApplyTransformToCanvasPosition(transform, copy);
    }
}
