/*
 * Turns a WPF object tree into Windows Runtime XAML by overriding hooks of WpfXamlWriter. Before
 * an object reaches the base writer, this class may do one of several things: give a Path a
 * temporary size from its geometry bounds, swap some brushes for the settings' fallback brush,
 * unwrap a Viewbox to its child, or write ImageBrush and PathGeometry markup itself. A clip that
 * is not a rectangle is still written, but inside an XML comment. A bitmap becomes a BitmapImage
 * element whose UriSource comes from a given name, the settings' resolver, or a numbered default
 * name.
 */
using System;
using System.Windows;
using System.Text;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Markup.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Cyvivia.Common;
using Cyvivia.Common.ReaderSvg;

/// <summary>
/// A XAML serializer that writes Windows Runtime XAML.
/// </summary>
internal class WinRtXamlWriter : WpfXamlWriter
{
    /// <summary>
    /// Type constructor.
    /// </summary>
    public WinRtXamlWriter(WinRtXamlWriterSettings settings) : base(settings)
    {
        _isSizeSetToPathElement = settings.IsSizeSetToPathElement;
        AllowFreeze = true;
    }

    private bool _isSizeSetToPathElement;

    /// <summary>
    ///   Hook to allow derived classes to alter the object stack before the _builder call is made.
    /// </summary>
    /// <param name="parentObject"></param>
    /// <param name="instance">Object about to be serialized.</param>
    /// <param name="_builder">Output buffer.</param>
    /// <param name="dictionaryKey">Whether or not to a dictionary key instead of a regular element.</param>
    protected override void WriteObjectCore(object parentObject, object instance, StringBuilder _builder, bool dictionaryKey)
    {
        bool isSizeSet = false;

        // Sizing happens only when the setting is on and the geometry has non-empty bounds; a Path
        // with null Data goes to the base writer unchanged.
        if (instance is Path && _isSizeSetToPathElement && ((Path)instance).Data != null && !((Path)instance).Data.Bounds.IsEmpty)
        {
            Path path = (Path)instance;
            double thickness = 0;
            if (path.Stroke != null)
            {
                thickness = path.StrokeThickness;
                // With a miter join the stroke allowance is the thickness times half the miter
                // limit, e.g. thickness 2 and limit 10 give 10 added past the bounds.
                if (path.StrokeLineJoin == PenLineJoin.Miter)
                    thickness *= path.StrokeMiterLimit / 2; // this is max value added for one side
            }

            // The size runs from the origin to the far edge of the bounds plus the stroke
            // allowance; if that is negative the bounds' own extent is used instead. Example:
            // Right 100 and thickness 1 give width 101, while Right -20 and Width 30 give 31.
            double width = path.Data.Bounds.Right + thickness;
            if (width < 0) 
                width = path.Data.Bounds.Width + thickness;

            double height = path.Data.Bounds.Bottom + thickness;
            if (height < 0) 
                height = path.Data.Bounds.Height + thickness;

            path.Width = width;
            path.Height = height;

            isSizeSet = true;
        }
        else if (instance is VisualBrush || instance is DrawingBrush || instance is RadialGradientBrush)
        {
            // These brushes are replaced by the fallback brush from the settings, and the base
            // writer then serializes that brush in their place.
            instance = ((WinRtXamlWriterSettings)settings).FallbackBrush;
        }
        else if (instance is ImageBrush)
        {
            ImageBrush imageBrush = (ImageBrush)instance;

            // ImageBrush is written by hand so its source becomes a BitmapImage element, then the
            // method returns without the base writer, so no other ImageBrush property is emitted.
            _builder.Append(Indent).Append("<ImageBrush>").AppendLine();

            IncreaseIndent();

            _builder.Append(Indent).Append("<ImageBrush.ImageSource>").AppendLine();

            IncreaseIndent();

            WriteBitmapImage(imageBrush.ImageSource as BitmapImage, null, _builder);

            DecreaseIndent();

            _builder.Append(Indent).Append("</ImageBrush.ImageSource>").AppendLine();

            DecreaseIndent();

            _builder.Append(Indent).Append("</ImageBrush>").AppendLine();

            return;
        }
        else if (instance is Viewbox) // in case we have Image or DrawingImage inside Viewbox (that is because Silverlight 4 does not support setting stretch for Image nor DrawingImage)
        {
            // The Viewbox element itself is dropped and only its child is passed on to the base
            // writer.
            instance = ((Viewbox)instance).Child;
        }
        else if (instance is PathGeometry)
        {
            PathGeometry g = (PathGeometry)instance;

            _builder.Append(Indent).Append("<PathGeometry>").AppendLine();
            IncreaseIndent();


            _builder.Append(Indent).Append("<PathGeometry.Figures>").AppendLine();
            IncreaseIndent();

            // Each figure re-enters this method, so it passes through the same substitutions
            // before the base writer sees it.
            foreach (PathFigure fig in g.Figures)
            {
                WriteObjectCore(null, fig, _builder, false);
            }

            DecreaseIndent();

            _builder.Append(Indent).Append("</PathGeometry.Figures>").AppendLine();
            DecreaseIndent();

            _builder.Append(Indent).Append("</PathGeometry>").AppendLine();

            return;
        }

        base.WriteObjectCore(parentObject, instance, _builder, dictionaryKey);

        // The temporary Width and Height are removed as local values once serialization has read
        // them.
        if (isSizeSet)
        {
            Path path = (Path)instance;

            path.ClearValue(FrameworkElement.WidthProperty);
            path.ClearValue(FrameworkElement.HeightProperty);
        }
    }

    protected override void WriteClipProperty(string parentTypeName, StringBuilder _builder, MarkupProperty property)
    {
        // Any clip other than a RectangleGeometry is preceded by a note and wrapped in an XML
        // comment, so it has no effect in the output.
        bool isUnsupportedClipping = !(property.Value is RectangleGeometry);

        if (isUnsupportedClipping)
            _builder.Append(Indent).Append("<!-- Only Rectangle clipping is supported in Windows Runtime -->\r\n")
                    .Append(Indent).Append("<!-- \r\n");

        WriteProperty(parentTypeName, _builder, property);

        if (isUnsupportedClipping)
            _builder.Append(Indent).Append(" -->\r\n");
    }

    /// <summary>
    /// Writes a BitmapImage element that references the image.
    /// </summary>
    /// <param name="bitmapImage">Bitmapimage that is written</param>
    /// <param name="imageFilename">Image filename</param>
    /// <param name="_builder">XAML _builder.</param>
    protected override void WriteBitmapImage(BitmapImage bitmapImage, string imageFilename, StringBuilder _builder)
    {
        if (bitmapImage != null)
        {
            // A caller-supplied filename is used first; otherwise the resolver callback is asked,
            // and only without one is a name formatted with the running imageIndex and "png", so
            // successive images get 0, 1 and so on. A null bitmap writes nothing.
            if (string.IsNullOrEmpty(imageFilename))
            {
                if (settings.ResolveImagePath != null)
                {
                    imageFilename = settings.ResolveImagePath(bitmapImage);
                }
                else
                {
                    imageFilename = string.Format(settings.DefaultImageUriFormatString, imageIndex, "png");
                    imageIndex++;
                }
            }

            _builder.Append(string.Format("{0}<BitmapImage UriSource=\"{1}\"/>{2}", Indent, XmlEscaper.EscapeXmlText(imageFilename), Environment.NewLine));
        }
    }
}
