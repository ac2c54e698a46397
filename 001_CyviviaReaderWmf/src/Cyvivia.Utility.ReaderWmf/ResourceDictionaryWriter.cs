using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvivia.Common.ReaderSvg;
using Cyvivia.Utility.ReaderWmf;

namespace Cyvivia.Utility.ReaderWmf
{
    /// <summary>
    /// ResourceDictionaryWriter converts metafiles and collects the converted objects into a Xaml ResourceDictionary.
    /// </summary>
    public class ResourceDictionaryWriter
    {
        /// <summary>
        /// Created on the first AddGeometryFile or AddGeometryStream call with non-null settings.
        /// It stays null for plain AddFile/AddStream use.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DrawingConverter _converter;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private WpfXamlWriter _xamlWriter;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _lastReadList;

        /// <summary>
        /// Namespaces are written once on the ResourceDictionary element by GetXaml. The writer's
        /// own XamlNamespace is emptied so the per-object Xaml does not repeat them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string XamlNamespaceString = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:PresentationOptions=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation/options\"";

        /// <summary>
        /// Holds the caller's ResolveResourceKey while AddResult swaps in
        /// ResolveResourceKeyCallback. It is also called from that callback so the caller still
        /// gets the final key.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ResolveResourceKeyDelegate _resolveResourceKeyFunc;

        /// <summary>
        /// Counter for generated resource keys. It only grows until Reset, so keys such as
        /// "LinearGradientBrush3" stay unique within one dictionary.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _resourceKeysIdentity;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _inputFileName;

        /// <summary>
        /// Incremented for every added result, whether or not the key comes from a file name.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _rootResourceIndex;

        /// <summary>
        /// Root keys already used in the current dictionary. It is used to detect a second input
        /// with the same file name.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private HashSet<string> _rootResourceKeys;

        /// <summary>
        /// These two caches are shared with _converter through SetCaches. Reset creates new
        /// instances and passes them again, so both sides always count into the same dictionaries.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<Pen, int> _boundToAccessResources;

        /// <summary>
        /// Maps each fill color to the number of shapes using it, e.g. two red rectangles give Red
        /// → 2.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<Color, int> _allColors;

        private Cyvivia.ReaderWmf _usedReaderWmf;
        private GeometrySettings _geometrySettings;
        private BaseXamlWriterSettings _xamlWriterSettings;

        /// <summary>
        /// Null when _xamlWriter is not a WpfXamlWriter. Callers check for that before touching
        /// resources.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private WpfXamlWriter _wpfXamlWriter { get { return _xamlWriter as WpfXamlWriter; } }

        
        #region Properties
        //
        // properties
        //


        /// <summary>
        /// UsedReaderWmf contains the Cyvivia.ReaderWmf that is used to convert the input WMF file to a WPF Viewbox element.
        /// </summary>
        public Cyvivia.ReaderWmf UsedReaderWmf
        {
            get { return _usedReaderWmf; }
            protected set { _usedReaderWmf = value; }
        }

        /// <summary>
        /// GeometrySettings is the reference to the GeometrySettings that is passed in AddGeometryFile or AddGeometryStream method calls.
        /// </summary>
        public GeometrySettings GeometrySettings
        {
            get { return _geometrySettings; }
            set { _geometrySettings = value; }
        }

        /// <summary>
        /// Reference to IXamlWriterSettings. Use them to change the generated WPF Xaml code.
        /// </summary>
        public BaseXamlWriterSettings XamlWriterSettings
        {
            get { return _xamlWriterSettings; }
            protected set { _xamlWriterSettings = value; }
        }


        #endregion

        #region Constructors
        //
        // constructors
        //
        /// <summary>
        /// Initializes a new instance of the ResourceDictionaryWriter class.
        /// </summary>
        public ResourceDictionaryWriter()
        {
            // Reset runs before the writer and converter exist, so its clearing steps are skipped
            // and only the fresh caches are created. The caches must exist before
            // SetGeometrySettings passes them on.
            UsedReaderWmf = CreateReaderWmf();

            Cyvivia.ReaderWmf.CheckProVersion(true);

            Reset(); // Set _lastReadList and _allColors

            // The type of the returned settings decides which writer is created below.
            // InitializeXamlWriterSettings then overwrites the listed fields, so values a derived
            // class sets for them are replaced.
            XamlWriterSettings = CreateXamlWriterSettings();

            InitializeXamlWriterSettings();

            // _xamlWriter writes the Xaml for any object
            if (XamlWriterSettings is Cyvivia.Common.ReaderSvg.SilverlightXamlWriterSettings)
                _xamlWriter = new SilverlightWriter(XamlWriterSettings as Cyvivia.Common.ReaderSvg.SilverlightXamlWriterSettings);
            else if (XamlWriterSettings is Cyvivia.Common.ReaderSvg.WinRtXamlWriterSettings)
                _xamlWriter = new WinRtWriter(XamlWriterSettings as Cyvivia.Common.ReaderSvg.WinRtXamlWriterSettings);
            else
                _xamlWriter = new WpfXamlWriter(XamlWriterSettings as Cyvivia.Common.ReaderSvg.WpfXamlWriterSettings);
        }

        /// <summary>
        /// CreateXamlWriterSettings can be overridden to use different XamlWriter settings.
        /// </summary>
        /// <returns></returns>
        protected virtual Cyvivia.Common.ReaderSvg.BaseXamlWriterSettings CreateXamlWriterSettings()
        {
            return new WpfXamlWriterSettings();
        }

        /// <summary>
        /// InitializeXamlWriterSettings sets Xaml to be created as the content of a resource dictionary.
        /// </summary>
        private void InitializeXamlWriterSettings()
        {
            XamlWriterSettings.NamedObjects = null; // Do not write named objects.
            // Root element, namespace and start comment are emptied because GetXaml writes its own
            // header and ResourceDictionary element around every object.
            XamlWriterSettings.RootObject = "";
            XamlWriterSettings.XamlNamespace = "";
            XamlWriterSettings.StartComment = "";
            XamlWriterSettings.WriteElementNames = false;
            XamlWriterSettings.WriteRootObjectResouceKey = true; // must be true because we write ResoruceDictionary
            XamlWriterSettings.StartIndent = XamlWriterSettings.IndentStep; // because ResourceDictionary content must be indented
        }


        /// <summary>
        /// CreateReaderWmf creates Cyvivia.ReaderWmf object and return the created instance.
        /// This method can be overridden in derived class to add additional initialization for Cyvivia.ReaderWmf object.
        /// </summary>
        /// <returns></returns>
        protected virtual Cyvivia.ReaderWmf CreateReaderWmf()
        {
            return new Cyvivia.ReaderWmf();
        }

        /// <summary>
        /// Set GeometrySetting property that is needed when geometries are converted from Wmf.
        /// It is called when AddGeometryFile or AddGeometryStream is called.
        /// </summary>
        /// <param name="geometrySettings">GeometrySettings instance that determine how Wmf is converted to WPF or Silverlight geometries.</param>
        private void SetGeometrySettings(GeometrySettings geometrySettings)
        {
            // Stored even when null. The AddGeometry methods throw right after that case.
            GeometrySettings = geometrySettings;

            if (GeometrySettings != null)
            {
                if (_wpfXamlWriter != null)
                    _wpfXamlWriter.ResourceSettings = GeometrySettings;

                // The converter is created once and then only gets new settings, so its caches
                // persist across files until Reset.
                if (_converter == null)
                {
                    _converter = new DrawingConverter(GeometrySettings);
                    _converter.SetCaches(_allColors, _boundToAccessResources);
                }
                else
                {
                    _converter.Settings = GeometrySettings;
                }
            }
        }
        #endregion


        /// <summary>
        /// Reset clears the list of all previously converted objects so only the output for new objects will be return.
        /// </summary>
        public void Reset()
        {
            // Root key index and used keys restart here, so keys are unique within one dictionary
            // only. Later GetXaml calls hold only objects added after this point.
            _lastReadList = new List<string>();

            _resourceKeysIdentity = 0;
            _rootResourceIndex = 0;
            _rootResourceKeys = new HashSet<string>();
            _boundToAccessResources = new Dictionary<Pen, int>();
            _allColors = new Dictionary<Color, int>();

            // Clear internal variables in DrawingConverter class
            if (_converter != null)
            {
                _converter.ClearCaches();
                _converter.SetCaches(_allColors, _boundToAccessResources);
            }

            // Clear internal variables in WpfXamlWriter class
            if (_wpfXamlWriter != null)
                _wpfXamlWriter.ResetResources();
        }

        //
        // AddFile, AddStream, AddGeometryFile and AddGeometryStream
        //

        /// <summary>
        /// AddFile method reads the file with the specified file name, add the result to the internal list of new elements, and returns Viewbox.
        /// </summary>
        /// <param name="fileName">File name of WMF file.</param>
        /// <returns>Viewbox element that contains the converted metafile.</returns>
        public Viewbox AddFile(string fileName)
        {
            // A null or empty name reads nothing and adds nothing to the dictionary.
            if (string.IsNullOrEmpty(fileName))
                return null;

            // The file name becomes the root resource key. Stream inputs set it to null so a
            // type-and-index key is used instead.
            _inputFileName = fileName;

            // Read the file with the Cyvivia.ReaderWmf
            Viewbox viewbox = ReadMetafile(fileName);

            AddResult(viewbox, false);

            return viewbox;
        }


        /// <summary>
        /// Read a WMF file and return the Viewbox result object.
        /// </summary>
        /// <param name="fileName">File name of WMF file.</param>
        protected virtual Viewbox ReadMetafile(string fileName)
        {
            return UsedReaderWmf.Read(fileName);
        }

        /// <summary>
        /// AddStream method reads the specified stream, add the result to the internal list of new elements, and returns Viewbox.
        /// </summary>
        /// <param name="stream">Stream with Wmf content.</param>
        /// <returns>Viewbox element that contains the converted metafile.</returns>
        public Viewbox AddStream(Stream stream)
        {
            _inputFileName = null;

            // Read the file with the Cyvivia.ReaderWmf
            Viewbox viewbox = ReadMetafileStream(stream);

            AddResult(viewbox, false);

            return viewbox;
        }

        /// <summary>
        /// Read a WMF file from stream and return the Viewbox result object.
        /// </summary>
        /// <param name="stream">Stream with Wmf content.</param>
        protected virtual Viewbox ReadMetafileStream(Stream stream)
        {
            return UsedReaderWmf.Read(stream);
        }

        /// <summary>
        /// AddGeometryFile method reads the file with the specified file name, add the result to the internal list of new elements, and returns Image with geometries
        /// that contains path to geometric data which then can be extracte with Image.Source.Drawing.Children[0].Drawing.Geometry.
        /// This method only works with WpfXamlWriterSettings.
        /// </summary>
        /// <param name="fileName">File name of WMF file.</param>
        /// <param name="geometrySettings">GeometrySettings instance that determine how Wmf is converted to WPF geometries.</param>
        /// <returns>Image object where Image.Source is assigned a DrawingImage that contains the converted geomtry.</returns>
        /// <remarks>
        /// Returned Image control is not parent to any control and the caller must then use the geometries.
        /// Images returned from this method cen ve used only to access the geometries and cannot be added to the WPF visual tree because the caller
        /// would get then the "Geometry can only be part of a single object model." exception.
        /// </remarks>
        public Image AddGeometryFile(string fileName, GeometrySettings geometrySettings)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            _inputFileName = fileName;

            // First set the SetGeometrySettings
            SetGeometrySettings(geometrySettings);

            // SetGeometrySettings runs before this check, so a null argument also clears the
            // stored GeometrySettings before throwing.
            if (geometrySettings == null)
                throw new Exception("Specify GeometrySettings in the ResourceDictionaryWriter constructor before calling AddGeometryFile!");

            // Read the file with the Cyvivia.ReaderWmf
            Viewbox viewbox = ReadMetafile(fileName);



            return AddResult(viewbox, true) as Image;
        }


        /// <summary>
        /// AddGeometryStream method reads the specified stream, add the result to the internal list of new elements, and returns Image with geometries
        /// that contains path to geometric data which then can be extracte with Image.Source.Drawing.Children[0].Drawing.Geometry.
        /// This method only works with WpfXamlWriterSettings.
        /// </summary>
        /// <param name="stream">Stream with Wmf content.</param>
        /// <param name="geometrySettings">GeometrySettings instance that determine how Wmf is converted to WPF geometries.</param>
        /// <returns>Image object where Image.Source is assigned a DrawingImage that contains the converted geomtry.</returns>
        /// <remarks>
        /// Returned Image control is not parent to any control and the caller must then use the geometries.
        /// Images returned from this method cen ve used only to access the geometries and cannot be added to the WPF visual tree because the caller
        /// would get then the "Geometry can only be part of a single object model." exception.
        /// </remarks>
        public Image AddGeometryStream(Stream stream, GeometrySettings geometrySettings)
        {
            _inputFileName = null;

            // First set the SetGeometrySettings
            SetGeometrySettings(geometrySettings);

            if (geometrySettings == null)
                throw new Exception("Specify GeometrySettings in the ResourceDictionaryWriter constructor before calling AddGeometryStream!");

            // Read the file with the Cyvivia.ReaderWmf
            Viewbox viewbox = ReadMetafileStream(stream);

            return AddResult(viewbox, true) as Image;
        }

        //
        // GetXaml
        //

        /// <summary>
        /// GetXaml returns the string with Xaml ResourceDictionary.
        /// </summary>
        /// <returns>String with Xaml ResourceDictionary with all objects previously added with the Add* method calls.</returns>
        public string GetXaml()
        {
            // The collected list is not cleared here. Repeated calls return all objects added
            // since the last Reset.
            var sb = new StringBuilder();

            // Start the ResourceDictionary element
            sb.Append("<!-- Converted from metfiles with Cyvivia.ReaderWmf. See www.vector-tools.example for more WPF and Silverlight tools.-->")
              .AppendLine();

            sb.Append("<ResourceDictionary ")
              .Append(XamlNamespaceString)
              .Append(">")
              .AppendLine();


            // Recreate _allColors and _boundToAccessResources because new colors may be available after reading
            if (_wpfXamlWriter != null)
            {
                // Color and Pen resources are written only when at least one was counted.
                // Otherwise the dictionary holds just the converted objects.
                if (_allColors.Count > 0 || _boundToAccessResources.Count > 0)
                {
                    _wpfXamlWriter.SetResourceUsageCounts(_allColors, _boundToAccessResources, true);

                    // Start writing Color resources
                    _wpfXamlWriter.WriteResources("ResourceDictionary", sb);
                }
            }


            // Append all content that is contained in the _lastReadList
            foreach (string xamlText in _lastReadList)
            {
                sb.Append(xamlText);
            }

            // Close the ResourceDictionary
            sb.Append("</ResourceDictionary>");

            return sb.ToString();
        }

        /// <summary>
        /// AddResult is called after reading by any of Add* methods is done.
        /// </summary>
        /// <param name="topLevelElement">Strat element that was returned from reader.</param>
        /// <param name="parseGeometryPath">Determines whether geometry path is extracte from topLevelElement result.</param>
        /// <returns></returns>
        private object AddResult(Viewbox topLevelElement, bool parseGeometryPath)
        {
            string xamlText = null;

            // Save the resolveResourceKeyFunc if it is set and set our ResolveResourceKeyCallback
            if (GeometrySettings != null)
            {
                // The swap is undone in the finally block, so the caller's callback is restored
                // even when conversion or writing throws.
                _resolveResourceKeyFunc = GeometrySettings.ResolveResourceKey;
                GeometrySettings.ResolveResourceKey = ResolveResourceKeyCallback;
            }

            System.Windows.Controls.Image geometryImage = null;

            object elementToReturn;

            try
            {
                if (parseGeometryPath)
                {
                    // Parse geometry
                    if (!(XamlWriterSettings is WpfXamlWriterSettings))
                        throw new InvalidOperationException("Geometries can be only used with WpfXamlWriterSettings!");

                    // _converter is non-null here: parseGeometryPath is true only from the
                    // AddGeometry methods, which reject null settings after creating it. The
                    // settings type check matches the constructor's choice of WpfXamlWriter.
                    geometryImage = _converter.ConvertViewbox(topLevelElement, false);

                    _wpfXamlWriter.SetResourceUsageCounts(_allColors, _boundToAccessResources, false);

                    object geometrySource = null;
                    
                    // With RootObject "DrawingGroup" the inner Drawing is written instead of the
                    // DrawingImage. If Source is not a DrawingImage, null is passed on.
                    if (XamlWriterSettings.RootObject != null && XamlWriterSettings.RootObject == "DrawingGroup")
                    {
                        var drawingImage = geometryImage.Source as DrawingImage;
                        if (drawingImage != null)
                            geometrySource = drawingImage.Drawing;
                    }
                    else
                    {
                        geometrySource = geometryImage.Source;
                    }

                    // The key is set before Format because ResolveResourceKeyCallback compares
                    // against RootElementKeyValue to leave the root key unchanged.
                    XamlWriterSettings.RootElementKeyValue = GetRootResourceKey(geometrySource, _inputFileName, _rootResourceIndex);
                    _rootResourceIndex++;

                    xamlText = _xamlWriter.Format(geometrySource);

                    elementToReturn = geometryImage;
                }
                else
                {
                    // Find colors in WmfCanvas and add them to _allColors
                    WriteColorsFromCanvas(topLevelElement.Child as Canvas);

                    // Write Color and Pen resources
                    _wpfXamlWriter.SetResourceUsageCounts(_allColors, _boundToAccessResources, false);


                    // For AddFile/AddStream this may be null, or the settings from an earlier
                    // geometry call.
                    _wpfXamlWriter.ResourceSettings = GeometrySettings;


                    object xamlOutputElement;

                    // With RootObject "Canvas" only the Canvas inside the Viewbox is written,
                    // without the Viewbox wrapper.
                    if (XamlWriterSettings.RootObject != null && XamlWriterSettings.RootObject == "Canvas")
                        xamlOutputElement = topLevelElement.Child;
                    else
                        xamlOutputElement = topLevelElement;

                    XamlWriterSettings.RootElementKeyValue = GetRootResourceKey(xamlOutputElement, _inputFileName, _rootResourceIndex);
                    _rootResourceIndex++;

                    xamlText = _xamlWriter.Format(xamlOutputElement);

                    elementToReturn = topLevelElement;
                }
            }
            finally
            {
                if (GeometrySettings != null)
                    GeometrySettings.ResolveResourceKey = _resolveResourceKeyFunc;
            }

            // Nothing is added when no Xaml was produced.
            if (xamlText != null)
                _lastReadList.Add(xamlText);

            return elementToReturn;
        }

        /// <summary>
        /// Get unique name for RootElementKeyValue.
        /// </summary>
        /// <param name="rootObject"></param>
        /// <param name="fileName"></param>
        /// <param name="rootResourceIndex"></param>
        /// <returns></returns>
        protected string GetRootResourceKey(object rootObject, string fileName, int rootResourceIndex)
        {
            string rootElementKeyValue;

            // Example: "C:\art\logo.wmf" gives "logo". A stream read while the index is 2 and
            // written as a Viewbox gives "Viewbox2".
            if (!string.IsNullOrEmpty(fileName))
                rootElementKeyValue = Path.GetFileNameWithoutExtension(fileName);
            else
                rootElementKeyValue = rootObject.GetType().Name + rootResourceIndex.ToString();

            // A second file with the same name gets the index too, so the keys stay unique
            if (!_rootResourceKeys.Add(rootElementKeyValue))
            {
                // Example: a second "logo.emf" added at index 3 gets "logo3".
                rootElementKeyValue += rootResourceIndex.ToString();
                _rootResourceKeys.Add(rootElementKeyValue);
            }

            return rootElementKeyValue;
        }

        /// <summary>
        /// ResolveResourceKeyCallback is a callback method that is passed to the converter (via GeometrySettings).
        /// The method writes unique resource keys for all resources that are writen to Xaml.
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="recommendedKey"></param>
        /// <returns></returns>
        protected virtual string ResolveResourceKeyCallback(object resource, string recommendedKey)
        {
            // The root key is kept. Pen and SolidColorBrush keep their recommended key because
            // they refer to the shared color and pen resources. Every other resource gets type
            // name plus counter, e.g. the third generated key for a gradient is
            // "LinearGradientBrush3".
            if (recommendedKey != XamlWriterSettings.RootElementKeyValue
                && !(resource is Pen)
                && !(resource is SolidColorBrush))
            {
                _resourceKeysIdentity++;
                recommendedKey = resource.GetType().Name + _resourceKeysIdentity.ToString();
            }

            // The caller's callback sees the key chosen above and may replace it.
            if (_resolveResourceKeyFunc != null)
                recommendedKey = _resolveResourceKeyFunc(resource, recommendedKey);

            return recommendedKey;
        }


        /// <summary>
        /// WriteColorsFromCanvas recursively enumerates all the children of a specified "parent" Canvas looking for colors.
        /// </summary>
        /// <param name="parentCanvas">Canvas that we want to inspect</param>
        private void WriteColorsFromCanvas(Canvas parentCanvas)
        {
            // A Child that is not a Canvas gives null here, and no colors are counted.
            if (parentCanvas == null)
                return;

            // Look for any color in child objects that are Shapes
            foreach (object visualObject in parentCanvas.Children)
            {
                // Only SolidColorBrush fills of shapes are counted. Nested Canvases are searched
                // recursively, and other element types are skipped together with their content.
                var shape = visualObject as System.Windows.Shapes.Shape;
                if (shape != null)
                {
                    SolidColorBrush fillColor = shape.Fill as SolidColorBrush;
                    if (fillColor != null)
                    {
                        var color = fillColor.Color;
                        // The first use of a color adds it with count 1, and each later use adds
                        // one.
                        if (_allColors.ContainsKey(color))
                            _allColors[color] = _allColors[color] + 1;
                        else
                            _allColors.Add(color, 1);
                    }
                }
                else
                {
                    var childCanvas = visualObject as Canvas;

                    // Check ChildCanvases
                    if (childCanvas != null)
                        WriteColorsFromCanvas(childCanvas); // Recursion call
                }
            }
        }
    }
}
