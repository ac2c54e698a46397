using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Cyvivia.Common.ReaderSvg;

namespace Cyvivia.Utility.ReaderSvg
{
    /// <summary>
    /// Class that can read SVGs and add them to a ResourceDictionary.
    /// There are two main methods:
    ///     AddFile(string fileName)
    /// and
    ///     AddGeometryFile(string fileName, GeometrySettings geometrySettings)
    /// 
    /// AddFile (and AddStream) add Viewbox objects to the ResourceDictionary.
    /// AddGeometryFile (and AddGeometryStream) use the GeometrySettings and add geometries to the ResourceDictionary.
    /// </summary>
    public class ResourceDictionaryWriter
    {
        /// <summary>
        /// Created on the first geometry call and then kept, so its pen cache and the counts it
        /// shares with this writer carry over from file to file until Reset.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PageRenderer _geometrySettingsCommonSolidColorBrushesResource;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IFormatter _resourceWriter;


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _resourcesXamls;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string SchemaPresentation = @"xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" xmlns:PresentationOptions=""http://schemas.microsoft.com/winfx/2006/xaml/presentation/options""";

        /// <summary>
        /// Holds the caller's resolver only while CreateSingleResourceDictionaryFile runs. It is a
        /// single field, so that method must not be re-entered.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Cyvivia.Common.ReaderSvg.ResolveResourceKeyDelegate _oldResolveResourceKey;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _recommendedResourceIndex;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _readFileName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _rootResourceIndex;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private HashSet<string> _rootResourceKeys;

        /// <summary>
        /// These usage counts are shared with the renderer through RestoreCounts. They accumulate
        /// over all added files and feed the common resources that GetXaml writes.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<Pen, int> _penDictForResource;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<Color, int> _brushDictForResource;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private WpfXamlWriter WpfResourceWriter
        {
            // Null when the formatter is not a WpfXamlWriter, so every use is null-checked.
            get { return _resourceWriter as WpfXamlWriter; }
        }

        /// <summary>
        /// Gets or sets the used SVG reader instance that does all the reading.
        /// </summary>
        public Cyvivia.ReaderSvg UsedSvgReader
        {
            get { return _usedSvgReader; }
            protected set { _usedSvgReader = value; }
        }
        private Cyvivia.ReaderSvg _usedSvgReader;


        /// <summary>
        /// Gets or sets geometry settings
        /// </summary>
        public GeometrySettings GeometrySettings { get { return _geometrySettings; }  set { _geometrySettings = value; } }
        private GeometrySettings _geometrySettings;

        /// <summary>
        /// Gets or sets settings that determine how the result will be exported to XAML format
        /// </summary>
        public BaseXamlWriterSettings XamlWriterSettings { get { return _xamlWriterSettings; } private set { _xamlWriterSettings = value; } }
        private BaseXamlWriterSettings _xamlWriterSettings;

        /// <summary>
        /// ResourceDictionaryWriter constructor
        /// </summary>
        public ResourceDictionaryWriter()
        {
            UsedSvgReader = CreateReaderSvg();

            Cyvivia.ReaderSvg.IsProVersionActive(true);

            // Reset does nothing else but define the new List objects
            Reset();

            // Create XAML writer and change the settings for resource dictionaries
            XamlWriterSettings = CreateXamlWriterSettings();
            // Must run before the formatter below is created, because the formatter is handed this
            // settings instance.
            ChangeXamlWriterSettingsForSinlgeResourceDictionaryFile();

            // SilverlightXamlWriterSettings derives from WpfXamlWriterSettings. It has to be
            // tested first, or Silverlight settings would fall through to a WpfXamlWriter.
            if (XamlWriterSettings is SilverlightXamlWriterSettings)
                _resourceWriter = new SilverlightXamlWriter(XamlWriterSettings as SilverlightXamlWriterSettings);
            else if (XamlWriterSettings is WinRtXamlWriterSettings)
                _resourceWriter = new WinRtXamlWriter(XamlWriterSettings as WinRtXamlWriterSettings);
            else
                _resourceWriter = new WpfXamlWriter((XamlWriterSettings as WpfXamlWriterSettings));
        }

        /// <summary>
        /// This method is called within constructor (before it is called the UsedSvgReader property is already set).
        /// Override this method and return other settings (SilverlightXamlWriterSettings or WpfXamlWriterSettings).
        /// In overriden method you can also cal the base implementation and then modify the returned instance.
        /// </summary>
        protected virtual BaseXamlWriterSettings CreateXamlWriterSettings()
        {
            return new WpfXamlWriterSettings();
        }

        private void ChangeXamlWriterSettingsForSinlgeResourceDictionaryFile()
        {
            XamlWriterSettings.NamedObjects = null;
            XamlWriterSettings.RootObject = ""; // Write as ResourceDictionary
            XamlWriterSettings.XamlNamespace = "";
            XamlWriterSettings.StartComment = "";
            XamlWriterSettings.WriteElementNames = false;
            XamlWriterSettings.WriteRootObjectResouceKey = true;
            XamlWriterSettings.StartIndent = XamlWriterSettings.IndentStep;
        }

        /// <summary>
        /// This method is called within constructor to create the reader that is set to the UsedSvgReader property.
        /// Override this method to create another ReaderSvg instance.
        /// </summary>
        protected virtual Cyvivia.ReaderSvg CreateReaderSvg()
        {
            return new Cyvivia.ReaderSvg();
        }


        private void ProcessGeometrySettings(GeometrySettings geometrySettings)
        {
            GeometrySettings = geometrySettings;


            if (GeometrySettings != null)
            {
                // Set to settings for the resource writer so it knows how to resolve resource key
                if (WpfResourceWriter != null)
                    WpfResourceWriter.ResourceSettings = GeometrySettings;

                // Later calls only swap the settings on the existing renderer. Its cached pens and
                // shared counts stay in place.
                if (_geometrySettingsCommonSolidColorBrushesResource == null)
                {
                    _geometrySettingsCommonSolidColorBrushesResource = new PageRenderer(GeometrySettings);
                    // RestoreCounts hands over the writer's own dictionaries, so every count the
                    // renderer records lands directly in _brushDictForResource and
                    // _penDictForResource.
                    _geometrySettingsCommonSolidColorBrushesResource.RestoreCounts(_brushDictForResource, _penDictForResource);
                }
                else
                {
                    _geometrySettingsCommonSolidColorBrushesResource.Settings = GeometrySettings;
                }
            }
        }

        /// <summary>
        /// Reset must be called prior to reading a new file or
        /// </summary>
        public void Reset()
        {
            // In the constructor the formatter and renderer do not exist yet, so this call only
            // creates the collections.
            _resourcesXamls = new List<string>();
            _recommendedResourceIndex = 0;

            _rootResourceIndex = 0;
            _rootResourceKeys = new HashSet<string>();


            // New dictionaries replace the old ones, so the renderer is pointed at them again
            // below. Otherwise it would keep counting into the discarded ones.
            _penDictForResource = new Dictionary<Pen, int>();
            _brushDictForResource = new Dictionary<Color, int>();

            if (_geometrySettingsCommonSolidColorBrushesResource != null)
            {
                // Clearing the renderer's caches also drops the pens cached for earlier files, so
                // they are not reused after the reset.
                _geometrySettingsCommonSolidColorBrushesResource.ResetCaches();
                _geometrySettingsCommonSolidColorBrushesResource.RestoreCounts(_brushDictForResource, _penDictForResource);
            }

            if (WpfResourceWriter != null)
                WpfResourceWriter.ResetResources();
        }

        /// <summary>
        /// Adds the specified svg file to the ResourceDictionary
        /// </summary>
        /// <param name="fileName">name of the file to add (SVG or SVGZ - zipped SVG)</param>
        /// <returns>Viewbox with the read SVG image</returns>
        public Viewbox AddFile(string fileName)
        {
            // A null or empty name adds nothing and returns null.
            if (string.IsNullOrEmpty(fileName)) return null;

            // The file name becomes the top-level resource key in GetRootResourceKey.
            _readFileName = fileName;

            var newSvgImage = ReadSvgFile(fileName);

            CreateSingleResourceDictionaryFile(newSvgImage, false);

            return newSvgImage;
        }

        /// <summary>
        /// Calls the UsedSvgReader.Read method and returns the result.
        /// Derived class can override this method and modify it so it does ReadComplex but still return Viewbox instance.
        /// </summary>
        /// <param name="fileName"></param>
        protected virtual Viewbox ReadSvgFile(string fileName)
        {
            return UsedSvgReader.Read(fileName);
        }

        /// <summary>
        /// Adds the specified svg file in the form of a stream to the ResourceDictionary
        /// </summary>
        /// <param name="stream">Stream with SVG content (SVG or SVGZ - zipped SVG)</param>
        /// <returns>Viewbox with the read SVG image</returns>
        public Viewbox AddStream(Stream stream)
        {
            // Without a file name the key is built from the root object's type name and the
            // running index, e.g. Viewbox2.
            _readFileName = null;

            var newSvgImage = ReadSvgStream(stream);

            CreateSingleResourceDictionaryFile(newSvgImage, false);

            return newSvgImage;
        }

        /// <summary>
        /// Calls the UsedSvgReader.Read method and returns the result.
        /// Derived class can override this method and modify it so it does ReadComplex but still return Viewbox instance.
        /// </summary>
        /// <param name="stream"></param>
        protected virtual Viewbox ReadSvgStream(Stream stream)
        {
            return UsedSvgReader.Read(stream);
        }

        /// <summary>
        /// Adds the specified svg file to the ResourceDictionary
        /// </summary>
        /// <param name="fileName">name of the file to add (SVG or SVGZ - zipped SVG)</param>
        /// <param name="geometrySettings">GeometrySettings defines what are the basic shapes.</param>
        /// <returns>Image created from the geometries of the read SVG image.</returns>
        public Image AddGeometryFile(string fileName, GeometrySettings geometrySettings)
        {
            if (string.IsNullOrEmpty(fileName)) return null;

            _readFileName = fileName;

            ProcessGeometrySettings(geometrySettings);

            // This check comes after ProcessGeometrySettings, so a null argument has already
            // cleared GeometrySettings when the exception is thrown.
            if (geometrySettings == null)
                throw new Exception("Specify GeometrySettings in the ResourceDictionaryWriter constructor before calling AddGeometryFile!");

            var viewbox = ReadSvgFile(fileName);

            return CreateSingleResourceDictionaryFile(viewbox, true) as Image;
        }

        /// <summary>
        /// Adds the specified svg file in the form of a stream to the ResourceDictionary
        /// </summary>
        /// <param name="stream">Stream with SVG content (SVG or SVGZ - zipped SVG)</param>
        /// <param name="geometrySettings">GeometrySettings defines what are the basic shapes.</param>
        /// <returns>Image created from the geometries of the read SVG image.</returns>
        public Image AddGeometryStream(Stream stream, GeometrySettings geometrySettings)
        {
            _readFileName = null;   // no file name

            ProcessGeometrySettings(geometrySettings);

            if (geometrySettings == null)
                throw new Exception("Specify GeometrySettings in the ResourceDictionaryWriter constructor before calling AddGeometryStream!");

            var viewbox = ReadSvgStream(stream);

            return CreateSingleResourceDictionaryFile(viewbox, true) as Image;
        }
        
        /// <summary>
        /// Returns a complete ResouceDictionary file for all files that were added with AddFile or AddGeometryFile method calls.
        /// </summary>
        public virtual string GetXaml()
        {
            var sb = new StringBuilder();

            // Add comment that this ResourceDictionary is generated with Cyvivia.ReaderSvg converter
            sb.Append("<!-- Converted from svg or svgz with Cyvivia.ReaderSvg. See www.svgtools.example for more WPF and Silverlight tools.-->").AppendLine();

            // Common resources follow the opening tag directly, so they come before every per-file
            // entry that refers to them.
            sb.Append("<ResourceDictionary ").Append(SchemaPresentation).Append(">").AppendLine();

            // Common resources
            var wpfWriter = WpfResourceWriter;
            // Nothing is cleared here. GetXaml can be called repeatedly and returns everything
            // added since the last Reset.
            if (wpfWriter != null)
            {
                if ((_brushDictForResource.Count > 0) || (_penDictForResource.Count > 0)) // if have anything to write as common resources
                {
                    wpfWriter.SetResourceUsageCounts(_brushDictForResource, _penDictForResource, true);
                    wpfWriter.WriteResources("ResourceDictionary", sb);
                }
            }

            foreach (var xamlResource in _resourcesXamls)
            {
                sb.Append(xamlResource);
            }

            sb.Append("</ResourceDictionary>");

            return sb.ToString();
        }

        private object CreateSingleResourceDictionaryFile(Viewbox viewbox, bool createGeometry)
        {
            string newResourceXaml = null;

            Image image = null; // Image is returned only if createGeometry is true;

            // Resolve resource keys from outside
            if (GeometrySettings != null)
            {
                // Our callback is installed only for this call. The finally block restores the
                // caller's resolver even when reading or formatting throws, and
                // ResolveResourceKeyCallback still forwards to it.
                _oldResolveResourceKey = GeometrySettings.ResolveResourceKey;
                GeometrySettings.ResolveResourceKey = ResolveResourceKeyCallback;
            }

            object resourceObj;

            try 
            {
                if (createGeometry)
                {
                    // SilverlightXamlWriterSettings derives from WpfXamlWriterSettings and passes
                    // this check.
                    if (!(XamlWriterSettings is WpfXamlWriterSettings))
                        throw new InvalidOperationException("Geometries can be only used with WpfXamlWriterSettings!");

                    // false means no transparent size-preserving rectangle is added to the
                    // geometry.
                    image = _geometrySettingsCommonSolidColorBrushesResource.ConvertViewbox(viewbox, false);

                    // We need to init common brushes after the geometries are created
                    WpfResourceWriter.SetResourceUsageCounts(_brushDictForResource, _penDictForResource, false);

                    resourceObj = null;
                    // With a DrawingGroup root, the inner Drawing is written instead of the
                    // DrawingImage. If the source is not a DrawingImage, resourceObj stays null.
                    if (XamlWriterSettings.RootObject != null && XamlWriterSettings.RootObject == "DrawingGroup")
                    {
                        var drawingImage = image.Source as DrawingImage;
                        if (drawingImage != null)
                            resourceObj = drawingImage.Drawing;
                    }
                    else
                    {
                        resourceObj = image.Source;
                    }
                    
                    // The key must be set before Format, which writes it on the root element. The
                    // index grows with every added file whether or not the key uses it; the fourth
                    // file gets index 3.
                    XamlWriterSettings.RootElementKeyValue = GetRootResourceKey(resourceObj, _readFileName, _rootResourceIndex);
                    _rootResourceIndex++;

                    newResourceXaml = _resourceWriter.Format(resourceObj);   // write all the resources to XAML

                    // The caller receives the Image, not the object that was written.
                    resourceObj = image;
                }
                else
                {
                    // Only solid fill colours are counted here. In the geometry path the counts
                    // are collected inside PageRenderer instead.
                    CreateCommonResourceForCanvas(viewbox.Child as Canvas);

                    // We need to init common brushes after the CreateCommonResourceForCanvas method was called
                    if (WpfResourceWriter != null)
                    {
                        WpfResourceWriter.SetResourceUsageCounts(_brushDictForResource, _penDictForResource, false);
                        WpfResourceWriter.ResourceSettings = GeometrySettings;
                    }

                    object obj;
                    // With a Canvas root, only the Viewbox's child is written.
                    if (XamlWriterSettings.RootObject != null && XamlWriterSettings.RootObject == "Canvas")
                        obj = viewbox.Child;
                    else
                        obj = viewbox;

                    XamlWriterSettings.RootElementKeyValue = GetRootResourceKey(obj, _readFileName, _rootResourceIndex);
                    _rootResourceIndex++;

                    newResourceXaml = _resourceWriter.Format(obj);   // write all the resources to XAML

                    resourceObj = viewbox;
                }

            }
            finally
            {
                if (GeometrySettings != null)
                    GeometrySettings.ResolveResourceKey = _oldResolveResourceKey;
            }

            // A null result adds no entry, but the root index has already advanced.
            if (newResourceXaml != null)
                _resourcesXamls.Add(newResourceXaml);

            return resourceObj;
        }

        /// <summary>
        /// CreateCommonResourceForCanvas goes recursively over all shape objects and counts the colors of the shapes' fill brushes.
        /// After we have all the brushes we can create the common resource file.
        /// Recursion is used because Canvas can also have another Canvases in the children.
        /// </summary>
        /// <param name="canvas"></param>
        private void CreateCommonResourceForCanvas(Canvas canvas)
        {
            if (canvas == null)
                return; // nothing to do

            // Stroke brushes are not counted, and children that are neither a Shape nor a Canvas
            // are skipped. Two red Rectangles and a red Ellipse, even in nested Canvases, give red
            // a count of 3.
            foreach (var obj in canvas.Children)
            {
                var shape = obj as Shape;
                if (shape != null)
                {
                    var brush = shape.Fill as SolidColorBrush;
                    if (brush != null)
                    {
                        Color c = brush.Color;

                        int counter;
                        if (_brushDictForResource.TryGetValue(c, out counter))
                            _brushDictForResource[c] = counter + 1;
                        else
                            _brushDictForResource.Add(c, 1);
                    }
                }
                else
                {
                    var canvas2 = obj as Canvas;
                    if (canvas2 != null)
                        CreateCommonResourceForCanvas(canvas2);
                }
            }
        }

        /// <summary>
        /// Returns a key that will be used as a top-level resource key for the current object
        /// </summary>
        /// <param name="rootObject"></param>
        /// <param name="fileName"></param>
        /// <param name="rootResourceIndex"></param>
        protected string GetRootResourceKey(object rootObject, string fileName, int rootResourceIndex)
        {
            string rootResourceKeyValue;

            // icons\star.svg gives star. If other\star.svg is added later as the fourth file it
            // gives star3, because star is taken. Without a file name, a Viewbox at index 2 gives
            // Viewbox2.
            if (!string.IsNullOrEmpty(fileName))
            {
                   // File name without extension
                    rootResourceKeyValue = System.IO.Path.GetFileNameWithoutExtension(fileName);
            }
            else
            {
                // no file name; return type with index
                rootResourceKeyValue = rootObject.GetType().Name + rootResourceIndex;
            }

            // A second file with the same name gets the index too, so the keys stay unique
            if (!_rootResourceKeys.Add(rootResourceKeyValue))
            {
                rootResourceKeyValue += rootResourceIndex;
                _rootResourceKeys.Add(rootResourceKeyValue);
            }

            return rootResourceKeyValue;
        }

        protected virtual string ResolveResourceKeyCallback(object resource, string recommendedKey)
        {
            // The root key and the keys of pens and solid brushes stay as recommended. Every other
            // resource is renamed to its type name plus a counter shared across types and files,
            // e.g. PathGeometry1 then DrawingImage2. Only Reset restarts the counter.
            if (recommendedKey != XamlWriterSettings.RootElementKeyValue
                && !(resource is Pen) && !(resource is SolidColorBrush)) // Pen or brush should not have more resources
            {
                _recommendedResourceIndex++;
                recommendedKey = resource.GetType().Name + _recommendedResourceIndex;
            }

            // Method that resolves resource (for example geometry) key can also be set from outside
            if (_oldResolveResourceKey != null)
                recommendedKey = _oldResolveResourceKey(resource, recommendedKey);

            return recommendedKey;
        }
    }
}
