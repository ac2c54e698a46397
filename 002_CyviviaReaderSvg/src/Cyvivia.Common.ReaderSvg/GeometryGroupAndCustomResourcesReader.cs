/*
 * Declares a settings contract of counts, start indexes and key format strings for solid-colour
 * brush and pen resources, two delegate types that map either an object plus an XML tag or a
 * BitmapSource to a string, and an enum of three text export choices.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;

namespace Cyvivia.Common.ReaderSvg
{
    /// <summary>
    /// IResourceXamlWriterSettings
    /// </summary>
    public interface IResourceXamlWriterSettings
    {
        int ResourcesCountLimit { get; set; }
        int ResourcesBrushStartIndex { get; set; }
        int ResourcesPenStartIndex { get; set; }
        string ResourcesSolidColorBrushKeyFormatString { get; set; }
        string ResourcesPenKeyFormatString { get; set; }
        /// <summary>
        /// Because this is a settable delegate property, it can hold null or any method that takes
        /// the referenced object and the element's XML tag and returns a key string.
        /// </summary>
        ResolveResourceKeyDelegate ResolveResourceKey { get; set; }
    }

    /// <summary>
    /// ResolveResourceKeyDelegate
    /// </summary>
    public delegate string ResolveResourceKeyDelegate(Object refObj, string eleXmlTag);

    /// <summary>
    /// ResolveImagePathDelegate
    /// </summary>
    public delegate string ResolveImagePathDelegate(BitmapSource bitmapSource);

    /// <summary>
    /// GeometryTextExportType
    /// </summary>
    public enum GeometryTextExportType
    {
        RemoveText,
        GlyphRun,
        PathGeometry
    }

}
