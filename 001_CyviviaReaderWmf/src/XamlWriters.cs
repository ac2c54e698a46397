using System;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows;
using System.Windows.Markup.Primitives;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Cyvivia.Common.ReaderSvg;

/// <summary>
/// XmlEscaper escapes text so that it can be written into Xaml.
/// </summary>
internal partial class XmlEscaper
{
    /// <summary>
    /// EvaluationFirewallViewbox element does not contain any content and could be used in Xaml templates as a firewall
    /// that the Xaml reader/loader uses to stop evaluating any facts/meters that are contained inside the firewall element.
    /// </summary>
    public const string EvaluationFirewallViewboxName = "EvaluationFirewallViewbox";

    /// <summary>
    /// Contains the string to the element that can be served as a firewall to stop the evaluation of contained facts/meters.
    /// </summary>
    public const string EvaluationFirewallImageName = "EvaluationFirewallImage";

    
    /// <summary>
    /// A null input gives an empty string. Apostrophes pass through unchanged.
    /// </summary>
    public static string EscapeXml(string s)
    {
        if (s == null)
            return "";

        var result = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char curCh = s[i];
            // Control characters below a space and characters from 256 upward are written as
            // decimal references. A valid surrogate pair becomes one code point, so U+1F600 gives
            // "&#128512;". A lone surrogate is written as its own code unit value.
            if (curCh == '&')
                result.Append("&amp;");
            else if (curCh == '"')
                result.Append("&quot;");
            else if (curCh == '<')
                result.Append("&lt;");
            else if (curCh == '>')
                result.Append("&gt;");
            else if (curCh >= ' ' && curCh < 256)
                result.Append(curCh);
            else if (char.IsHighSurrogate(curCh) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                result.Append("&#" + char.ConvertToUtf32(curCh, s[++i]).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ";");
            else
                result.Append("&#" + ((int)(curCh)).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ";");
        }
        return result.ToString();
    }
}

/// <summary>
/// SilverlightWriter writes WPF 3 Path element as a Silverlight Path element.
/// </summary>
internal class SilverlightWriter : WpfXamlWriter
{
    /// <summary>
    /// When this is set, Path elements get a temporary Width and Height so that stroke overhang is
    /// not clipped.
    /// </summary>
    private bool _isSizeSetToPathElement;

    //
    // constructors
    //


    /// <summary>
    /// Initializes a new instance of the SilverlightWriter class.
    /// </summary>
    public SilverlightWriter(Cyvivia.Common.ReaderSvg.SilverlightXamlWriterSettings settings)
        : base(settings)
    {
        InitializePartiallySupportedProperties(settings);
    }

    /// <summary>
    /// Initializes a new instance of the SilverlightWriter class.
    /// </summary>
    public SilverlightWriter(Cyvivia.Common.ReaderSvg.SilverlightXamlWriterSettings settings, Cyvivia.Common.ReaderSvg.GeometrySettings geometrySettings)
        : base(settings, geometrySettings)
    {
        InitializePartiallySupportedProperties(settings);
    }

    private void InitializePartiallySupportedProperties(Cyvivia.Common.ReaderSvg.SilverlightXamlWriterSettings settings)
    {
        _isSizeSetToPathElement = settings.IsSizeSetToPathElement;

        // Both constructors set this in the same way.
        AllowFreeze = true;
    }

    /// <summary>
    /// WriteValue writes any value from the generated Viewbox element.
    /// It calls the base WriteValue to handle all the basic WPF values and
    /// then handles additional Silverlight specific handlings.
    /// </summary>
    /// <param name="parent">Parent object of the value</param>
    /// <param name="value">Value that is written</param>
    /// <param name="resultStringBuilder">StringBuilder where result can be appended</param>
    /// <param name="isNested">Flag that is passed to the base WriteValue</param>
    protected override void WriteObjectCore(object parent,
                                       object value,
                                       StringBuilder resultStringBuilder,
                                       bool isNested)
    {
        // This records that Width and Height were set on the live Path, so they can be cleared
        // once the base writer has written it.
        bool isWidthAndHeightSet = false;
        
        // This section can set Width and Height properties.
        // This is needed to have artificial geometry bounds for Path elements that have Stroke with StrokeLineJoin == Miter.
        if ((value is System.Windows.Shapes.Path) && _isSizeSetToPathElement && ((Path)value).Data != null && !((Path)value).Data.Bounds.IsEmpty)
        {
            var pathValue = value as System.Windows.Shapes.Path;

            double currentPathStrokeThickness;

            if (pathValue.Stroke != null)
            {
                // For example, StrokeThickness 2 with a miter Join and StrokeMiterLimit 10 gives 2
                // * 10 / 2 = 10.
                currentPathStrokeThickness = pathValue.StrokeThickness;

                // For LineJoinMiter the StrokeMiterLimit affects the join style
                if (pathValue.StrokeLineJoin == PenLineJoin.Miter)
                    currentPathStrokeThickness *= (pathValue.StrokeMiterLimit / 2);
            }
            else
            {
                currentPathStrokeThickness = 0;
            }

            // Note: Due to stroke position (it is typically half-inside and half-outside of the geometry), LineJoinMiter can overlap the outside
            //       of a paths bounds, and that can be clipped when porting between silverlight and wpf.

            double newWidth = pathValue.Data.Bounds.Right + currentPathStrokeThickness;

            // currentPath.Data.Bounds.Right can be negative in case of rectangle wmf
            if (newWidth < 0)
                newWidth = pathValue.Data.Bounds.Width + currentPathStrokeThickness;

            double newHeight = pathValue.Data.Bounds.Bottom + currentPathStrokeThickness;

            // currentPath.Data.Bounds.Bottom can be negative in case of rectangle wmf
            if (newHeight < 0)
                newHeight = pathValue.Data.Bounds.Height + currentPathStrokeThickness;

            // These set local values on the caller's object. The values are cleared after the base
            // write below.
            pathValue.Width = newWidth;
            pathValue.Height = newHeight;

            isWidthAndHeightSet = true;
        }
        else if ((value is VisualBrush) || 
                 (value is DrawingBrush))
        {
            // Silverlight does not support VisualBrush and DrawingBrush
            value = ((SilverlightXamlWriterSettings)Settings).FallbackBrush;
        }
        else if (value is ImageBrush)
        {
            // In SL 5 ImageBrush.ImageSource was changed from Uri member to BitmapImage - this should be handled.
            var imageBrushValue = (ImageBrush)value;
            // The ImageBrush is written by hand with only its ImageSource. If the source is not a
            // BitmapImage, the ImageSource element stays empty, because WriteBitmapImage returns
            // on null.
            resultStringBuilder.Append(this.Indent).Append("<ImageBrush>").AppendLine();
            IncreaseIndent();

            resultStringBuilder.Append(this.Indent).Append("<ImageBrush.ImageSource>").AppendLine();
            IncreaseIndent();
            WriteBitmapImage(imageBrushValue.ImageSource as BitmapImage, null, resultStringBuilder);
            DecreaseIndent();
            resultStringBuilder.Append(this.Indent).Append("</ImageBrush.ImageSource>").AppendLine();

            DecreaseIndent();
            resultStringBuilder.Append(this.Indent).Append("</ImageBrush>").AppendLine();

            return;
        }
        else if (value is Viewbox)
        {
            // This comes after the Path check, so a Path that is the child here is written without
            // the size adjustment.
            value = ((Viewbox)value).Child;
        }
        else if (value is PathGeometry)
        {
            // Silverlight does not support CompositeGeomety nor GeometryGroup.
            var pathGeometry = (PathGeometry)value;
            // Each figure is written through WriteObjectCore with a null parent. Properties of the
            // PathGeometry other than Figures are not written.
            resultStringBuilder.Append(this.Indent).Append("<PathGeometry>").AppendLine();
            IncreaseIndent();

            resultStringBuilder.Append(this.Indent).Append("<PathGeometry.Figures>").AppendLine();
            IncreaseIndent();

            foreach (PathFigure pathFigure in pathGeometry.Figures)
                WriteObjectCore(null, pathFigure, resultStringBuilder, false);

            DecreaseIndent();
            resultStringBuilder.Append(this.Indent).Append("</PathGeometry.Figures>").AppendLine();
            DecreaseIndent();

            resultStringBuilder.Append(this.Indent).Append("</PathGeometry>").AppendLine();

            return;
        }

        // Replaced brushes reach the base writer as the fallback brush from the settings.
        base.WriteObjectCore(parent, value, resultStringBuilder, isNested);

        if (isWidthAndHeightSet)
        {
            // Set back to avoid modification of the object
            var pathValue = (Path)value;
            // Image.WidthProperty and Image.HeightProperty are the inherited FrameworkElement
            // properties, so this clears the Path's own local Width and Height.
            pathValue.ClearValue(Image.WidthProperty);
            pathValue.ClearValue(Image.HeightProperty);
        }
    }

    /// <summary>
    /// Called by XamlWriter when any BitmapImage is found in the elements. 
    /// It checks the settings and adds any needed changes for the Silverlight.
    /// </summary>
    /// <param name="bitmapImage">BitmapImage that is found in wmf document.</param>
    /// <param name="imageFileName">Default image file name that may be inherited from parent image (in SL4 and avove, 'bmp' format does not have loader).</param>
    /// <param name="resultStringBuilder">StringBuilder where the result (Xaml code) can be appended.</param>
    protected override void WriteBitmapImage(BitmapImage bitmapImage, string imageFileName, StringBuilder resultStringBuilder)
    {
        if (bitmapImage == null)
            return;

        // The ImageBrush branch passes null, so a name is always produced there. A
        // ResolveImagePath callback takes priority. Otherwise the default format gets the running
        // index and "png", so a format of "img{0}.{1}" with index 3 gives "img3.png".
        if (string.IsNullOrEmpty(imageFileName))
        {
            if (Settings.ResolveImagePath != null)
            {
                imageFileName = Settings.ResolveImagePath(bitmapImage);
            }
            else
            {
                imageFileName = string.Format(Settings.DefaultImageUriFormatString, imageIndex, "png");
                // The index advances only when a default name is generated, so names from the
                // callback do not use numbers.
                imageIndex++;
            }
        }

        // The name goes into a double-quoted attribute, so it is escaped.
        resultStringBuilder.Append(string.Format("{0}<BitmapImage UriSource=\"{1}\"/>{2}", this.Indent, XmlEscaper.EscapeXml(imageFileName), Environment.NewLine));
    }
}

/// <summary>
/// WinRtWriter writes WPF 3 Path element as a WinRT Path element where only RectangleGeometry is supported.
/// </summary>
internal class WinRtWriter : WpfXamlWriter
{
    private bool _isSizeSetToPathElement;

    /// <summary>
    /// Initializes a new instance of the WinRtWriter class.
    /// </summary>
    public WinRtWriter(Cyvivia.Common.ReaderSvg.WinRtXamlWriterSettings settings)
        : base(settings)
    {
        InitializePartiallySupportedProperties(settings);
    }

    private void InitializePartiallySupportedProperties(Cyvivia.Common.ReaderSvg.WinRtXamlWriterSettings settings)
    {
        _isSizeSetToPathElement = settings.IsSizeSetToPathElement;

        AllowFreeze = true;
    }

    /// <summary>
    /// This works like the Silverlight writer, but RadialGradientBrush is also replaced by the
    /// fallback brush.
    /// </summary>
    protected override void WriteObjectCore(object parent,
                                       object value,
                                       StringBuilder resultStringBuilder,
                                       bool isNested)
    {
        bool isWidthAndHeightSet = false;

        // This section can set Width and Height properties.
        // This is needed to have artificial geometry bounds for Path elements that have Stroke with StrokeLineJoin == Miter.
        if ((value is System.Windows.Shapes.Path) && _isSizeSetToPathElement && ((Path)value).Data != null && !((Path)value).Data.Bounds.IsEmpty)
        {
            var pathValue = value as System.Windows.Shapes.Path;

            double currentPathStrokeThickness;

            if (pathValue.Stroke != null)
            {
                currentPathStrokeThickness = pathValue.StrokeThickness;

                // For LineJoinMiter the StrokeMiterLimit affects the join style
                if (pathValue.StrokeLineJoin == PenLineJoin.Miter)
                    currentPathStrokeThickness *= (pathValue.StrokeMiterLimit / 2);
            }
            else
            {
                currentPathStrokeThickness = 0;
            }

            // Note: Due to stroke position (it is typically half-inside and half-outside of the geometry), LineJoinMiter can overlap the outside
            //       of a paths bounds, and that can be clipped when porting between silverlight and wpf.

            double newWidth = pathValue.Data.Bounds.Right + currentPathStrokeThickness;

            // currentPath.Data.Bounds.Right can be negative in case of rectangle wmf
            if (newWidth < 0)
                newWidth = pathValue.Data.Bounds.Width + currentPathStrokeThickness;

            double newHeight = pathValue.Data.Bounds.Bottom + currentPathStrokeThickness;

            // currentPath.Data.Bounds.Bottom can be negative in case of rectangle wmf
            if (newHeight < 0)
                newHeight = pathValue.Data.Bounds.Height + currentPathStrokeThickness;

            pathValue.Width = newWidth;
            pathValue.Height = newHeight;

            isWidthAndHeightSet = true;
        }
        else if ((value is VisualBrush) || 
                 (value is DrawingBrush) || 
                 (value is RadialGradientBrush))
        {
            // VisualBrush, DrawingBrush and RadialGradientBrush are replaced by the fallback brush
            value = ((WinRtXamlWriterSettings)Settings).FallbackBrush;
        }
        else if (value is ImageBrush)
        {
            var imageBrushValue = (ImageBrush)value;
            resultStringBuilder.Append(this.Indent).Append("<ImageBrush>").AppendLine();
            IncreaseIndent();

            resultStringBuilder.Append(this.Indent).Append("<ImageBrush.ImageSource>").AppendLine();
            IncreaseIndent();
            WriteBitmapImage(imageBrushValue.ImageSource as BitmapImage, null, resultStringBuilder);
            DecreaseIndent();
            resultStringBuilder.Append(this.Indent).Append("</ImageBrush.ImageSource>").AppendLine();

            DecreaseIndent();
            resultStringBuilder.Append(this.Indent).Append("</ImageBrush>").AppendLine();

            return;
        }
        else if (value is Viewbox)
        {
            value = ((Viewbox)value).Child;
        }
        else if (value is PathGeometry)
        {
            // CompositeGeomety and GeometryGroup are not supported.
            var pathGeometry = (PathGeometry)value;
            resultStringBuilder.Append(this.Indent).Append("<PathGeometry>").AppendLine();
            IncreaseIndent();

            resultStringBuilder.Append(this.Indent).Append("<PathGeometry.Figures>").AppendLine();
            IncreaseIndent();

            foreach (PathFigure pathFigure in pathGeometry.Figures)
                WriteObjectCore(null, pathFigure, resultStringBuilder, false);

            DecreaseIndent();
            resultStringBuilder.Append(this.Indent).Append("</PathGeometry.Figures>").AppendLine();
            DecreaseIndent();

            resultStringBuilder.Append(this.Indent).Append("</PathGeometry>").AppendLine();
            return;
        }

        base.WriteObjectCore(parent, value, resultStringBuilder, isNested);

        if (isWidthAndHeightSet)
        {
            // Set back to avoid modification of the object
            var pathValue = (Path)value;
            pathValue.ClearValue(Image.WidthProperty);
            pathValue.ClearValue(Image.HeightProperty);
        }
    }
    
    protected override void WriteClipProperty(string info, StringBuilder resultStringBuilder, MarkupProperty property)
    {
        // A clip that is not a RectangleGeometry is still written, but inside an XML comment with
        // a note before it, so it has no effect in Windows Runtime.
        bool isPartialySupported = !(property.Value is System.Windows.Media.RectangleGeometry);

        if (isPartialySupported)
            resultStringBuilder.Append(this.Indent)
                               .Append("<!-- Only Rectangle clipping is supported in Windows Runtime -->\r\n")
                               .Append(this.Indent)
                               .Append("<!-- \r\n");

        WriteProperty(info, resultStringBuilder, property);

        if (isPartialySupported)
            resultStringBuilder.Append(this.Indent)
                               .Append(" -->\r\n");
    }

    protected override void WriteBitmapImage(BitmapImage bitmapImage, string imageFileName, StringBuilder resultStringBuilder)
    {
        if (bitmapImage == null)
            return;

        if (string.IsNullOrEmpty(imageFileName))
        {
            if (Settings.ResolveImagePath != null)
            {
                imageFileName = Settings.ResolveImagePath(bitmapImage);
            }
            else
            {
                imageFileName = string.Format(Settings.DefaultImageUriFormatString, imageIndex, "png");
                imageIndex++;
            }
        }

        resultStringBuilder.Append(string.Format("{0}<BitmapImage UriSource=\"{1}\"/>{2}", this.Indent, XmlEscaper.EscapeXml(imageFileName), Environment.NewLine));
    }
}
