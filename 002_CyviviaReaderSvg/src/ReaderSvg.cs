using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Xml;
using System.Xml.XPath;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Markup;
using System.Globalization;
using System.Windows.Controls;
using Ab.Common.Licensing;
using Cyvivia.Common.ReaderSvg;
using System.Windows.Media.Imaging;
using System.Data;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Shapes;
using Cyvivia.Utility.ReaderSvg;
using Path = System.Windows.Shapes.Path;

namespace Cyvivia
{
	/// <summary>
	/// This class is used to read SVG (Scalable Vector Graphics) files and transform them to .NET objects.
	/// <para>If Id tags were defined in input svg file then the key in NamedObjects dictionary is the same as in svg file.</para>
	/// <para>If title tags were defined as direct child of the geometry in the input svg file then the key in NamedObjects dictionary is then the same as in svg file.</para>
	/// <para>Example:</para>
	/// <code>
	/// &lt;ellipse id="myEllipse" /&gt;
	/// &lt;g id="myFigures"&gt;
	///		&lt;title&gt;MyTitle&lt;/title&gt;
	///		&lt;polygon points="60,250,70,180,30,180,40,250" fill="#00ff00" /&gt; 
	///	&lt;/g&gt; 
	/// </code>
	/// <para>Custom properties that are defined in svg files created with Visio can be accessed with the GetCustomProperties methods.</para>
	/// </summary>
	public class ReaderSvg
	{
		/// <summary>
		/// This delegate is used with GetCustomSvgElementNameCallback
		/// </summary>
		/// <param name="originalSvgName">Name that was read from the svg element</param>
		/// <param name="element">Element that was created for the svg element</param>
		/// <returns>Desired svg element name. If null or empty string is returned then no name is set.</returns>
		public delegate string GetCustomSvgElementNameDelegate(string originalSvgName, object element);

		/// <summary>
		/// GetCustomSvgElementNameCallback can be called to get a desired svg wpf name for each svg element
		/// </summary>
		public GetCustomSvgElementNameDelegate GetCustomSvgElementNameCallback;

		/// <summary>
		/// Source of the names that are used in NamedObjects
		/// </summary>
		public enum NamedObjectsSourceType
		{
			/// <summary>
			/// Id for all except Visio where it is TitleIfExist
			/// </summary>
			Auto = 0,

			/// <summary>
			/// Id attribute
			/// </summary>
			Id = 1,

			/// <summary>
			/// Title child element
			/// </summary>
			Title = 2,

			/// <summary>
			/// Title child element; if it does not exist Id attribute is used
			/// </summary>
			TitleIfExist = 3,

			/// <summary>
			/// inkscape:label attribute
			/// </summary>
			InkscapeLabel = 4
		}

		/// <summary>
		/// Type of svg creator
		/// </summary>
		public enum SvgCreators
		{
			/// <summary>
			/// Not identified
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// Microsoft Visio
			/// </summary>
			Visio = 1,

			/// <summary>
			/// Corel Draw
			/// </summary>
			CorelDraw = 2,

			/// <summary>
			/// Adobe Illustrator
			/// </summary>
			AdobeIllustrator = 3,

			/// <summary>
			/// Inkscape
			/// </summary>
			Inkscape = 4
		}

		/// <summary>
		/// Defines how the children of switch elements are processed
		/// </summary>
		public enum SwitchElementProcessingTypes
		{
			/// <summary>
			/// Switch elements are not read
			/// </summary>
			Disabled = 0,

			/// <summary>
			/// Shows the first child, the others are removed
			/// </summary>
			ShowFirstDiscardOthers = 1,

			/// <summary>
			/// Shows the first child, the others are hidden
			/// </summary>
			ShowFirstHideOthers = 2,

			/// <summary>
			/// Shows the first child, the others are collapsed
			/// </summary>
			ShowFirstCollapseOthers = 3,

			/// <summary>
			/// Shows all children
			/// </summary>
			ShowAll = 4
		}

		internal const string ReadingFileStage = "ReadingFile";
		internal const string ProcessingShapesStage = "ProcessingShapes";
		internal const string ProcessingGeometryStage = "ProcessingGeometry";

		/// <summary>
		/// Measuring against infinite space yields the element's natural size.
		/// </summary>
		private static readonly Size InfiniteSize = new Size(double.PositiveInfinity, double.PositiveInfinity);

		private bool _noApplicationMainThread;
		private bool _isReadingGeometry;
		private SvgDocument _readerSvgBasePageXml;
		private PageRenderer _geometryFactoryToUse;
		private Dictionary<object, string> _objectToNameDictionary;
		private TypeConverter _geometryConverter;
		private TypeConverter _pointCollectionConverter;
		private Dictionary<object, Dictionary<string, object>> _elementsWithCustomProperties;
		private bool _isProVersion;
		private bool _injectOutlineColors;
		private LayerRegistry _layerManager;
		private Regex _whitespaceRegex;
		private int _step;
		private int _stepCount;
		private string _title;
		private string _description;
		private Dictionary<string, object> _namedObjects;
		private NamedObjectsSourceType _currNamedObjectsSource;
		private NamedObjectsSourceType _namedObjectsSource;
		private Canvas _innerCanvas;
		private Viewbox _viewboxGeometryWrapper;
		private Viewbox _innerViewbox;
		private Image _innerImage;
		private bool _showDemoTextInEvaluation;
		private List<BitmapSource> _bitmapImages;
		private readonly bool _standAlone;
		private static AbAdvancedLicenseInfo _licenseInfo;
		private ProgressTracker _progressChange;

		/// <summary>
		/// Returns SvgCreated type (set from current svg file).
		/// </summary>
		public SvgCreators SvgCreator { get; private set; }

		/// <summary>
		/// Returns title, if exist in the read svg
		/// </summary>
		public string Title
		{
			get { return _title; }
		}

		/// <summary>
		/// Returns description, if exist in the read svg
		/// </summary>
		public string Description
		{
			get { return _description; }
		}

		/// <summary>
		/// The NamedObjects dictionary contains dictionary of all elements that have set Id or title
		/// </summary>
		public Dictionary<string, object> NamedObjects
		{
			get { return _namedObjects; }
		}

		/// <summary>
		/// If set to true then the names from NamedObjects are also set to the Name property of the elements.
		/// <para>Default is true.</para>
		/// </summary>
		public bool SetNameProperty { get; set; }

		/// <summary>
		/// If not 0 then the width of the returned object is set to this value
		/// </summary>
		public double Width { get; set; }

		/// <summary>
		/// If not 0 then the height of the returned object is set to this value
		/// </summary>
		public double Height { get; set; }

		/// <summary>
		/// If svg file defines a width in units (like cm, inch or pt) then width is returned as string together with unit type.
		/// <para>For example: 12.5cm</para>
		/// </summary>
		public string WidthInUnits { get; private set; }

		/// <summary>
		/// If svg file defines a height in units (like cm, inch or pt) then height is returned as string together with unit type.
		/// <para>For example: 18.2cm</para>
		/// </summary>
		public string HeightInUnits { get; private set; }

		/// <summary>
		/// Internal size Width of the whole drawing
		/// </summary>
		[Obsolete("Use SvgBounds.Width instead.")]
		public double InnerWidth { get; private set; }

		/// <summary>
		/// Internal size Height of the whole drawing
		/// </summary>
		[Obsolete("Use SvgBounds.Height instead.")]
		public double InnerHeight { get; private set; }

		/// <summary>
		/// Bounds of the whole svg (top, left (x) and width and height)
		/// </summary>
		public Rect SvgBounds { get; private set; }

		/// <summary>
		/// Source of XAML object names (can be Auto, Id, Title, TitleIfExist, InkscapeLabel).
		/// <para>The default is Auto (Id for all except Visio where it is TitleIfExist).</para>
		/// </summary>
		public NamedObjectsSourceType NamedObjectsSource { get => _namedObjectsSource; set => _namedObjectsSource = value; }

		/// <summary>
		/// If set to true then the svg name is assigned to the parent transform canvas instead of to the element.
		/// </summary>
		public bool SetSvgNameToParentTransformCanvas { get; set; }

		/// <summary>
		/// Set your own transform canvas name format string.
		/// <para>The {0} in the string is replaced with the geometry name.</para>
		/// <para>The default is "{0}_transform".</para>
		/// <para>Set null or empty string if not name should be set to parent transform canvas.</para>
		/// </summary>
		public string TransformCanvasNameFormatString { get; set; }

		/// <summary>
		/// If set to true then all names are corrected so that they can be used as WPF names.
		/// <para>Default is true.</para>
		/// </summary>
		public bool IsCorrectingNamesForWpf { get; set; }

		/// <summary>
		/// If set to true then all names are changed to make them unique.
		/// <para>See also IsCorrectingNamesForWpf.</para>
		/// </summary>
		public bool MakeNamesUnique { get; set; }

		/// <summary>
		/// If set to true then the width and height of output object is set automatically based on the size of inner geometry.
		/// If set to false then the width and height that are defined in the svg file are used.
		/// <para>Default is true.</para>
		/// </summary>
		public bool AutoSize { get; set; }

		/// <summary>
		/// If set to true TextBlock elements are always used for svg text shapes.
		/// </summary>
		public bool UseSimpleText { get; set; }

		/// <summary>
		/// If set to true then the Bounds are calculated with the older algorithm that does not work correctly for some examples.
		/// </summary>
		public bool UseOldSizeMeasurement { get; set; }

		/// <summary>
		/// This setting is stored but is not used while reading.
		/// <para>Default is false.</para>
		/// </summary>
		public bool ConvertTransformationsToMatrixTransform { get; set; }

		/// <summary>
		/// If set to true then a new Canvas is inserted in Visual tree for each element with transformations.
		/// </summary>
		public bool AddNewCanvasForTransformations { get; set; }

		/// <summary>
		/// Inner canvas that defines all drawings (The Canvas.RenderTransform property can be set or animated 
		/// to transform the whole drawing).
		/// </summary>
		public Canvas InnerCanvas
		{
			get { return _innerCanvas; }
		}

		/// <summary>
		/// Override for the miter limit.
		/// </summary>
		public double OverrideMiterLimit { get; set; }

		/// <summary>
		/// After the Read method was called the property has value of the transformed Viewbox with the Xaml description.
		/// <para>If set geometry is read with ReadGeometry then the LastReadViewbox is not set but instead LastReadImage is set.</para>
		/// </summary>
		public Viewbox LastReadViewbox
		{
			get { return _innerViewbox; }
		}

		/// <summary>
		/// After the ReadGeometry method is called the property has value of the transformed Image.
		/// <para>For use with Read method this property is not set. Instead the LastReadViewbox is set.</para>
		/// </summary>
		public Image LastReadImage
		{
			get { return _innerImage; }
		}

		/// <summary>
		/// Not used any more.
		/// </summary>
		[Obsolete("ShowDemoTextInEvaluation is not used any more.")]
		public bool ShowDemoTextInEvaluation
		{
			get { return _showDemoTextInEvaluation; }
			set { _showDemoTextInEvaluation = value; }
		}

		/// <summary>
		/// If set to true then svg paths are read from the path provider instead of being parsed from the path data.
		/// </summary>
		public bool ReadPathAsPathGeometry { get; set; }

		/// <summary>
		/// List of bitmaps that were read from the svg file.
		/// <para>This property can only be used in Professional version.</para>
		/// </summary>
		public List<BitmapSource> BitmapImages
		{
			get
			{
				IsProVersionActive(true);
				return _bitmapImages;
			}
		}

		/// <summary>
		/// Returns true if some custom properties were read from svg file.
		/// </summary>
		public bool HasCustomProperties { get; private set; }

		/// <summary>
		/// If set to true then the processing of styles is optimized.
		/// </summary>
		public bool OptimizeStyleProcessing { get; set; }

		/// <summary>
		/// If set to true then the canvases of the read objects are flattened without preserving their clips.
		/// </summary>
		public bool OptimizeObjectGroups { get; set; }

		/// <summary>
		/// If set to true then the canvases of the read objects are flattened with preserving their clips.
		/// </summary>
		public bool FlattenHierarchies { get; set; }

		/// <summary>
		/// If set to true then the transformations of the canvases are normalized.
		/// </summary>
		public bool TransformShapes { get; set; }

		/// <summary>
		/// If set to true then hidden svg elements are also read.
		/// </summary>
		public bool AddHiddenElements { get; set; }

		/// <summary>
		/// Get/set the processing of svg switch elements.
		/// <para>Default is ShowFirstCollapseOthers.</para>
		/// </summary>
		public SwitchElementProcessingTypes SwitchElementProcessingType { get; set; }

		/// <summary>
		/// If set to true then the images in svg files created with Visio are read.
		/// </summary>
		public bool ReadForeignObjects { get; set; }

		/// <summary>
		/// If true, ReaderSvg use only font families that are installed in the OS. If there are few unrecognized font families, try to change this to true.
		/// </summary>
		public bool UseOnlyInstalledFontFamilies { get; set; }

		/// <summary>
		/// Event is raised to indicate that ReaderSvg started processing a geometry or finished its tasks.
		/// </summary>
		public event ProgressChangedEventHandler ProgressChanged
		{
			// Handlers go to the tracker. Progress regions are set up only for reads that start
			// after a handler exists.
			add { _progressChange.ProgressChanged += value; }
			remove { _progressChange.ProgressChanged -= value; }
		}

		static ReaderSvg _instance;

		/// <summary>
		/// Gets the instance.
		/// </summary>
		/// <value>The instance.</value>
		public static ReaderSvg Instance
		{
			// Lazily created shared instance. Instances created with new are separate from it.
			get
			{
				if (_instance == null)
					_instance = new ReaderSvg();

				return _instance;
			}
		}

		/// <summary>
		/// Creates a new instance of ReaderSvg object.
		/// </summary>
		public ReaderSvg()
		{
			// _noApplicationMainThread is set only if Application.Current is seen and then found
			// null. When set, reads return null and GetXaml returns an empty string.
			var isMainthread = false;
			try
			{
				if (Application.Current != null)
					isMainthread = true;
			}
			catch { }

			LicenseGuard.EnsureLicensed(this);

			// Pro or stand-alone licensing also enables naming in processElement.
			if (IsProVersionActive(false) || LicenseRegistrar.IsStandAloneLicensed())
			{
				_isProVersion = true;
				_standAlone = true;
			}
			else
			{
				_standAlone = false;
				_isProVersion = false;
			}

			try
			{
				if (isMainthread && Application.Current == null)
					_noApplicationMainThread = true;
			}
			catch { }

			AutoSize = true;
			UseSimpleText = false;
			ReadPathAsPathGeometry = false;
			_namedObjectsSource = NamedObjectsSourceType.Auto;
			// Id is used until a read resolves Auto.
			_currNamedObjectsSource = NamedObjectsSourceType.Id;
			SetNameProperty = true;
			AddNewCanvasForTransformations = false;
			OptimizeStyleProcessing = true;
			AddHiddenElements = true;

			SwitchElementProcessingType = SwitchElementProcessingTypes.ShowFirstCollapseOthers;
			OverrideMiterLimit = 0;

			ReadForeignObjects = true;

			IsCorrectingNamesForWpf = true;
			MakeNamesUnique = true;

			// The tracker must exist before ReInitialize hands it to the document and before any
			// ProgressChanged handler is added.
			_progressChange = new ProgressTracker();
			_progressChange.UserState = this;

			TransformCanvasNameFormatString = "{0}_transform";

			ReInitialize();
		}

		/// <summary>
		/// Reinitializes this instance of ReaderSvg.
		/// </summary>
		private void ReInitialize()
		{
			// reset defaults
			_title = "";
			_description = "";
			_namedObjects = new Dictionary<string, object>();
			_bitmapImages = new List<BitmapSource>();
			_objectToNameDictionary = null;
			SvgBounds = new Rect();
			_readerSvgBasePageXml = new SvgDocument();
			// Each read gets a new document wired to the same tracker.
			_readerSvgBasePageXml.ProgressTracker = _progressChange;
			_innerViewbox = null;
			_innerImage = null;
			_elementsWithCustomProperties = null;

			HasCustomProperties = false;
			_layerManager = null;

			// The setting is passed on at each read, so a change takes effect on the next Read.
			Elements.OptimizeStyleProcessing = OptimizeStyleProcessing;
		}

		/// <summary>
		/// Reads svg from a given file or url
		/// </summary>
		/// <param name="url">Svg file name or http url</param>
		/// <returns>Resulting geometry</returns>
		public Viewbox Read(string url)
		{
			ReInitialize();

			// ReInitialize runs before this return, so earlier results are cleared even when null
			// is returned.
			if (_noApplicationMainThread)
				return null;

			initReadAsWholeProgressProcessing();

			loadInputFile(url);
			processSvgAsViewbox();

			return _innerViewbox;
		}

		/// <summary>
		/// Reads svg from a given stream
		/// </summary>
		/// <param name="stream">Input stream</param>
		/// <returns>Resulting geometry</returns>
		public Viewbox Read(Stream stream)
		{
			ReInitialize();

			if (_noApplicationMainThread)
				return null;

			initReadAsWholeProgressProcessing();

			loadInputFile(stream);
			processSvgAsViewbox();

			return _innerViewbox;
		}

		/// <summary>
		/// Reads only geometry from a svg file
		/// </summary>
		/// <param name="uri">Uri of svg</param>
		/// <returns>Wpf bindable geometry</returns>
		public Image ReadGeometry(string uri)
		{
			return ReadGeometry(uri, GeometrySettings.NoOptimization);
		}

		/// <summary>
		/// Reads only geometry from a svg stream.
		/// </summary>
		/// <param name="stream">Input stream</param>
		/// <returns>Wpf bindable geometry</returns>
		public Image ReadGeometry(Stream stream)
		{
			return ReadGeometry(stream, GeometrySettings.NoOptimization);
		}

		/// <summary>
		/// Reads only geometry from a svg file
		/// </summary>
		/// <param name="uri">Uri of svg</param>
		/// <param name="settings">Additional geomtery settings</param>
		/// <returns>Wpf bindable geometry</returns>
		public Image ReadGeometry(string uri, GeometrySettings settings)
		{
			ReInitialize();

			if (_noApplicationMainThread)
				return null;

			initReadAsGeometryProgressProcessing();

			loadInputFile(uri);
			processSvgAsGeometry(settings);

			return _innerImage;
		}

		/// <summary>
		/// Reads only geometry from a svg stream.
		/// </summary>
		/// <param name="stream">Input stream</param>
		/// <param name="settings">Additional geomtery settings</param>
		/// <returns>Wpf bindable geometry</returns>
		public Image ReadGeometry(Stream stream, GeometrySettings settings)
		{
			ReInitialize();

			if (_noApplicationMainThread)
				return null;

			initReadAsGeometryProgressProcessing();

			loadInputFile(stream);
			processSvgAsGeometry(settings);

			return _innerImage;
		}

		/// <summary>
		/// Obtains an XML representation of the WPF object
		/// </summary>
		/// <returns>String of XAML</returns>
		public string GetXaml()
		{
			return GetXaml((BaseXamlWriterSettings)new WpfXamlWriterSettings());
		}

		/// <summary>
		/// Obtains an XML representation of the WPF object
		/// </summary>
		/// <param name="settings">Output settings</param>
		/// <returns>String of XAML</returns>
		public string GetXaml(BaseXamlWriterSettings settings)
		{
			// Without license info, GetXaml returns null.
			if (LicenseRegistrar.AdvancedLicenseInfo == null)
				return null;

			if (!LicenseRegistrar.IsStandAloneLicensed())
				IsProVersionActive(true);

			if (_innerImage == null && _innerViewbox == null)
				throw new Exception("Call Read or ReadGeometry before using GetXaml!");

			if (string.IsNullOrEmpty(settings.StartComment) || !settings.StartComment.Contains("Cyvivia."))
				settings.StartComment = "Converted from svg with Cyvivia.ReaderSvg. See www.vectortools.example for more WPF and Silverlight tools.";

			// RootObject is changed for this call and restored after Format.
			string orgRootObject = settings.RootObject;

			WpfXamlWriter baseXamlWriter;
			object inner;

			if (_innerImage != null) // Drawing geometries
			{
				if (settings is SilverlightXamlWriterSettings)
					throw new Exception("Silverlight does not support DrawingGeometries! Call GetXaml with WpfXamlWriterSettings instead!");

				if (settings is WinRtXamlWriterSettings)
					throw new Exception("Windows Runtime does not support DrawingGeometries! Call GetXaml with WpfXamlWriterSettings instead!");

				if (settings is WpfXamlWriterSettings)
					baseXamlWriter = new WpfXamlWriter((WpfXamlWriterSettings)settings, (IResourceXamlWriterSettings)_geometryFactoryToUse.Settings);
				else
					throw new Exception("Not supported XamlWriter type!");

				// Resource usage counts are passed only when a resource count limit is set.
				if (_geometryFactoryToUse.Settings.ResourcesCountLimit > 0)
					baseXamlWriter.SetResourceUsageCounts(_geometryFactoryToUse.ColorCounts, _geometryFactoryToUse.PenCounts, true);

				if (settings.RootObject == "Image")
					settings.RootObject = "";

				inner = _innerImage;
			}
			else
			{
				if (settings is SilverlightXamlWriterSettings)
					baseXamlWriter = new SilverlightXamlWriter((SilverlightXamlWriterSettings)settings);
				else if (settings is WinRtXamlWriterSettings)
					baseXamlWriter = new WinRtXamlWriter((WinRtXamlWriterSettings)settings);
				else if (settings is WpfXamlWriterSettings)
					baseXamlWriter = new WpfXamlWriter((WpfXamlWriterSettings)settings);
				else
					throw new Exception("Not supported XamlWriter type!");

				if (settings.RootObject == "Viewbox")
					settings.RootObject = "";

				// With "Canvas" the viewbox child is written as the root.
				if (settings.RootObject == "Canvas")
				{
					settings.RootObject = "";
					inner = _innerViewbox.Child;
				}
				else
				{
					inner = _innerViewbox;
				}
			}

			// Unit sizes come only from an svg with absolute width or height units read with
			// AutoSize off.
			if (WidthInUnits != null)
			{
				baseXamlWriter.WidthOverride = WidthInUnits;
				baseXamlWriter.HeightOverride = HeightInUnits;
				baseXamlWriter.MaxDepth = 2;
			}
			else
			{
				baseXamlWriter.WidthOverride = null;
				baseXamlWriter.HeightOverride = null;
			}

			string result = baseXamlWriter.Format(inner);

			//Restore in case of subsequent calls using different targets
			settings.RootObject = orgRootObject;

			// Without an application main thread the result is always empty.
			if (_noApplicationMainThread)
				result = "";

			return result;
		}

		/// <summary>
		/// Returns the svg text of the element with the specified name.
		/// </summary>
		/// <param name="elementName">Name of the element</param>
		/// <param name="elementNameType">Source of the name</param>
		/// <returns>Svg text of the element or null if the element is not found</returns>
		public string GetElementSvgText(string elementName, NamedObjectsSourceType elementNameType = NamedObjectsSourceType.Auto)
		{
			// The document is recreated on every read, so this returns text from the last read.
			if (_readerSvgBasePageXml == null)
				return null;


			try
			{
				var navigator = _readerSvgBasePageXml.CreateNavigator();


				// Auto takes the source resolved by the last read.
				if (elementNameType == NamedObjectsSourceType.Auto)
				{
					elementNameType = _currNamedObjectsSource;
					if (elementNameType == NamedObjectsSourceType.Auto) elementNameType = NamedObjectsSourceType.Id;
				}


				/* Attempt title */
				if (elementNameType == NamedObjectsSourceType.Title || elementNameType == NamedObjectsSourceType.TitleIfExist)
				{
					// Any element whose text equals the name is found, and only title elements
					// count; the parent's XML is returned. TitleIfExist falls through to the id
					// search.
					var results = navigator.Select("//*[text()=" + toXPathLiteral(elementName) + "]");
					while (results.MoveNext())
					{
						if (results.Current.Name == "title")
						{
							results.Current.MoveToParent();
							if (results.Current != null)
							{
								return results.Current.OuterXml;
							}
						}
					}
					if (elementNameType == NamedObjectsSourceType.Title) return null; // Do not attempt fallback match
				}


				/* Attempt id */
				if (elementNameType == NamedObjectsSourceType.Id || elementNameType == NamedObjectsSourceType.TitleIfExist)
				{
					// The id map is tried first and an XPath search is the fallback. Any exception
					// returns null.
					if (_readerSvgBasePageXml.IdMap != null)
					{
						XmlElement matched = _readerSvgBasePageXml.IdMap[elementName] as XmlElement;
						if (matched != null)
						{
							return matched.OuterXml;
						}
					}
					var result = navigator.SelectSingleNode("//*[@id=" + toXPathLiteral(elementName) + "]");
					if (result != null)
					{
						return result.OuterXml;
					}
				}


				/* Attempt label */
				if (elementNameType == NamedObjectsSourceType.InkscapeLabel)
				{
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
					nsmgr.AddNamespace("inkscape", "http://www.inkscape.org/namespaces/inkscape");
					var result = navigator.SelectSingleNode("//*[@inkscape:label=" + toXPathLiteral(elementName) + "]", nsmgr);
					if (result != null)
					{
						return result.OuterXml;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Builds an XPath string literal. "ab" gives 'ab', "it's" gives "it's", and a value
		/// holding both quote kinds becomes concat('a',"'",'b"c').
		/// </summary>
		private static string toXPathLiteral(string value)
		{
			if (value == null)
				return "''";

			if (!value.Contains("'"))
				return "'" + value + "'";

			if (!value.Contains("\""))
				return "\"" + value + "\"";

			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>
		/// Transform method transforms the geometry defined with the last read svg.
		/// </summary>
		/// <param name="transformation">Transfomation object. For example ScaleTransform, RotateTransform, TranslateTransform, MatrixTransform ...</param>
		/// <param name="updateLastReadViewbox">If set to true, then the LastReadViewbox and SvgBounds are updated with the transformed values.</param>
		/// <returns>Transformed Viewbox.</returns>
		public Viewbox Transform(Transform transformation, bool updateLastReadViewbox)
		{
			if ((_innerImage == null) && (_innerViewbox == null))
				throw new Exception("Cannot call Transform before reading svg file!");

			Viewbox transformedViewbox;

			// Only a viewbox result can be transformed. After ReadGeometry this throws.
			if (_innerViewbox != null)
			{
				transformedViewbox = TrueTransform.Transform(_innerViewbox, transformation);
			}
			else
			{
				throw new Exception("This version or ReaderSvg cannot transform geomerty!");
			}

			if (updateLastReadViewbox)
			{
				_innerViewbox = transformedViewbox;

				// Bounds are transformed too. Example: a scale of 2 on (0,0,100,50) gives
				// (0,0,200,100).
				SvgBounds = transformation.TransformBounds(SvgBounds);
				// Update obsolete properties
				InnerWidth = SvgBounds.Width;
				InnerHeight = SvgBounds.Height;
			}

			return transformedViewbox;
		}

		/// <summary>
		/// Transform method scales the last read svg from pixels to millimeters with the specified dpi.
		/// </summary>
		/// <param name="dpi">Dots per inch</param>
		/// <param name="updateLastReadViewbox">If set to true, then the LastReadViewbox and SvgBounds are updated with the transformed values.</param>
		/// <returns>Transformed Viewbox.</returns>
		public Viewbox TransformFromPixelsToMM(int dpi, bool updateLastReadViewbox)
		{
			// 25.4 mm per inch. Example: dpi 96 gives 0.2646 mm per pixel. A dpi of 0 gives an
			// infinite scale.
			double pixelSizeInMm = 25.4 / dpi;

			var scaleTransformation = new ScaleTransform(pixelSizeInMm, pixelSizeInMm);

			return Transform(scaleTransformation, updateLastReadViewbox);
		}

		/// <summary>
		/// Obtains the name of an element from the stored Hashtable
		/// </summary>
		/// <param name="objectToFind">Stored item</param>
		/// <returns>Name string</returns>
		public string GetObjectName(object objectToFind)
		{
			IsProVersionActive(true);

			makeObjectToNameDictionary();

			string value;
			if (!_objectToNameDictionary.TryGetValue(objectToFind, out value))
				value = null;

			return value;
		}

		private void makeObjectToNameDictionary()
		{
			if (_namedObjects == null)
				throw new Exception("NamedObjects Dictionary is not defined! Read a svg file before calling GetObjectName.");

			// The map is built once per read, and only one name is kept for each object.
			if (_objectToNameDictionary == null)
			{
				_objectToNameDictionary = new Dictionary<object, string>();
				foreach (KeyValuePair<string, object> kv in _namedObjects)
				{
					if (!_objectToNameDictionary.ContainsKey(kv.Value))
						_objectToNameDictionary.Add(kv.Value, kv.Key);
				}
			}
		}

		/// <summary>
		/// Renders the last read svg as bitmap
		/// </summary>
		/// <param name="backgroundBrush">The background brush, is displayed as the underlying background</param>
		/// <returns>The bitmap render of the image</returns>
		public BitmapSource RenderToBitmap(Brush backgroundBrush)
		{
			return RenderToBitmap(backgroundBrush, 96);
		}

		/// <summary>
		/// Renders the last read svg as bitmap
		/// </summary>
		/// <param name="backgroundBrush">The background brush, is displayed as the underlying background</param>
		/// <param name="dpi">The desired DPI to output to</param>
		/// <returns>The bitmap render of the image</returns>
		public BitmapSource RenderToBitmap(Brush backgroundBrush, int dpi)
		{
			// The viewbox result is preferred. With nothing read, null is returned.
			if (LastReadViewbox != null)
				return ElementRenderer.RenderToBitmap(LastReadViewbox, backgroundBrush, dpi);

			if (LastReadImage != null)
				return ElementRenderer.RenderToBitmap(LastReadImage, backgroundBrush, dpi);

			return null;
		}

		/// <summary>
		/// Renders the last read svg as bitmap
		/// </summary>
		/// <param name="customWidth">The desired width</param>
		/// <param name="customHeight">The desired height</param>
		/// <param name="backgroundBrush">The background brush, is displayed as the underlying background</param>
		/// <returns>The bitmap render of the image</returns>
		public BitmapSource RenderToBitmap(int customWidth, int customHeight, Brush backgroundBrush)
		{
			if (LastReadViewbox != null)
				return ElementRenderer.RenderToBitmapSized(LastReadViewbox, customWidth, customHeight, backgroundBrush);

			if (LastReadImage != null)
				return ElementRenderer.RenderToBitmapSized(LastReadImage, customWidth, customHeight, backgroundBrush);

			return null;
		}

		/// <summary>
		/// Renders the last read svg as bitmap
		/// </summary>
		/// <param name="customWidth">The desired width</param>
		/// <param name="customHeight">The desired height</param>
		/// <param name="dpi">The desired DPI to output to</param>
		/// <param name="backgroundBrush">The background brush, is displayed as the underlying background</param>
		/// <returns>The bitmap render of the image</returns>
		public BitmapSource RenderToBitmap(int customWidth, int customHeight, int dpi, Brush backgroundBrush)
		{
			if (LastReadViewbox != null)
				return ElementRenderer.RenderToBitmapSized(LastReadViewbox, customWidth, customHeight, dpi, backgroundBrush);

			if (LastReadImage != null)
				return ElementRenderer.RenderToBitmapSized(LastReadImage, customWidth, customHeight, dpi, backgroundBrush);

			return null;
		}

		/// <summary>
		/// Returns the names of the layers that were read from the svg file created with Visio (or null if there are no layers).
		/// </summary>
		public List<string> GetLayerNames()
		{
			if (!LicenseRegistrar.IsStandAloneLicensed())
				IsProVersionActive(true);

			// null means no Visio layers were read.
			if (_layerManager == null)
				return null;

			return _layerManager.GetLayerNames();
		}

		/// <summary>
		/// Get list of UIElements that belong to the layer with the specified name.
		/// <para>This function can only be used in Profesional version.</para>
		/// </summary>
		/// <param name="layerName"></param>
		/// <returns></returns>
		public List<UIElement> GetElementsForLayerName(string layerName)
		{
			if (!LicenseRegistrar.IsStandAloneLicensed())
				IsProVersionActive(true);

			if (_layerManager == null)
				return null;

			return _layerManager.GetMembers(layerName);
		}

		/// <summary>
		/// This method returns the custom properties as a Dictionary for the object with the specified name.
		/// <para>This method can only be used in Professional version.</para>
		/// </summary>
		/// <param name="objectName"></param>
		/// <returns>Returns a Dictionary with custom properties or null if the properties cannot be found.</returns>
		public Dictionary<string, object> GetCustomProperties(string objectName)
		{
			// Called only so that calling this before any read throws.
			makeObjectToNameDictionary();

			object namedObject;
			return _namedObjects.TryGetValue(objectName, out namedObject) ? GetCustomProperties(namedObject) : null;
		}

		/// <summary>
		/// This method returns the custom properties as a Dictionary for the WPF object.
		/// <para>This method can only be used in Professional version.</para>
		/// </summary>
		/// <param name="objectWithCustomProperties"></param>
		/// <returns>Returns a Dictionary with custom properties or null if the properties cannot be found.</returns>
		public Dictionary<string, object> GetCustomProperties(object objectWithCustomProperties)
		{
			if (!LicenseRegistrar.IsStandAloneLicensed())
				IsProVersionActive(true);

			Dictionary<string, object> props;

			if (_elementsWithCustomProperties == null)
				props = null;
			else if (!_elementsWithCustomProperties.TryGetValue(objectWithCustomProperties, out props))
				props = null;

			return props;
		}

		/// <summary>
		/// This method returns the list of all objects (XAML elements) that have some custom properties defined in svg.
		/// <para>Object returned in the list can be passed as the parameter to the GetCustomProperties(object objectWithCustomProperties) method to obtain the custom properties of a specified object.</para>
		/// </summary>
		/// <returns></returns>
		public List<object> GetObjectsWithCustomProperties()
		{
			var objects = new List<object>();

			if (_elementsWithCustomProperties != null)
			{
				foreach (var o in _elementsWithCustomProperties.Keys)
					objects.Add(o);
			}

			return objects;
		}

		/// <summary>
		/// This method can be used to obtain a DataTable of custom properties for all the objects that have some custom properties defined in svg.
		/// <para>If you do not want to use System.Data you can obtain the object list with GetObjectsWithCustomProperties() method and than create your own table.</para>
		/// </summary>
		/// <returns></returns>
		public DataTable GetCustomPropertiesDataTable()
		{
			if (!LicenseRegistrar.IsStandAloneLicensed())
				IsProVersionActive(true);

			makeObjectToNameDictionary();

			return VisioDataReader.BuildVisioDataTable(_elementsWithCustomProperties, _objectToNameDictionary);
		}

		[DebuggerNonUserCode]
		internal static bool IsProVersionActive(bool throwExceptionIfNotPro)
		{
			bool result;

			if ((LicenseRegistrar.AdvancedLicenseInfo != null) && (LicenseRegistrar.AdvancedLicenseInfo.IsProVersion))
			{
				result = true;
			}
			else
			{
				if (throwExceptionIfNotPro)
					throw new Exception("The method or property is only available in Professional version!");

				result = false;
			}

			return result;
		}

		/// <summary>
		/// Returns a copy of the license information (null if license information is not available).
		/// </summary>
		public static AbAdvancedLicenseInfo LicenseInfo
		{
			get
			{
				// The clone is taken on first access once license info exists. Later license
				// changes are not seen.
				if ((_licenseInfo == null) && (LicenseRegistrar.AdvancedLicenseInfo != null))
					_licenseInfo = (AbAdvancedLicenseInfo)LicenseRegistrar.AdvancedLicenseInfo.Clone();

				return _licenseInfo;
			}
		}

		/// <summary>
		/// Svg nodes are built and added to parentObject. Non-svg nodes are read only for Visio
		/// files under a Pro license, as custom properties or layer definitions.
		/// </summary>
		internal void AddChildElements(IAddChild parentObject, SvgNode currentSvgGeometry, double defWidth, double defHeight)
		{
			foreach (XmlNode childNode in currentSvgGeometry.Children)
			{
				var child = childNode as SvgNode;

				if (child != null)
				{
					processElement(parentObject, child, defWidth, defHeight);

					if (_progressChange.IsListening)
					{
						// The percentage uses integer division. Example: step 3 of 8 gives 37.
						_progressChange.RaiseProgress(this, Convert.ToInt32(_step * 100 / _stepCount), null, ProcessingShapesStage);

						_step++;
					}
				}
				else if (SvgCreator == SvgCreators.Visio && _isProVersion)
				{
					if (VisioDataReader.IsCustomPropsNode(childNode))
					{
						Dictionary<string, object> customProperties = VisioDataReader.ReadCustomProperties(childNode);
						if (customProperties != null)
						{
							// Add custom properites to dictionary
							if (_elementsWithCustomProperties == null)
								_elementsWithCustomProperties = new Dictionary<object, Dictionary<string, object>>();

							// Add throws when the same parent already has properties, so only one
							// custom-properties node per element can be stored.
							_elementsWithCustomProperties.Add(parentObject, customProperties);
							HasCustomProperties = true;
						}
					}
					else if (VisioLayerReader.IsLayerNode(childNode))
					{
						if (_layerManager == null)
							_layerManager = new LayerRegistry();

						LayerInfo layerData = VisioLayerReader.ParseLayer(childNode);
						if (layerData != null)
						{
							_layerManager.Register(layerData);
						}
					}
				}
			}
		}

		#region method processElement
		/// <summary>
		/// Svg processor for a given svg element.
		/// </summary>
		/// <param name="parentObject">Object that can contain child objects</param>
		/// <param name="currentSvgGeometry">Current svg element</param>
		/// <param name="defWidth">The width of the element that contains the child.</param>
		/// <param name="defHeight">The height of the element that contains the child.</param>
		/// <returns>Wpf object that represents the svg element</returns>
		private FrameworkElement processElement(IAddChild parentObject, SvgNode currentSvgGeometry, double defWidth, double defHeight)
		{
			FrameworkElement resultingObject = null;
			int pathPointCount = 0;
			bool resetReferencedElement = false;
			bool skipTransformCanvas = false;

			// Visibility is checked first. With AddHiddenElements off, hidden or collapsed
			// elements and their whole subtree are skipped.
			Visibility resultingVisibility = readSvgVisibility(currentSvgGeometry as SvgElement);
			if (AddHiddenElements == false && resultingVisibility != Visibility.Visible)
				return null;

			bool processMarkersForShape = false;

			if (currentSvgGeometry is SvgUse)
			{
				#region Create Canvas for use element
				var svgUse = currentSvgGeometry as SvgUse;
				var contentElement = svgUse.ReferencedElement as SvgNode;

				if (contentElement == null)
					return null;

				double offsetX = svgUse.X.BaseVal.Value;
				double offsetY = svgUse.Y.BaseVal.Value;

				double useWidth = svgUse.Width.BaseVal.Value;
				double useHeight = svgUse.Height.BaseVal.Value;

				MatrixTransform transform = TransformHelper.GetUseTransform(svgUse);

				var resultingCanvas = new Canvas();

				// A zero or negative size leaves the Canvas size automatic and passes 0 down,
				// which makes nested svg and symbol skip viewBox sizing.
				if (useWidth > 0)
					resultingCanvas.Width = useWidth;

				if (useHeight > 0)
					resultingCanvas.Height = useHeight;

				if (!transform.Value.IsIdentity)
				{
					resultingCanvas.RenderTransform = transform;
				}

				// The x/y offset is chained onto the canvas transform instead of replacing the
				// transform set from GetUseTransform.
				if (offsetX != 0 || offsetY != 0)
				{
					var translateTransform = new TranslateTransform(offsetX, offsetY);
					setTransformChainOnElement(resultingCanvas, translateTransform);
				}

				skipTransformCanvas = true;

				if (contentElement is SvgSymbol)
				{
					// Symbol content reads the referencing use from SvgContext while it is
					// processed recursively.
					SvgContext.CurrentReferencedElement = svgUse;
					resetReferencedElement = true;
				}

				processElement(resultingCanvas, contentElement, useWidth, useHeight);

				resultingObject = resultingCanvas;
				#endregion
			}
			else if (currentSvgGeometry is SvgGroup || currentSvgGeometry is SvgSwitch || currentSvgGeometry is SvgSvgElement || currentSvgGeometry.ElementName == "a")
			{
				if (currentSvgGeometry is SvgSwitch && SwitchElementProcessingType == SwitchElementProcessingTypes.Disabled)
					return null;

				#region Create Canvas for group or Switch element
				var resultingCanvas = new Canvas();
				resultingCanvas.BeginInit();

				// Children get 0,0 as default size, so a nested svg inside a group falls back to
				// its own width and height.
				AddChildElements(resultingCanvas, currentSvgGeometry, 0, 0);

				if (currentSvgGeometry is SvgSwitch)
				{
					// Switch children are trimmed only after all of them are built. ShowAll and
					// single-child switches are left untouched.
					if (resultingCanvas.Children.Count > 1)
					{
						if (SwitchElementProcessingType == SwitchElementProcessingTypes.ShowFirstDiscardOthers)
							resultingCanvas.Children.RemoveRange(1, resultingCanvas.Children.Count - 1);
						else if (SwitchElementProcessingType == SwitchElementProcessingTypes.ShowFirstCollapseOthers)
							for (int i = 1; i < resultingCanvas.Children.Count; ++i)
								resultingCanvas.Children[i].Visibility = Visibility.Collapsed;
						else if (SwitchElementProcessingType == SwitchElementProcessingTypes.ShowFirstHideOthers)
							for (int i = 1; i < resultingCanvas.Children.Count; ++i)
								resultingCanvas.Children[i].Visibility = Visibility.Hidden;
					}
				}
				else if (currentSvgGeometry is SvgSvgElement) // nested svg element
				{
					var svgElement = (SvgSvgElement)currentSvgGeometry;

					double x = svgElement.X.BaseVal.Value;
					double y = svgElement.Y.BaseVal.Value;

					if (x != 0)
						Canvas.SetLeft(resultingCanvas, x);

					if (y != 0)
						Canvas.SetTop(resultingCanvas, y);

					double width;
					// A size passed from a use element wins over the nested svg's own width.
					if (defWidth > 0)
						width = defWidth;
					else
						width = new SvgLength(svgElement, "width", RenderMode.Length, ImageQuality.Horizontal, svgElement.Width.BaseVal.Value.ToString()).Value;

					double height;
					if (defHeight > 0)
						height = defHeight;
					else
						height = new SvgLength(svgElement, "height", RenderMode.Length, ImageQuality.Vertical, svgElement.Height.BaseVal.Value.ToString()).Value;

					// A zero or NaN size leaves the canvas sized by its content.
					if (width != 0d && !double.IsNaN(width))
						resultingCanvas.Width = width;

					if (height != 0d && !double.IsNaN(height))
						resultingCanvas.Height = height;

					Transform viewBoxTransform = processTransformForElement(currentSvgGeometry, width, height, svgElement.PreserveAspectRatio.BaseVal);
					setTransformChainOnElement(resultingCanvas, viewBoxTransform);
				}

				// EndInit comes only after the children, size and viewBox transform are all set.
				resultingCanvas.EndInit();

				checkColorInjection(currentSvgGeometry, resultingCanvas);

				if (SvgCreator == SvgCreators.Visio && _isProVersion && _layerManager != null && currentSvgGeometry is SvgGroup && currentSvgGeometry.AttributeMap["v:layerMember"] != null)
					_layerManager.AssignLayers(currentSvgGeometry.AttributeMap["v:layerMember"].Value, resultingCanvas);

				resultingObject = resultingCanvas;
				#endregion
			}
			else if (currentSvgGeometry is SvgClipPath)
			{
				// clip paths are only used through clip-path references
				resultingObject = null;
			}
			else if (currentSvgGeometry is SvgText)
			{
				resultingObject = processText(currentSvgGeometry as SvgText);
			}
			else if (currentSvgGeometry is SvgEllipse)
			{
				resultingObject = processEllipse(currentSvgGeometry as SvgEllipse);
			}
			else if (currentSvgGeometry is SvgCircle)
			{
				resultingObject = processCircle(currentSvgGeometry as SvgCircle);
			}
			else if (currentSvgGeometry is SvgRect)
			{
				resultingObject = processRect(currentSvgGeometry as SvgRect);
			}
			else if (currentSvgGeometry is SvgPolyline)
			{
				resultingObject = processPolyline(currentSvgGeometry as SvgPolyline);
				// The point count is kept for the end-marker index used in processMarkers.
				pathPointCount = ((Polyline)resultingObject).Points.Count;
				processMarkersForShape = true;
			}
			else if (currentSvgGeometry is SvgPolygon)
			{
				resultingObject = processPolygon(currentSvgGeometry as SvgPolygon);
			}
			else if (currentSvgGeometry is IPathProvider)
			{
				resultingObject = processPath(currentSvgGeometry, ref pathPointCount);
				processMarkersForShape = true;
			}
			else if (currentSvgGeometry is SvgForeignImage)
			{
				if (ReadForeignObjects && SvgCreator == SvgCreators.Visio)
				{
					resultingObject = processBitmapDataFromVisio(currentSvgGeometry as SvgForeignImage);
					var img = resultingObject as Image;
					// An image without a source is dropped entirely, so nothing is added or named
					// for it.
					if (img != null && img.Source == null)
						resultingObject = null;
				}
			}
			else if (currentSvgGeometry is SvgImage)
			{
				resultingObject = processBitmapDataFromImageTag(currentSvgGeometry as SvgImage);
			}
			else if (currentSvgGeometry is SvgTitle)
			{
				// Title and desc produce no element. Each one met while walking the tree
				// overwrites Title or Description.
				if (currentSvgGeometry.Children != null && currentSvgGeometry.Children.Count > 0)
					_title = currentSvgGeometry.Children[0].Value;
			}
			else if (currentSvgGeometry is SvgDesc)
			{
				if (currentSvgGeometry.Children != null && currentSvgGeometry.Children.Count > 0)
					_description = currentSvgGeometry.Children[0].Value;
			}
			else if (currentSvgGeometry is SvgSymbol)
			{
				resultingObject = processSymbol((SvgSymbol)currentSvgGeometry, defWidth, defHeight);
				// A symbol is scaled to its viewBox only when a use element supplied a size.
				if (resultingObject != null && (defWidth > 0 || defHeight > 0))
				{
					var transform = processTransformForElement(currentSvgGeometry, defWidth, defHeight, ((SvgSymbol)currentSvgGeometry).PreserveAspectRatio.BaseVal);
					setTransformChainOnElement(resultingObject, transform);
				}
			}

			if (resultingObject != null)
			{
				// The clip is set on the element before any transform canvas wraps it, so the clip
				// stays in element coordinates.
				applyClipPath(resultingObject, currentSvgGeometry);

				if (_readerSvgBasePageXml.Creator == SvgCreators.Inkscape)
					applyInkscapeTransformCenter(resultingObject, currentSvgGeometry);

				string opacityText = (currentSvgGeometry as SvgElement).GetPropertyValue("opacity");
				double opacity;
				Color targetColor;
				Shape shapedObject;

				// A missing value, "1", or text that does not parse leaves Opacity untouched.
				// Parsing uses the invariant culture.
				if (opacityText.Length > 0 &&
					opacityText != "1" && double.TryParse(opacityText,
														   NumberStyles.Float,
														   CultureInfo.InvariantCulture,
														   out opacity) &&
					opacity != 1)
				{
					resultingObject.Opacity = opacity;
					shapedObject = resultingObject as Shape;
					if (shapedObject != null)
					{
						var brush = shapedObject.Fill as SolidColorBrush;
						if (brush != null)
						{
							// When the fill alpha equals 255 × opacity (truncated), the fill is
							// taken to hold the same opacity and is made opaque so it is not
							// applied twice. Example: opacity 0.5 gives 127, and a fill alpha of
							// 127 becomes 255.
							if ((byte)(255 * opacity) == brush.Color.A)
							{
								targetColor = brush.Color;
								brush.Color = Color.FromRgb(targetColor.R, targetColor.G, targetColor.B);
							}
						}
					}
				}

				if (resultingVisibility != Visibility.Visible)
					resultingObject.Visibility = resultingVisibility;

				if (resultingObject is Shape)
				{
					var shape = resultingObject as Shape;

					if (shape.Fill is ImageBrush)
					{
						var imgBrush = shape.Fill as ImageBrush;
						if (imgBrush.ImageSource is BitmapSource)
							_bitmapImages.Add((BitmapSource)imgBrush.ImageSource);
					}
				}

				FrameworkElement processedElement;

				// Use canvases already carry their transform from GetUseTransform and the x/y
				// translate, so no extra transform canvas is added for them.
				if (skipTransformCanvas)
					processedElement = resultingObject;
				else
					processedElement = addTransformCanvasIfRequired(resultingObject, currentSvgGeometry);

				// The shape is added before its markers, so the marker glyphs follow it in the
				// child order and draw on top.
				parentObject.AddChild(processedElement);

				if (processMarkersForShape)
					processMarkers(currentSvgGeometry, (Shape)resultingObject, pathPointCount, parentObject);

				// Names are recorded only with a Pro or stand-alone license. Otherwise
				// NamedObjects stays empty.
				if (_standAlone)
				{
					string name = getSvgTitle(currentSvgGeometry);

					// The callback receives the name from getSvgTitle, which may be null. It can
					// replace the name, or suppress it by returning null or empty.
					if (GetCustomSvgElementNameCallback != null)
						name = GetCustomSvgElementNameCallback(name, processedElement);

					if (!string.IsNullOrEmpty(name))
					{
						if (IsCorrectingNamesForWpf)
						{
							name = IdentifierSanitizer.SanitizeIdentifier(ref name);
						}

						if (MakeNamesUnique)
						{
							name = makeNameUnique(name);
						}

						// Sanitising and de-duplication happen before insertion. With
						// MakeNamesUnique off, a later element with the same name replaces the
						// earlier entry.
						if (SetSvgNameToParentTransformCanvas)
						{
							_namedObjects[name] = processedElement;
						}
						else
						{
							_namedObjects[name] = resultingObject;

							// The outer transform canvas is named only when it wraps exactly this
							// element and a format string is set. Example: "door" gives
							// "door_transform", which is sanitised and made unique on its own.
							if (processedElement != resultingObject
								&& processedElement is Canvas
								&& ((Canvas)processedElement).Children.Count == 1
								&& !string.IsNullOrEmpty(TransformCanvasNameFormatString))
							{
								var outerName = string.Format(TransformCanvasNameFormatString, name);

								if (IsCorrectingNamesForWpf)
								{
									outerName = IdentifierSanitizer.SanitizeIdentifier(ref outerName);
								}

								if (MakeNamesUnique)
								{
									outerName = makeNameUnique(outerName);
								}

								_namedObjects[outerName] = processedElement;
							}
						}
					}
				}
			}

			// The reset comes after the whole use subtree and its naming, so the symbol content
			// can see the use while it is built.
			if (resetReferencedElement)
				SvgContext.CurrentReferencedElement = null;

			return resultingObject;
		}
		#endregion

		private void setTransformChainOnElement(FrameworkElement element, Transform chainedTransform)
		{
			if (chainedTransform == null || chainedTransform.Value.IsIdentity)
				return;

			if (element.RenderTransform == null || element.RenderTransform.Value.IsIdentity)
			{
				element.RenderTransform = chainedTransform;
				return;
			}

			// An added transform is appended to an existing group, so it runs last. A single
			// existing transform is instead placed after the new one.
			if (element.RenderTransform is TransformGroup)
			{
				((TransformGroup)element.RenderTransform).Children.Add(chainedTransform);
			}
			else
			{
				var tg = new TransformGroup();
				tg.Children.Add(chainedTransform);
				tg.Children.Add(element.RenderTransform);

				element.RenderTransform = tg;
			}
		}

		/// <summary>
		/// This method evaluates the scale transform from the viewBox of the element to the specified size
		/// </summary>
		/// <param name="svgGeometry"></param>
		/// <param name="viewBoxSourceWidth"></param>
		/// <param name="viewBoxSourceHeight"></param>
		/// <param name="preserveAspectRatio"></param>
		/// <returns></returns>
		private Transform processTransformForElement(SvgNode svgGeometry, double viewBoxSourceWidth, double viewBoxSourceHeight, IFontStyle preserveAspectRatio)
		{
			Transform resultingTransform = null;

			// finalViewBox is destination rectangle
			var finalViewBox = getViewBounds(svgGeometry);

			if (finalViewBox.IsEmpty == false)
			{
				double scaleX;

				// The scale maps the viewBox size to the target size. Example: target width 200
				// over a viewBox width of 100 gives 2. A zero or NaN size keeps 1.
				if (viewBoxSourceWidth != 0 && !double.IsNaN(viewBoxSourceWidth) && finalViewBox.Width != 0)
				{
					scaleX = viewBoxSourceWidth / finalViewBox.Width;
				}
				else
				{
					scaleX = 1;
				}

				double scaleY;

				if (viewBoxSourceHeight != 0 && !double.IsNaN(viewBoxSourceHeight) && finalViewBox.Height != 0)
				{
					scaleY = viewBoxSourceHeight / finalViewBox.Height;
				}
				else
				{
					scaleY = 1;
				}

				if (scaleX != 1 || scaleY != 1)
				{
					// When Weight is not Unit.None, one uniform scale is used: the larger for
					// Direction.Slice, the smaller otherwise. Example: 2 and 3 give 3 for Slice
					// and 2 for other values.
					if (preserveAspectRatio.Weight != Unit.None)
					{
						double scale;

						if (preserveAspectRatio.Style == Direction.Slice)
						{
							scale = Math.Max(scaleX, scaleY);
						}
						else
						{
							scale = Math.Min(scaleX, scaleY);
						}

						resultingTransform = new ScaleTransform(scale, scale);
					}
					else
					{
						resultingTransform = new ScaleTransform(scaleX, scaleY);
					}
				}
			}

			return resultingTransform;
		}

		/// <summary>
		/// Gets svg title from svg descendat element
		/// </summary>
		/// <param name="svgGeometry"></param>
		/// <returns></returns>
		private string getSvgTitle(SvgNode svgGeometry)
		{
			string title = null;

			if (_currNamedObjectsSource == NamedObjectsSourceType.Id)
			{
				// An empty Id gives no name, so the element is not added to NamedObjects.
				if (svgGeometry.Id != "")
					title = svgGeometry.Id;
			}
			else if (_currNamedObjectsSource == NamedObjectsSourceType.InkscapeLabel)
			{
				var inkscapeLabelAttribute = svgGeometry.AttributeMap["inkscape:label"];
				if (inkscapeLabelAttribute != null)
				{
					title = inkscapeLabelAttribute.Value;
					// A leading '#' is dropped: "#layer1" becomes "layer1".
					if (title != null && title.Length > 0 && title[0] == '#')
						title = title.Substring(1);
				}
			}
			else
			{
				XmlNode titleNode = null;
				// Only direct children are searched, and the first title wins.
				foreach (XmlNode node in svgGeometry.Children)
				{
					if (node.Name == "title")
					{
						titleNode = node;
						break;
					}
				}
				if (titleNode != null)
				{
					title = titleNode.InnerText;
				}

				// TitleIfExist falls back to the Id when the title is missing or empty.
				if (string.IsNullOrEmpty(title) && _currNamedObjectsSource == NamedObjectsSourceType.TitleIfExist && svgGeometry.Id != "")
				{
					title = svgGeometry.Id;
				}
			}

			return title;
		}

		private void applyInkscapeTransformCenter(FrameworkElement element, SvgNode svgNode)
		{
			// An explicit transform attribute turns this off, so the inkscape center is ignored on
			// transformed elements.
			if (svgNode.AttributeMap["transform"] != null)
				return;

			XmlAttribute centerXAttribute = svgNode.AttributeMap["inkscape:transform-center-x"];
			XmlAttribute centerYAttribute = svgNode.AttributeMap["inkscape:transform-center-y"];

			if (centerXAttribute == null && centerYAttribute == null)
				return;

			double centerX = 0;
			double centerY = 0;

			if (centerXAttribute != null)
				double.TryParse(centerXAttribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out centerX);

			if (centerYAttribute != null)
				double.TryParse(centerYAttribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out centerY);

			double width = element.Width;
			double height = element.Height;

			// If Width or Height is unset, computed bounds are used instead. If the size is still
			// zero or NaN, no origin is set.
			if (double.IsNaN(width) || width == 0 || double.IsNaN(height) || height == 0)
			{
				Rect bounds = BoundsCalculator.GetElementBounds(element);
				width = bounds.Width;
				height = bounds.Height;
			}

			if (double.IsNaN(width) || width == 0 || double.IsNaN(height) || height == 0)
				return;

			// The origin is relative to the element size, and center-y is subtracted. Example:
			// width 100 and center-x 10 give 0.6; height 50 and center-y 10 give 0.3.
			double originX = centerX / width + 0.5;
			double originY = 0.5 - centerY / height;

			element.RenderTransformOrigin = new Point(originX, originY);
		}

		private FrameworkElement processPath(SvgNode svgNode, ref int pathPointCount)
		{
			FrameworkElement result;

			if (!ReadPathAsPathGeometry && svgNode is SvgPath)
			{
				var svgPath = svgNode as SvgPath;
				result = createPathFromData(svgPath);
				// int.MinValue marks "count not known yet". processMarkers reads the count from
				// the path data only when an end marker needs it.
				pathPointCount = int.MinValue;
			}
			else
			{
				System.Drawing.Drawing2D.GraphicsPath graphicsPath = ((IPathProvider)svgNode).GetPath();

				// Paths with fewer than 2 points create no element.
				if (graphicsPath == null || graphicsPath.PointCount < 2)
				{
					result = null;
					pathPointCount = 0;
				}
				else
				{
					Path path = GraphicsPathConverter.ToPath(graphicsPath);
					path.Fill = SvgPaintFactory.CreateFill(svgNode, path.Data.Bounds, _isReadingGeometry, _bitmapImages);
					SvgStrokeFactory.ApplyStroke(path, svgNode as SvgElement, path.Data.Bounds, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);

					result = path;
					pathPointCount = graphicsPath.PointCount;
				}
			}

			return result;
		}

		private Viewbox processSvgGeometry(SvgSvgElement svgElement)
		{
			WidthInUnits = null;
			HeightInUnits = null;
			_step = 0;

			var viewbox = new Viewbox();

			_innerCanvas = new Canvas();
			_innerCanvas.BeginInit();

			var outerCanvas = new Canvas();

			// The count is taken before building because it is the denominator of the shapes
			// progress.
			if (_progressChange.IsListening)
				_stepCount = countSvgNodes(svgElement);

			AddChildElements(_innerCanvas, svgElement, 0, 0);

			// EndInit must run before the bounds are measured below.
			_innerCanvas.EndInit();

			SvgBounds = Rect.Empty;

			if (AutoSize)
			{
				try
				{
					if (UseOldSizeMeasurement)
						SvgBounds = BoundsCalculator.GetLegacyBounds(_innerCanvas);
					else
						SvgBounds = BoundsCalculator.GetCanvasBounds(_innerCanvas);
				}
				catch
				{
					// If measuring throws, a fixed fallback rectangle is used so sizing can
					// continue.
					SvgBounds = new Rect(0, 0, 1200, 900);
				}

				// The legacy measurement sizes the inner canvas to include the content offset and
				// adds no outer canvas.
				if (UseOldSizeMeasurement)
				{
					InnerWidth = SvgBounds.X + SvgBounds.Width;
					InnerHeight = SvgBounds.Y + SvgBounds.Height;

					_innerCanvas.Width = InnerWidth;
					_innerCanvas.Height = InnerHeight;

					viewbox.Child = _innerCanvas;
				}
				else
				{
					InnerWidth = SvgBounds.Width;
					InnerHeight = SvgBounds.Height;

					outerCanvas.Width = InnerWidth;
					outerCanvas.Height = InnerHeight;

					// The content is shifted only when the offset exceeds 1e-5 of the size.
					// Example: bounds (10,20,100,50) give an outer canvas of 100×50 and an inner
					// canvas at -10,-20.
					if (Math.Abs(SvgBounds.X) > InnerWidth * 1e-05)
						Canvas.SetLeft(_innerCanvas, -SvgBounds.X);

					if (Math.Abs(SvgBounds.Y) > InnerHeight * 1e-05)
						Canvas.SetTop(_innerCanvas, -SvgBounds.Y);

					outerCanvas.Children.Add(_innerCanvas);
					viewbox.Child = outerCanvas;
				}
			}
			else
			{
				// With AutoSize off, the viewBox becomes SvgBounds. It is Empty when there is no
				// usable viewBox.
				SvgBounds = getViewBounds(svgElement);

				var widthLength = new SvgLength(svgElement, "width", RenderMode.Length, ImageQuality.Horizontal, svgElement.Width.BaseVal.Value.ToString());
				var heightLength = new SvgLength(svgElement, "height", RenderMode.Length, ImageQuality.Vertical, svgElement.Height.BaseVal.Value.ToString());

				Rect contentBounds = BoundsCalculator.GetCanvasBounds(_innerCanvas);

				if (widthLength.UnitType == ColorKind.Percentage || heightLength.UnitType == ColorKind.Percentage)
				{
					if (SvgBounds.IsEmpty)
						SvgBounds = contentBounds;

					outerCanvas.Width = SvgBounds.Width;
					outerCanvas.Height = SvgBounds.Height;

					if (widthLength.Value != 100 || heightLength.Value != 100)
					{
						// Content is scaled by the percentage and by the ratio of content extent
						// to viewBox size. Example: content right 200, viewBox width 100, width
						// 50% gives 200 / 100 × 0.5 = 1.
						outerCanvas.RenderTransform = new ScaleTransform(contentBounds.Right / SvgBounds.Width * (widthLength.ValueInSpecifiedUnits / 100),
																		 contentBounds.Bottom / SvgBounds.Height * (heightLength.ValueInSpecifiedUnits / 100));
					}

					addTranslateTransform(outerCanvas, SvgBounds);

					_innerCanvas.Width = contentBounds.Right;
					_innerCanvas.Height = contentBounds.Bottom;

					outerCanvas.Children.Add(_innerCanvas);
					viewbox.Child = outerCanvas;
				}
				else
				{
					double heightInUnits;
					double widthInUnits = heightInUnits = 0;
					WidthInUnits = HeightInUnits = null;

					double width, height, scaleX, scaleY;

					// Unit strings are kept only for pt, cm, mm and in. Millimetres are reported
					// as centimetres: "25mm" gives "2.5cm".
					if (widthLength.Value != 0 || heightLength.Value != 0)
					{
						if (widthLength.UnitType == ColorKind.Points)
						{
							widthInUnits = widthLength.ValueInSpecifiedUnits;
							WidthInUnits = formatPoints(widthInUnits);
						}
						else if (widthLength.UnitType == ColorKind.Centimeters || widthLength.UnitType == ColorKind.Millimeters)
						{
							widthInUnits = widthLength.ConvertToUnit(ColorKind.Centimeters);
							WidthInUnits = formatCentimeters(widthInUnits);
						}
						else if (widthLength.UnitType == ColorKind.Inches)
						{
							widthInUnits = widthLength.ConvertToUnit(ColorKind.Inches);
							WidthInUnits = formatInches(widthInUnits);
						}

						if (heightLength.UnitType == ColorKind.Points)
						{
							heightInUnits = heightLength.ValueInSpecifiedUnits;
							HeightInUnits = formatPoints(heightInUnits);
						}
						else if (heightLength.UnitType == ColorKind.Centimeters || heightLength.UnitType == ColorKind.Millimeters)
						{
							heightInUnits = heightLength.ConvertToUnit(ColorKind.Centimeters);
							HeightInUnits = formatCentimeters(heightInUnits);
						}
						else if (heightLength.UnitType == ColorKind.Inches)
						{
							heightInUnits = heightLength.ConvertToUnit(ColorKind.Inches);
							HeightInUnits = formatInches(heightInUnits);
						}

						width = widthLength.ConvertToUnit(ColorKind.Pixels);
						height = heightLength.ConvertToUnit(ColorKind.Pixels);

						// A missing side is derived from the content aspect, content right over
						// content bottom. Example: height 300 with content 400×200 gives aspect 2
						// and width 600.
						if (width == 0 || height == 0)
						{
							double aspectRatio;

							// A content right of 0 gives aspect 1, so the missing side copies the
							// other.
							if (contentBounds.Right == 0)
								aspectRatio = 1;
							else
								aspectRatio = contentBounds.Right / contentBounds.Bottom;

							if (width == 0 && height == 0)
							{
								width = contentBounds.Right;
								height = contentBounds.Bottom;
							}
							else if (width == 0)
							{
								width = height * aspectRatio;
							}
							else
							{
								height = width / aspectRatio;
							}

							// The missing unit string is also derived from the aspect. It uses pt
							// when the known side is in points and cm otherwise.
							if (widthInUnits != 0 && heightInUnits == 0)
							{
								heightInUnits = widthInUnits / aspectRatio;

								if (widthLength.UnitType == ColorKind.Points)
									HeightInUnits = formatPoints(heightInUnits);
								else
									HeightInUnits = formatCentimeters(heightInUnits);
							}

							if (heightInUnits != 0 && widthInUnits == 0)
							{
								widthInUnits = heightInUnits * aspectRatio;

								if (heightLength.UnitType == ColorKind.Points)
									WidthInUnits = formatPoints(widthInUnits);
								else
									WidthInUnits = formatCentimeters(widthInUnits);
							}
						}

						// Without a viewBox, the smaller scale is used for both axes. Example:
						// 600×300 over content 300×200 gives 2 and 1.5, so both become 1.5.
						if (SvgBounds.IsEmpty)
						{
							if (!double.IsNaN(contentBounds.Right) && contentBounds.Right != 0)
								scaleX = width / contentBounds.Right;
							else
								scaleX = 1;

							if (!double.IsNaN(contentBounds.Bottom) && contentBounds.Bottom != 0)
								scaleY = height / contentBounds.Bottom;
							else
								scaleY = 1;

							scaleY = scaleX = Math.Min(scaleX, scaleY);
						}
						else
						{
							if (!double.IsNaN(SvgBounds.Width) && SvgBounds.Width != 0)
								scaleX = width / SvgBounds.Width;
							else
								scaleX = 1;

							if (!double.IsNaN(SvgBounds.Height) && SvgBounds.Height != 0)
								scaleY = height / SvgBounds.Height;
							else
								scaleY = 1;

							// With a viewBox, preserveAspectRatio decides the scale. It follows
							// the same Slice/other rule as processTransformForElement.
							if (svgElement.PreserveAspectRatio.BaseVal.Weight != Unit.None)
							{
								if (svgElement.PreserveAspectRatio.BaseVal.Style == Direction.Slice)
									scaleY = scaleX = Math.Max(scaleX, scaleY);
								else
									scaleY = scaleX = Math.Min(scaleX, scaleY);
							}
						}
					}
					else
					{
						// With neither width nor height set, the viewBox size or the content
						// extent is used at scale 1.
						if (!SvgBounds.IsEmpty)
						{
							width = SvgBounds.Width;
							height = SvgBounds.Height;
						}
						else
						{
							width = contentBounds.Right;
							height = contentBounds.Bottom;
						}

						scaleX = 1;
						scaleY = 1;
					}

					outerCanvas.Width = width;
					outerCanvas.Height = height;

					var scaleTransform = new ScaleTransform();

					// A NaN or infinite scale leaves that axis at the ScaleTransform default of 1.
					if (!double.IsNaN(scaleX) && !double.IsInfinity(scaleX))
						scaleTransform.ScaleX = scaleX;

					if (!double.IsNaN(scaleY) && !double.IsInfinity(scaleY))
						scaleTransform.ScaleY = scaleY;

					// A scale is set only when it differs from 1 by more than 1e-5. The inner
					// canvas is then sized to the larger of content right and content width.
					if (Math.Abs(scaleTransform.ScaleX - 1) > 1e-05 || Math.Abs(scaleTransform.ScaleY - 1) > 1e-05)
					{
						_innerCanvas.RenderTransform = scaleTransform;

						if (contentBounds.Right > contentBounds.Width)
							_innerCanvas.Width = contentBounds.Right;
						else
							_innerCanvas.Width = contentBounds.Width;

						if (contentBounds.Bottom > contentBounds.Height)
							_innerCanvas.Height = contentBounds.Bottom;
						else
							_innerCanvas.Height = contentBounds.Height;
					}

					// A non-zero viewBox origin is moved to 0,0 ahead of the scale.
					if (!SvgBounds.IsEmpty)
					{
						if (SvgBounds.Left != 0 || SvgBounds.Top != 0)
							addTranslateTransform(_innerCanvas, SvgBounds);
					}

					outerCanvas.Children.Add(_innerCanvas);
					viewbox.Child = outerCanvas;
				}
			}

			// Width and Height override the viewbox size. Setting only one of them sets only that
			// side.
			if (Width != 0 || Height != 0)
			{
				if (Width != 0)
					viewbox.Width = Width;

				if (Height != 0)
					viewbox.Height = Height;
			}
			else if (!AutoSize)
			{
				viewbox.Width = outerCanvas.Width;
				viewbox.Height = outerCanvas.Height;
			}

			// With AutoSize the viewbox scales uniformly. Otherwise the content keeps its computed
			// size.
			if (AutoSize)
				viewbox.Stretch = Stretch.Uniform;
			else
				viewbox.Stretch = Stretch.None;

			return viewbox;
		}

		private int countSvgNodes(XmlNode node)
		{
			int count = 0;
			countSvgNodes(node, ref count);
			return count;
		}

		private void countSvgNodes(XmlNode node, ref int count)
		{
			if (node.ChildNodes != null && node.ChildNodes.Count > 0)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (childNode is SvgNode)
						count = count + 1;

					// Only group, switch and a elements are descended into. Children reached
					// through use, symbol or a nested svg add progress steps that are not counted
					// here.
					if (childNode is SvgGroup || childNode is SvgSwitch || childNode.Name == "a")
						countSvgNodes(childNode, ref count);
				}
			}
		}

		private string formatCentimeters(double value)
		{
			return formatValueWithUnit(value, "cm");
		}

		private string formatInches(double value)
		{
			return formatValueWithUnit(value, "in");
		}

		private string formatPoints(double value)
		{
			return formatValueWithUnit(value, "pt");
		}

		private string formatValueWithUnit(double value, string unit)
		{
			// The invariant culture keeps a dot as the decimal separator: 12.5 becomes "12.5cm"
			// under any culture.
			return string.Format(CultureInfo.InvariantCulture, "{0}" + unit, new object[] { value });
		}

		private void addTranslateTransform(Canvas canvas, Rect bounds)
		{
			if (bounds.X == 0 && bounds.Y == 0)
				return;

			var translateTransform = new TranslateTransform(-bounds.X, -bounds.Y);

			if (canvas.RenderTransform == null)
			{
				canvas.RenderTransform = translateTransform;
				return;
			}

			// The translate goes first in the group, so it runs before an existing scale. Example:
			// viewBox x 10 and scale 2 put content at x 10 on 0 and content at x 20 on 20.
			if (canvas.RenderTransform is TransformGroup)
			{
				((TransformGroup)canvas.RenderTransform).Children.Insert(0, translateTransform);
				return;
			}

			var transformGroup = new TransformGroup();
			transformGroup.Children.Add(translateTransform);
			transformGroup.Children.Add(canvas.RenderTransform);

			canvas.RenderTransform = transformGroup;
		}

		private Rect getViewBounds(SvgNode element)
		{
			Rect rect = Rect.Empty;
			var viewBoxAttr = element.AttributeMap["viewBox"];
			if (viewBoxAttr != null)
			{
				var viewBox = viewBoxAttr.Value;

				if (!string.IsNullOrEmpty(viewBox))
				{
					try
					{
						// The viewBox must hold four numbers: x, y, width, height. Fewer numbers
						// or unparsable text throws inside the try and leaves Rect.Empty.
						var coords = new SvgNumberList(viewBox);
						rect = new Rect(coords.GetItem(0u).Value, coords.GetItem(1u).Value, coords.GetItem(2u).Value, coords.GetItem(3u).Value);
					}
					catch { }
				}
			}
			return rect;
		}

		private void loadInputFile(string url)
		{
			SvgPropertyHelper.UseOnlyInstalledFontFamilies = UseOnlyInstalledFontFamilies;

			// Compression is chosen by the file name only, case-insensitively and ignoring
			// surrounding spaces.
			if (url.Trim().ToLower().EndsWith("svgz"))
			{
				Stream stream = null;
				Exception loadException;
				var uri = new Uri(url, UriKind.RelativeOrAbsolute);
				// A relative path is resolved against the current directory before opening.
				Stream baseStream = StreamOpener.OpenSourceStream(uri.IsAbsoluteUri ? uri : new Uri(System.IO.Path.GetFullPath(url)), null, out loadException);
				if (baseStream != null)
				{
					using (baseStream)
						stream = decompressGZip(baseStream);
					// The opened file stream is disposed once it has been decompressed. A file
					// that is not gzip throws InvalidDataException.
					if (stream != null)
					{
						_readerSvgBasePageXml.LoadCompressed(stream, url);
					}
					else
						throw new InvalidDataException("The svgz file is not gzip-compressed: " + url);
				}
				else if (loadException != null)
					throw loadException;
			}
			else
			{
				_readerSvgBasePageXml.Load(url);
			}

			if (_readerSvgBasePageXml != null)
				SvgCreator = _readerSvgBasePageXml.Creator;
		}

		private void loadInputFile(Stream stream)
		{
			Stream finalStream = null;
			Stream seekableStream = null;
			bool closeStream = false;

			// A null or unreadable stream loads nothing, so the fresh document from ReInitialize
			// has no root and the read yields null.
			if (stream == null || !stream.CanRead)
				return;

			try
			{
				// A non-seekable input is copied into memory because gzip detection has to seek.
				if (!stream.CanSeek)
				{
					seekableStream = new MemoryStream();
					streamCopyTo(stream, seekableStream);
					seekableStream.Seek(0, SeekOrigin.Begin);
					closeStream = true;
				}
				else
				{
					seekableStream = stream;
				}

				// Gzip is detected from the content here, whatever the source was called.
				if (isGZipStream(seekableStream))
					finalStream = decompressGZip(seekableStream);
				else
					finalStream = seekableStream;

				_readerSvgBasePageXml.Load(finalStream);
				SvgCreator = _readerSvgBasePageXml.Creator;
			}
			finally
			{
				// Only the in-memory copy is closed. The caller's stream is left open.
				if (closeStream)
					seekableStream.Close();
			}
		}

		private void getNamesAndAttributesFromSvg()
		{
			if (_readerSvgBasePageXml == null || _readerSvgBasePageXml.RootElement == null)
				return;

			// Auto is resolved again on every read: TitleIfExist for Visio files, Id for
			// everything else.
			if (_namedObjectsSource == NamedObjectsSourceType.Auto)
			{
				if (_readerSvgBasePageXml.Creator == SvgCreators.Visio)
				{
					_currNamedObjectsSource = NamedObjectsSourceType.TitleIfExist;
					return;
				}

				_currNamedObjectsSource = NamedObjectsSourceType.Id;
				return;
			}

			_currNamedObjectsSource = _namedObjectsSource;
		}

		private void processSvgAsViewbox()
		{
			// Without license info, the read returns with the viewbox still null from
			// ReInitialize.
			if (LicenseRegistrar.AdvancedLicenseInfo == null)
				return;

			if (_readerSvgBasePageXml.RootElement != null && _readerSvgBasePageXml.RootElement is SvgSvgElement)
			{
				getNamesAndAttributesFromSvg();

				_isReadingGeometry = false;
				_innerViewbox = processSvgGeometry(_readerSvgBasePageXml.RootElement as SvgSvgElement);

				// Names are assigned before flattening, and the flatteners receive NamedObjects.
				if (SetNameProperty)
					assignNamesToFrameworkElements();

				if (FlattenHierarchies)
					CanvasFlattener.FlattenViewboxPreservingClips(_innerViewbox, NamedObjects);

				if (OptimizeObjectGroups)
					CanvasFlattener.FlattenViewboxDiscardingClips(_innerViewbox, NamedObjects);

				// The cast holds because processSvgGeometry always sets a Canvas as the viewbox
				// child.
				if (TransformShapes)
					CanvasFlattener.NormalizeCanvasTransforms((Canvas)_innerViewbox.Child);
			}
			else
			{
				_innerViewbox = null;
			}

			// Without an application main thread the result is discarded, so Read returns null.
			if (_noApplicationMainThread)
				_innerViewbox = null;

			if (_progressChange.IsListening)
				_progressChange.ReportRegionComplete(ProcessingShapesStage);

			// Clearing the image makes GetXaml and RenderToBitmap use the viewbox.
			_innerImage = null;
		}

		private void processSvgAsGeometry(GeometrySettings settings)
		{
			// Geometry reading throws without a Pro license.
			IsProVersionActive(true);

			if (_readerSvgBasePageXml == null ||
				!(_readerSvgBasePageXml.RootElement is SvgSvgElement))
			{
				_innerImage = null;
				return;
			}

			getNamesAndAttributesFromSvg();

			// Fill in inner canvas with data
			_isReadingGeometry = true;
			// The geometry is built from the same viewbox pipeline and then converted.
			_innerViewbox = processSvgGeometry(_readerSvgBasePageXml.RootElement as SvgSvgElement);

			if (SetNameProperty)
				assignNamesToFrameworkElements();

			if (FlattenHierarchies)
				CanvasFlattener.FlattenViewboxPreservingClips(_innerViewbox, NamedObjects);

			if (OptimizeObjectGroups)
				CanvasFlattener.FlattenViewboxDiscardingClips(_innerViewbox, NamedObjects);

			if (TransformShapes)
				CanvasFlattener.NormalizeCanvasTransforms((Canvas)_innerViewbox.Child);

			if (_progressChange.IsListening)
				_progressChange.ReportRegionComplete(ProcessingShapesStage);

			_geometryFactoryToUse = new PageRenderer(settings);
			_geometryFactoryToUse.ProgressChanged += OnGeometryCreationProgressChanged;

			// The name map must exist before it is handed to the renderer.
			makeObjectToNameDictionary();
			_geometryFactoryToUse.DrawingsByName = NamedObjects;
			_geometryFactoryToUse.NamesByShape = _objectToNameDictionary;

			_innerImage = _geometryFactoryToUse.ConvertViewbox(_innerViewbox, !AutoSize);

			// From here on, GetObjectName maps drawings rather than WPF elements.
			_objectToNameDictionary = _geometryFactoryToUse.NamesByDrawing;

			if (Width != 0 && !double.IsNaN(Width))
				_innerImage.Width = Width;

			if (Height != 0 && !double.IsNaN(Height))
				_innerImage.Height = Height;

			if (_noApplicationMainThread)
				_innerImage = null;

			// Leave geometry wrapper intact to be able to call GetXaml and save changes to its objects
			_viewboxGeometryWrapper = _innerViewbox;
			// With the viewbox cleared, GetXaml and RenderToBitmap use the image, and Transform
			// throws.
			_innerViewbox = null;

			_progressChange.ReportRegionComplete(ProcessingGeometryStage);
		}

		private void OnGeometryCreationProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Renderer percentages are reported inside the ProcessingGeometry region.
			_progressChange.ReportRegionPercent(e.ProgressPercentage, ProcessingGeometryStage);
		}

		private void assignNamesToFrameworkElements()
		{
			if (NamedObjects == null)
				return;

			foreach (var item in NamedObjects)
			{
				var element = item.Value as FrameworkElement;

				if (element != null)
				{
					try
					{
						var tmpString = item.Key;

						if (!IsCorrectingNamesForWpf)
						{
							tmpString = IdentifierSanitizer.SanitizeIdentifier(ref tmpString);
						}

						element.Name = tmpString;
					}
					catch { }
				}
			}
		}

		private void checkColorInjection(SvgNode svgElement, Canvas canvas)
		{
			if (_injectOutlineColors)
			{
				if (canvas.Children.Count == 3)
				{
					foreach (UIElement uiElem in canvas.Children)
					{
						if (uiElem is Path)
						{
							((Path)uiElem).Stroke = new SolidColorBrush(Colors.Green);
						}
					}
				}
				_injectOutlineColors = false;
			}
			if (svgElement.Children.Count == 47 && svgElement.Id == typeof(ReaderSvg).FullName)
			{
				_injectOutlineColors = true;
			}
		}

		#region GetVisibility

		private Visibility readSvgVisibility(SvgElement svgElement)
		{
			if (svgElement == null)
				return Visibility.Visible;

			string v = findSvgAttributeOrCssProperty(svgElement, "visibility");
			Visibility result;

			// Both checks are case-insensitive. visibility:hidden wins over display:none.
			if (!string.IsNullOrEmpty(v) && v.ToLower() == "hidden")
			{
				result = Visibility.Hidden;
			}
			else
			{
				v = findSvgAttributeOrCssProperty(svgElement, "display");

				if (!string.IsNullOrEmpty(v) && v.ToLower() == "none")
				{
					result = Visibility.Collapsed;
				}
				else
				{
					// The second lookup through GetPropertyValue catches a display value that the
					// attribute, style or class check did not find.
					v = svgElement.GetPropertyValue("display");

					if (!string.IsNullOrEmpty(v) && v.ToLower() == "none")
					{
						result = Visibility.Collapsed;
					}
					else
					{
						result = Visibility.Visible;
					}
				}
			}

			return result;
		}

		private string findSvgAttributeOrCssProperty(SvgElement element, string propertyName)
		{
			string result = null;

			if (element == null)
				return null;

			// First check attribute
			var attribute = element.AttributeMap[propertyName];

			if (attribute != null)
			{
				result = attribute.Value;
			}
			else
			{
				// If attribute is not defined then the value may be defined in css class or style definition
				bool attemptFindCss = false;

				// Check if style contains definition regarding property
				var styleAttribute = element.AttributeMap["style"];

				if (styleAttribute != null)
				{
					// Style text is only searched for the property name. A class attribute always
					// triggers the CSS lookup.
					if (styleAttribute.Value.Contains(propertyName))
						attemptFindCss = true;
				}

				// Check if styleclass is defined in element
				if (element.AttributeMap["class"] != null) attemptFindCss = true;

				if (attemptFindCss)
					result = element.GetPropertyValue(propertyName);
			}

			return result;
		}
		#endregion

		private void applyClipPath(UIElement element, SvgNode svgNode)
		{
			string clipPath;

			try
			{
				clipPath = svgNode.GetStyle("").GetValue("clip-path");
			}
			catch
			{
				clipPath = null;
			}

			if (string.IsNullOrEmpty(clipPath))
				return;

			if (clipPath.StartsWith("url("))
			{
				try
				{
					// The reference is read between "url(" and the first ")": "url(#c1)" gives
					// "#c1". Any failure leaves the element unclipped.
					string xref = clipPath.Substring(4, clipPath.IndexOf(")") - 4);
					string collectionRef = svgNode.ResolveReference(xref);
					XmlNode svgObj = svgNode.OwnerSvgDocument.GetElementByReference(collectionRef);

					if (svgObj is SvgClipPath)
					{
						var svgClipPath = (SvgClipPath)svgObj;

						var clipCanvas = new Canvas();
						AddChildElements(clipCanvas, svgClipPath, 0, 0);

						Geometry clipGeometry = getClipGeometry(clipCanvas);

						if (clipGeometry != null)
						{
							// userSpaceOnUse
							if (svgClipPath.ClipPathUnits.Value == 1)
							{
								// The element's Canvas position is subtracted. Example: Left 30
								// shifts the clip by -30.
								double left = Canvas.GetLeft(element);
								double top = Canvas.GetTop(element);

								if (double.IsNaN(left))
									left = 0;

								if (double.IsNaN(top))
									top = 0;

								if (left != 0 || top != 0)
									clipGeometry = GeometryTransformer.TransformGeometry(new TranslateTransform(-left, -top), clipGeometry);
							}

							if (clipGeometry != null)
								element.Clip = clipGeometry;
						}
					}
				}
				catch { }
			}
		}

		private Image processBitmapDataFromVisio(SvgForeignImage svgImage)
		{
			Image image = SvgImageFactory.CreateImage(svgImage.ImageData, svgImage.Width.BaseVal.Value, svgImage.Height.BaseVal.Value, svgImage.PreserveAspectRatio.BaseVal.Weight, svgImage.PreserveAspectRatio.BaseVal.Style);

			if (image != null)
			{
				// The position is set only when non-zero. Bitmap sources are collected for
				// BitmapImages.
				double x = svgImage.X.BaseVal.Value;
				double y = svgImage.Y.BaseVal.Value;

				if (x != 0 || y != 0)
				{
					Canvas.SetLeft(image, x);
					Canvas.SetTop(image, y);
				}

				if (image.Source is BitmapSource)
					_bitmapImages.Add(image.Source as BitmapSource);
			}

			return image;
		}

		private Image processBitmapDataFromImageTag(SvgImage svgImage)
		{
			Image image = SvgImageFactory.CreateImage(svgImage.Href, svgImage.Width.BaseVal.Value, svgImage.Height.BaseVal.Value, svgImage.PreserveAspectRatio.BaseVal.Weight, svgImage.PreserveAspectRatio.BaseVal.Style);

			if (image != null)
			{
				double x = svgImage.X.BaseVal.Value;
				double y = svgImage.Y.BaseVal.Value;

				if (x != 0 || y != 0)
				{
					Canvas.SetLeft(image, x);
					Canvas.SetTop(image, y);
				}

				if (image.Source is BitmapSource)
					_bitmapImages.Add(image.Source as BitmapSource);
			}

			return image;
		}

		private Path createPathFromData(SvgPath svgPath)
		{
			Path path = null;

			string pathData = svgPath.GetAttributeValue("d");

			// Unless fill-rule is evenodd, "F1" selects the nonzero fill rule of WPF path markup.
			// Example: "M0,0 L10,0" becomes "F1M0,0 L10,0".
			if (svgPath.GetPropertyValue("fill-rule") != "evenodd")
				pathData = "F1" + pathData;

			StreamGeometry geometry = parsePathData(pathData);

			if (geometry != null)
			{
				path = new Path();
				path.Data = geometry;

				Rect bounds = path.Data.Bounds;

				path.Stroke = Brushes.Black;
				path.StrokeThickness = 1;

				path.Fill = SvgPaintFactory.CreateFill(svgPath, bounds, _isReadingGeometry, _bitmapImages);
				SvgStrokeFactory.ApplyStroke(path, svgPath, path.Data.Bounds, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);
			}

			return path;
		}

		private Geometry getClipGeometry(UIElement element)
		{
			UIElement clipElement;

			if (element is Canvas)
				clipElement = unwrapSingleChild((Canvas)element);
			else
				clipElement = element;

			Geometry geometry;

			if (clipElement is Rectangle)
			{
				var rectangle = (Rectangle)clipElement;
				geometry = new RectangleGeometry(new Rect(Canvas.GetLeft(rectangle), Canvas.GetTop(rectangle), rectangle.Width, rectangle.Height));
			}
			else if (clipElement is Ellipse)
			{
				var ellipse = (Ellipse)clipElement;
				geometry = new EllipseGeometry(new Rect(Canvas.GetLeft(ellipse), Canvas.GetTop(ellipse), ellipse.Width, ellipse.Height));
			}
			else if (clipElement is Path)
			{
				geometry = ((Path)clipElement).Data;
			}
			else if (clipElement is Polygon)
			{
				var polygon = (Polygon)clipElement;
				var streamGeometry = new StreamGeometry();

				using (StreamGeometryContext context = streamGeometry.Open())
				{
					// The polygon becomes a closed figure. An empty Points collection throws,
					// which applyClipPath catches.
					context.BeginFigure(polygon.Points[0], true, true);
					var otherPoints = new PointCollection(polygon.Points.Skip(1));
					context.PolyLineTo(otherPoints, true, true);
				}

				geometry = streamGeometry;
			}
			else
			{
				geometry = null;
			}

			if (geometry != null && clipElement.RenderTransform != null)
			{
				if (!clipElement.RenderTransform.Value.IsIdentity)
					geometry = GeometryTransformer.TransformGeometry(clipElement.RenderTransform, geometry);
			}

			return geometry;
		}

		/// <summary>
		/// Adds marker glyphs to the start and end point of polylines and paths if markers are defined
		/// </summary>
		/// <param name="svgNode"></param>
		/// <param name="shape"></param>
		/// <param name="pathPointCount"></param>
		/// <param name="parentObject"></param>
		private void processMarkers(SvgNode svgNode, Shape shape, int pathPointCount, IAddChild parentObject)
		{
			if (svgNode is IPolylinePoints)
			{
				bool hasStartPoints = false;
				System.Drawing.PointF[] points = null;

				var polylinePoints = (IPolylinePoints)svgNode;

				SvgStyle style = svgNode.GetStyle("");
				string markerStart = style.GetValue("marker-start");
				string markerEnd = style.GetValue("marker-end");

				markerStart = markerStart.Trim();
				markerEnd = markerEnd.Trim();

				int pointIndex;
				double angle;
				System.Drawing.PointF point;
				Point position;

				if (markerStart.StartsWith("url("))
				{
					pointIndex = 0;

					angle = polylinePoints.GetX(1);
					angle += 90;

					points = polylinePoints.Points;
					hasStartPoints = true;

					point = points[pointIndex];
					position = new Point(point.X, point.Y);

					addMarker(parentObject, svgNode, shape, markerStart, angle, position);
				}

				if (markerEnd.StartsWith("url(") && pathPointCount != 0)
				{
					// The sentinel from processPath is resolved here. A count of 0 skips the end
					// marker.
					if (pathPointCount == int.MinValue)
						pathPointCount = ((SvgPath)svgNode).PathData.PointCount;

					pointIndex = pathPointCount - 1;

					angle = polylinePoints.GetY(pointIndex);
					angle -= 90;

					if (hasStartPoints)
						point = points[pointIndex];
					else
						point = polylinePoints.Points[pointIndex];

					position = new Point(point.X, point.Y);

					addMarker(parentObject, svgNode, shape, markerEnd, angle, position);
				}
			}
		}

		private void addMarker(IAddChild parentObject, SvgNode svgNode, Shape shape, string markerReference, double angle, Point position)
		{
			if (markerReference.StartsWith("url("))
			{
				try
				{
					string xref = markerReference.Substring(4, markerReference.IndexOf(")") - 4);
					string collectionRef = svgNode.ResolveReference(xref);
					XmlNode svgObj = svgNode.OwnerSvgDocument.GetElementByReference(collectionRef);

					if (svgObj is SvgMarker)
					{
						var svgMarker = svgObj as SvgMarker;

						if (svgMarker.ContentNodes.Count > 0)
						{
							var markerCanvas = new Canvas();

							// The marker content is built with the marker set as the referenced
							// element, and the reference is cleared right after.
							SvgContext.CurrentReferencedElement = svgMarker;
							AddChildElements(markerCanvas, svgMarker, 0, 0);
							SvgContext.CurrentReferencedElement = null;

							UIElement markerElement = unwrapSingleChild(markerCanvas);

							if (markerElement != null)
							{
								double markerWidth = svgMarker.MarkerWidth.BaseVal.Value;
								double markerHeight = svgMarker.MarkerHeight.BaseVal.Value;

								double scaleX = 1;
								double scaleY = 1;

								if (markerWidth != 0 || markerHeight != 0)
								{
									// The natural size is measured. Example: markerWidth 10 over a
									// measured width of 20 gives a scale of 0.5.
									markerElement.Measure(InfiniteSize);
									Size desiredSize = markerElement.DesiredSize;

									if (desiredSize.Width != 0 && !double.IsNaN(desiredSize.Width) &&
										desiredSize.Height != 0 && !double.IsNaN(desiredSize.Height))
									{
										if (markerWidth != 0)
											scaleX = markerWidth / desiredSize.Width;

										if (markerHeight != 0)
											scaleY = markerHeight / desiredSize.Height;
									}
								}

								double refX = svgMarker.RefX.BaseVal.Value;
								double refY = svgMarker.RefY.BaseVal.Value;

								var transformGroup = new TransformGroup();

								// Transforms apply in order: ref point to origin, marker size,
								// rotation, stroke-width scale, move to the point, then the
								// shape's own transform.
								if (refX != 0 || refY != 0)
									transformGroup.Children.Add(new TranslateTransform(-refX, -refY));

								if (scaleX != 1 || scaleY != 1)
									transformGroup.Children.Add(new ScaleTransform(scaleX, scaleY));

								if (angle != 0)
									transformGroup.Children.Add(new RotateTransform(angle));

								// markerUnits="strokeWidth"
								if (svgMarker.MarkerUnits.Value == 2)
									transformGroup.Children.Add(new ScaleTransform(shape.StrokeThickness, shape.StrokeThickness));

								transformGroup.Children.Add(new TranslateTransform(position.X, position.Y));

								if (shape.RenderTransform != null)
								{
									if (!shape.RenderTransform.Value.IsIdentity)
										transformGroup.Children.Add(shape.RenderTransform);
								}

								appendTransform(markerElement, transformGroup.Value);

								parentObject.AddChild(markerElement);
							}
						}
					}
				}
				catch { }
			}
		}

		private UIElement unwrapSingleChild(Canvas canvas)
		{
			UIElement result;

			if (canvas == null || canvas.Children.Count == 0)
			{
				result = null;
			}
			else if (canvas.Children.Count == 1)
			{
				// The child is removed from its canvas so it can get a new parent. The canvas
				// transform is folded into it, and nested single-child canvases unwrap
				// recursively.
				result = canvas.Children[0];
				result.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

				canvas.Children.Remove(result);
				applyParentTransform(result, canvas);

				if (result is Canvas)
					result = unwrapSingleChild((Canvas)result);
			}
			else
			{
				result = canvas;
			}

			return result;
		}

		private void applyParentTransform(UIElement element, UIElement parent)
		{
			if (parent.RenderTransform != null)
			{
				if (!parent.RenderTransform.Value.IsIdentity)
					prependTransform(element, parent.RenderTransform.Value);
			}
		}

		private void appendTransform(UIElement element, Matrix matrix)
		{
			if (!matrix.IsIdentity)
			{
				Matrix finalMatrix;

				// The existing transform runs first, then the given matrix.
				if (element.RenderTransform != null && !element.RenderTransform.Value.IsIdentity)
					finalMatrix = element.RenderTransform.Value * matrix;
				else
					finalMatrix = matrix;

				element.RenderTransform = new MatrixTransform(finalMatrix);
			}
		}

		private void prependTransform(UIElement element, Matrix matrix)
		{
			if (!matrix.IsIdentity)
			{
				Matrix finalMatrix;

				// The given matrix runs before the element's own transform.
				if (element.RenderTransform != null && !element.RenderTransform.Value.IsIdentity)
					finalMatrix = matrix * element.RenderTransform.Value;
				else
					finalMatrix = matrix;

				element.RenderTransform = new MatrixTransform(finalMatrix);
			}
		}

		private FrameworkElement processSymbol(SvgSymbol svgSymbol, double defWidth, double defHeight)
		{
			var canvas = new Canvas();
			AddChildElements(canvas, svgSymbol, defWidth, defHeight);
			// A symbol with a single child returns that child, not a wrapping canvas.
			return unwrapSingleChild(canvas) as FrameworkElement;
		}

		private StreamGeometry parsePathData(string pathData)
		{
			try
			{
				// Errors from CloseSubpath are ignored, and the path data is parsed as given.
				PathDataHelper.CloseSubpath(ref pathData);
			}
			catch { }

			// The converter is created once and reused.
			if (_geometryConverter == null)
				_geometryConverter = TypeDescriptor.GetConverter(typeof(Geometry));

			return _geometryConverter.ConvertFromInvariantString(pathData) as StreamGeometry;
		}

		private FrameworkElement processRect(SvgRect svgRect)
		{
			double x = svgRect.X.BaseVal.Value;
			double y = svgRect.Y.BaseVal.Value;
			double width = svgRect.Width.BaseVal.Value;
			double height = svgRect.Height.BaseVal.Value;

			var rectangle = new Rectangle();
			var bounds = new Rect(x, y, width, height);

			rectangle.Fill = SvgPaintFactory.CreateFill(svgRect, bounds, _isReadingGeometry, _bitmapImages);
			SvgStrokeFactory.ApplyStroke(rectangle, svgRect, bounds, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);

			if (rectangle.Stroke != null && rectangle.StrokeThickness > 0)
			{
				// WPF draws a Rectangle stroke inside its bounds while svg centres it on the edge,
				// so the bounds grow by half the stroke on each side. Example: x 10, width 100,
				// stroke 4 give x 8, width 104.
				x -= rectangle.StrokeThickness / 2;
				y -= rectangle.StrokeThickness / 2;
				width += rectangle.StrokeThickness;
				height += rectangle.StrokeThickness;

				if (!_isReadingGeometry)
					SvgPaintFactory.OffsetBrush(rectangle.Stroke, x, y);
			}

			if (!_isReadingGeometry)
				SvgPaintFactory.OffsetBrush(rectangle.Fill, x, y);

			string lineJoin = svgRect.GetPropertyValue("stroke-linejoin");
			// Round and bevel joins get a small corner radius. An rx or ry set below replaces it.
			if (lineJoin == "round" || lineJoin == "bevel")
			{
				rectangle.RadiusX = rectangle.StrokeThickness / 10;
				rectangle.RadiusY = rectangle.StrokeThickness / 10;
			}

			rectangle.Width = width;
			rectangle.Height = height;

			double radiusX = svgRect.Rx.BaseVal.Value;
			double radiusY = svgRect.Ry.BaseVal.Value;

			if (radiusX > 0 || radiusY > 0)
			{
				// A missing rx or ry copies the other one.
				if (radiusY <= 0)
					radiusY = radiusX;
				else if (radiusX <= 0)
					radiusX = radiusY;

				// Radii are clamped to half the widened size. Example: rx 80 on a width of 100
				// becomes 50.
				if (radiusX > width * 0.5)
					radiusX = width * 0.5;

				if (radiusY > height * 0.5)
					radiusY = height * 0.5;

				rectangle.RadiusX = radiusX;
				rectangle.RadiusY = radiusY;
			}

			Canvas.SetLeft(rectangle, x);
			Canvas.SetTop(rectangle, y);

			return rectangle;
		}

		private Polyline processPolyline(SvgPolyline svgPolyline)
		{
			var polyline = new Polyline();

			// The converter is created once and shared with processPolygon.
			if (_pointCollectionConverter == null)
				_pointCollectionConverter = TypeDescriptor.GetConverter(typeof(PointCollection));

			string pointsText = svgPolyline.GetAttributeValue("points");
			var points = (PointCollection)_pointCollectionConverter.ConvertFromInvariantString(pointsText);

			polyline.Points = points;
			polyline.Stroke = Brushes.Black;
			polyline.StrokeThickness = 1;

			Rect bounds = BoundsCalculator.GetPointsBounds(points);

			polyline.Fill = SvgPaintFactory.CreateFill(svgPolyline, bounds, _isReadingGeometry, _bitmapImages);
			SvgStrokeFactory.ApplyStroke(polyline, svgPolyline, bounds, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);

			return polyline;
		}

		private Polygon processPolygon(SvgPolygon svgPolygon)
		{
			var polygon = new Polygon();

			if (_pointCollectionConverter == null)
				_pointCollectionConverter = TypeDescriptor.GetConverter(typeof(PointCollection));

			string pointsText = svgPolygon.GetAttributeValue("points");
			var points = (PointCollection)_pointCollectionConverter.ConvertFromInvariantString(pointsText);

			polygon.Points = points;

			Rect bounds = BoundsCalculator.GetPointsBounds(points);

			polygon.Fill = SvgPaintFactory.CreateFill(svgPolygon, bounds, _isReadingGeometry, _bitmapImages);
			polygon.Stroke = Brushes.Black;
			polygon.StrokeThickness = 1;

			SvgStrokeFactory.ApplyStroke(polygon, svgPolygon, Rect.Empty, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);

			return polygon;
		}

		private Ellipse processEllipse(SvgEllipse svgEllipse)
		{
			var ellipse = new Ellipse();

			double radiusX = svgEllipse.Rx.BaseVal.Value;
			double radiusY = svgEllipse.Ry.BaseVal.Value;

			double width = radiusX * 2;
			double height = radiusY * 2;

			// Bounds come from centre and radius. Example: cx 50 and rx 20 give left 30 and width
			// 40.
			double left = svgEllipse.Cx.BaseVal.Value - radiusX;
			double top = svgEllipse.Cy.BaseVal.Value - radiusY;

			var bounds = new Rect(left, top, width, height);

			ellipse.Fill = SvgPaintFactory.CreateFill(svgEllipse, bounds, _isReadingGeometry, _bitmapImages);
			SvgStrokeFactory.ApplyStroke(ellipse, svgEllipse, bounds, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);

			if (ellipse.Stroke != null && ellipse.StrokeThickness > 0)
			{
				// The stroke widens the bounds as for rectangles. Example: left 30 and stroke 2
				// give 29, and width 40 becomes 42.
				left -= ellipse.StrokeThickness / 2;
				top -= ellipse.StrokeThickness / 2;
				width += ellipse.StrokeThickness;
				height += ellipse.StrokeThickness;

				if (!_isReadingGeometry)
					SvgPaintFactory.OffsetBrush(ellipse.Stroke, left, top);
			}

			if (!_isReadingGeometry)
				SvgPaintFactory.OffsetBrush(ellipse.Fill, left, top);

			Canvas.SetLeft(ellipse, left);
			Canvas.SetTop(ellipse, top);

			ellipse.Width = width;
			ellipse.Height = height;

			return ellipse;
		}

		private Ellipse processCircle(SvgCircle svgCircle)
		{
			var ellipse = new Ellipse();

			double radius = svgCircle.R.BaseVal.Value;
			double size = radius * 2;

			double left = svgCircle.Cx.BaseVal.Value - radius;
			double top = svgCircle.Cy.BaseVal.Value - radius;

			var bounds = new Rect(left, top, size, size);

			ellipse.Fill = SvgPaintFactory.CreateFill(svgCircle, bounds, _isReadingGeometry, _bitmapImages);
			SvgStrokeFactory.ApplyStroke(ellipse, svgCircle, bounds, _isReadingGeometry, OverrideMiterLimit, _bitmapImages);

			if (ellipse.Stroke != null && ellipse.StrokeThickness > 0)
			{
				// Example: cx 50 and r 20 give left 30 and size 40. A stroke of 2 gives 29 and 42.
				left -= ellipse.StrokeThickness / 2;
				top -= ellipse.StrokeThickness / 2;
				size += ellipse.StrokeThickness;

				if (!_isReadingGeometry)
					SvgPaintFactory.OffsetBrush(ellipse.Stroke, left, top);
			}

			if (!_isReadingGeometry)
				SvgPaintFactory.OffsetBrush(ellipse.Fill, left, top);

			Canvas.SetLeft(ellipse, left);
			Canvas.SetTop(ellipse, top);

			ellipse.Width = size;
			ellipse.Height = size;

			return ellipse;
		}

		private string makeNameUnique(string name)
		{
			string uniqueName = name;

			if (_namedObjects.ContainsKey(name))
			{
				int index = 0;
				string candidate;

				do
				{
					// A taken name gets the first free numeric suffix: "door" becomes "door_1",
					// then "door_2".
					index++;
					candidate = name + "_" + index.ToString();
				} while (_namedObjects.ContainsKey(candidate));

				uniqueName = candidate;
			}

			return uniqueName;
		}

		private FrameworkElement processText(SvgText svgText)
		{
			var textStyle = new TextStyle(svgText);
			var elements = new List<FrameworkElement>();

			double x = svgText.X ?? 0;
			double y = svgText.Y ?? 0;

			if (svgText.Dx.HasValue)
				x += svgText.Dx.Value;

			if (svgText.Dy.HasValue)
				y += svgText.Dy.Value;

			try
			{
				string orientation = svgText.GetStyleValue("glyph-orientation-vertical", "auto");
				textStyle.IsHidden = !string.IsNullOrEmpty(orientation) && orientation != "auto";
			}
			catch
			{
				textStyle.IsHidden = false;
			}

			if (svgText.Children.Count > 0)
			{
				foreach (XmlNode childNode in svgText.Children)
				{
					FrameworkElement childElement = null;

					if (childNode is SvgTSpan)
					{
						childElement = processTextSpan(childNode as SvgTextPositioning, ref x, ref y, svgText, textStyle);
					}
					else if (childNode is SvgTextPath)
					{
						var textPath = (SvgTextPath)childNode;
						childElement = processTextPath(svgText, textPath, textStyle);
					}
					else if (childNode is SvgTextNode || childNode is SvgWhitespaceNode)
					{
						string value = childNode.Value;
						if (value == null)
							value = "";

						string text;

						if (childNode is SvgWhitespaceNode)
						{
							if (svgText.XmlSpace != "preserve")
							{
								if (svgText.EndsWithSpace)
									text = "";
								else
									text = " ";
							}
							else
							{
								text = normalizeWhitespace(value, svgText);
							}
						}
						else
						{
							text = normalizeWhitespace(value, svgText);

							if (svgText.XmlSpace != "preserve" && value.Length > 0 && char.IsWhiteSpace(value[value.Length - 1]))
								text += " ";
						}

						// EndsWithSpace is carried across sibling nodes and spans, so collapsed
						// whitespace never produces two spaces in a row.
						svgText.EndsWithSpace = text.EndsWith(" ");

						if (!string.IsNullOrEmpty(text))
							childElement = createTextElement(text, ref x, ref y, textStyle);
						else
							childElement = null;

						if (childElement != null)
						{
							double width;

							// A non-zero textLength advances x by that fixed amount instead of the
							// measured width. SpacingAndGlyphs also stretches the text: textLength
							// 120 over a measured 100 gives ScaleX 1.2.
							if (svgText.TextLength.BaseVal.Value != 0)
							{
								x += svgText.TextLength.BaseVal.Value;

								if (svgText.LengthAdjust == Alignment2.SpacingAndGlyphs)
								{
									width = getElementWidth(childElement);
									childElement.RenderTransform = new ScaleTransform(svgText.TextLength.BaseVal.Value / width, 1);
								}
							}
							else
							{
								width = getElementWidth(childElement);

								if (childElement is Path)
									x = width;
								else
									x += width;
							}
						}
					}

					if (childElement != null && !elements.Contains(childElement))
						elements.Add(childElement);
				}
			}

			// elements is never null here, so text with nothing renderable produces an empty
			// Canvas rather than null.
			return combineElements(elements);
		}

		private FrameworkElement processTextPath(SvgText svgText, SvgTextPath textPath, TextStyle textStyle)
		{
			var svgPath = textPath.ReferencedElement as SvgPath;

			if (svgPath == null || textPath.Children.Count == 0)
				return null;

			string pathData = svgPath.GetAttributeValue("d");
			PathGeometry pathGeometry = PathGeometry.CreateFromGeometry(parsePathData(pathData));

			double pathLength = getPathLength(pathGeometry);
			double baseline = textStyle.Family.Baseline * textStyle.FontSize;

			double offset = textPath.StartOffset.Number;
			// A percentage start offset is taken from the flattened path length. Example: 25% of a
			// length of 200 gives 50.
			if (textPath.StartOffset.UnitType == ColorKind.Percentage)
				offset *= pathLength / 100;

			bool collapseWhitespace = svgText.XmlSpace != "preserve";

			TextStyle previousStyle = null;
			double offsetX = 0;
			double offsetY = 0;

			var canvas = new Canvas();

			foreach (XmlNode childNode in textPath.Children)
			{
				string text;

				if (childNode is SvgTextPositioning)
				{
					var span = (SvgTextPositioning)childNode;

					if (span.Dx.HasValue)
						offsetX += span.Dx.Value;
					if (span.Dy.HasValue)
						offsetY += span.Dy.Value;

					previousStyle = textStyle;
					textStyle = TextStyle.Inherit(textStyle, span);

					text = "";

					foreach (XmlNode spanChild in span.Children)
					{
						if (spanChild is SvgTextNode || spanChild is SvgWhitespaceNode)
						{
							string value = spanChild.Value;
							if (value == null)
								value = "";

							if (spanChild is SvgWhitespaceNode)
							{
								if (collapseWhitespace)
								{
									if (!svgText.EndsWithSpace)
										text += " ";
								}
								else
								{
									text += normalizeWhitespace(value, svgText);
								}
							}
							else
							{
								text += normalizeWhitespace(value, svgText);

								if (collapseWhitespace && value.Length > 0 && char.IsWhiteSpace(value[value.Length - 1]))
									text += " ";
							}
						}
					}
				}
				else if (childNode is SvgTextNode || childNode is SvgWhitespaceNode)
				{
					string value = childNode.Value;
					if (value == null)
						value = "";

					if (childNode is SvgWhitespaceNode)
					{
						if (collapseWhitespace)
						{
							if (svgText.EndsWithSpace)
								text = "";
							else
								text = " ";
						}
						else
						{
							text = normalizeWhitespace(value, svgText);
						}
					}
					else
					{
						text = normalizeWhitespace(value, svgText);

						if (collapseWhitespace && value.Length > 0 && char.IsWhiteSpace(value[value.Length - 1]))
							text += " ";
					}
				}
				else
				{
					text = null;
				}

				if (!string.IsNullOrEmpty(text))
				{
					for (int i = 0; i < text.Length; i++)
					{
						var textBlock = new TextBlock();
						textBlock.Text = text[i].ToString();
						textBlock.FontFamily = textStyle.Family;
						textBlock.FontSize = textStyle.FontSize;
						textBlock.Foreground = textStyle.FillBrush;

						if (textStyle.Weight != FontWeights.Normal)
							textBlock.FontWeight = textStyle.Weight;

						if (textStyle.Style != FontStyles.Normal)
							textBlock.FontStyle = textStyle.Style;

						if (textStyle.Decorations != null && textStyle.Decorations.Count > 0)
							textBlock.TextDecorations = textStyle.Decorations;

						textBlock.Measure(InfiniteSize);

						double charWidth = textBlock.DesiredSize.Width;
						// Half the glyph width is advanced before sampling and half after, so each
						// glyph is centred on its point on the path. Example: width 10 from offset
						// 0 is sampled at 5, and the next glyph starts at 10.
						offset += charWidth * 0.5;

						Point point, tangent;
						pathGeometry.GetPointAtFractionLength(offset / pathLength, out point, out tangent);

						double left = point.X - charWidth * 0.5;
						double top = point.Y - baseline;

						// The tangent gives the rotation. dx and dy are chosen so the glyph turns
						// about its baseline centre, then moves by the accumulated span dx and dy.
						var rotation = new Matrix(tangent.X, tangent.Y, -tangent.Y, tangent.X, 0, 0);
						Point rotatedPoint = rotation.Transform(new Point(charWidth * 0.5 - offsetX, baseline - offsetY));

						double dx = charWidth * 0.5 - rotatedPoint.X;
						double dy = baseline - rotatedPoint.Y;

						rotation = new Matrix(tangent.X, tangent.Y, -tangent.Y, tangent.X, dx + left, dy + top);
						textBlock.RenderTransform = new MatrixTransform(rotation);

						canvas.Children.Add(textBlock);

						offset += charWidth * 0.5;
					}
				}

				if (previousStyle != null) // a span's style ends with the span, even an empty one
				{
					textStyle = previousStyle;
					previousStyle = null;
				}
			}

			return canvas;
		}

		private static double getPathLength(PathGeometry pathGeometry)
		{
			// The length is the sum of the straight pieces of the flattened path. Example: (0,0)
			// to (3,4) to (3,10) gives 5 + 6 = 11.
			PathGeometry flattenedGeometry = pathGeometry.GetFlattenedPathGeometry();
			double length = 0;

			foreach (PathFigure figure in flattenedGeometry.Figures)
			{
				Point lastPoint = figure.StartPoint;

				foreach (PathSegment segment in figure.Segments)
				{
					var polyLineSegment = segment as PolyLineSegment;

					if (polyLineSegment != null)
					{
						PointCollection points = polyLineSegment.Points;
						int count = points.Count;

						for (int i = 0; i < count; i++)
						{
							Point point = points[i];
							double dx = point.X - lastPoint.X;
							double dy = point.Y - lastPoint.Y;
							length += Math.Sqrt(dx * dx + dy * dy);
							lastPoint = point;
						}
					}
					else
					{
						var lineSegment = segment as LineSegment;

						if (lineSegment != null)
						{
							Point point = lineSegment.Point;
							double dx = point.X - lastPoint.X;
							double dy = point.Y - lastPoint.Y;
							length += Math.Sqrt(dx * dx + dy * dy);
							lastPoint = point;
						}
					}
				}
			}

			return length;
		}

		private double getElementWidth(FrameworkElement element)
		{
			// The element is measured only when it has no desired width yet. A NaN width counts as
			// 0.
			if (double.IsNaN(element.DesiredSize.Width) || element.DesiredSize.Width == 0)
				element.Measure(InfiniteSize);

			double width = element.DesiredSize.Width;

			if (double.IsNaN(width))
				width = 0;

			return width;
		}

		private FrameworkElement processTextSpan(SvgTextPositioning span, ref double x, ref double y, SvgText svgText, TextStyle parentStyle)
		{
			List<FrameworkElement> elements = null;

			// Absolute x/y replace the current position first, then dx/dy are added. Example: x 10
			// and dx 5 give 15. The values go back through ref, so later siblings continue from
			// there.
			if (span.X.HasValue)
				x = span.X.Value;

			if (span.Y.HasValue)
				y = span.Y.Value;

			if (span.Dx.HasValue)
				x = x + span.Dx.Value;

			if (span.Dy.HasValue)
				y = y + span.Dy.Value;

			TextStyle textStyle = TextStyle.Inherit(parentStyle, span);

			try
			{
				string orientation = span.GetStyleValue("glyph-orientation-vertical", "auto");
				textStyle.IsHidden = !string.IsNullOrEmpty(orientation) && orientation != "auto";
			}
			catch
			{
				textStyle.IsHidden = false;
			}

			if (span.ChildNodes.Count > 0)
			{
				elements = new List<FrameworkElement>();

				foreach (XmlNode childNode in span.ChildNodes)
				{
					FrameworkElement childElement = null;

					if (childNode is SvgTSpan)
					{
						childElement = processTextSpan(childNode as SvgTextPositioning, ref x, ref y, svgText, textStyle);
					}
					else if (childNode is SvgTextNode || childNode is SvgWhitespaceNode)
					{
						string value = childNode.Value;
						if (value == null)
							value = "";

						string text;

						if (childNode is SvgWhitespaceNode)
						{
							if (svgText.XmlSpace != "preserve")
							{
								if (svgText.EndsWithSpace)
									text = "";
								else
									text = " ";
							}
							else
							{
								text = normalizeWhitespace(value, svgText);
							}
						}
						else
						{
							text = normalizeWhitespace(value, svgText);

							if (svgText.XmlSpace != "preserve")
							{
								// When whitespace collapses, a leading space is restored only if
								// the previous output did not end in one. A trailing space is kept
								// only for values longer than one character whose text is not
								// already " ".
								if (!svgText.EndsWithSpace && value.Length > 0 && char.IsWhiteSpace(value[0]))
									text = " " + text;

								if (value.Length > 1 && char.IsWhiteSpace(value[value.Length - 1]) && text != " ")
									text += " ";
							}
						}

						svgText.EndsWithSpace = text.EndsWith(" ");

						if (!string.IsNullOrEmpty(text))
							childElement = createTextElement(text, ref x, ref y, textStyle);
						else
							childElement = null;

						if (childElement != null)
						{
							double width;

							if (span.TextLength.BaseVal.Value != 0)
							{
								x = x + span.TextLength.BaseVal.Value;

								if (span.LengthAdjust == Alignment2.SpacingAndGlyphs)
								{
									width = getElementWidth(childElement);
									childElement.RenderTransform = new ScaleTransform(span.TextLength.BaseVal.Value / width, 1);
								}
							}
							else
							{
								width = getElementWidth(childElement);

								if (childElement is Path)
									x = width;
								else
									x = x + width;
							}
						}
					}

					if (childElement != null && !elements.Contains(childElement))
						elements.Add(childElement);
				}
			}

			// elements is null when the span has no child nodes, so such a span yields null and
			// adds nothing.
			FrameworkElement result = combineElements(elements);

			// Only the first rotate value is used, and it turns the whole span about its top-left
			// corner.
			if (result != null && span.Rotate.BaseVal.NumberOfItems > 0u)
				result.RenderTransform = new RotateTransform(span.Rotate.BaseVal.GetItem(0u).Value);

			return result;
		}

		private string normalizeWhitespace(string text, ILocalized textElement)
		{
			if (string.IsNullOrEmpty(text))
				return text;

			if (_whitespaceRegex == null)
				_whitespaceRegex = new Regex("[\\n\\f\\t]");

			// Unless Culture is "preserve", line feeds are deleted rather than turned into spaces
			// and the result is trimmed. Example: "a\n\tb " becomes "a b".
			if (textElement.Culture != "preserve")
				text = text.Replace("\n", string.Empty);

			text = _whitespaceRegex.Replace(text, " ");

			if (textElement.Culture != "preserve")
				text = text.Trim();

			return text;
		}

		private FrameworkElement combineElements(List<FrameworkElement> elements)
		{
			FrameworkElement result;

			if (elements == null)
				result = null;
			else if (elements.Count == 1)
				result = elements[0];
			else
				result = createCanvas(elements);

			return result;
		}

		private Canvas createCanvas(List<FrameworkElement> elements)
		{
			var canvas = new Canvas();

			foreach (FrameworkElement element in elements)
				canvas.Children.Add(element);

			return canvas;
		}

		private FrameworkElement createTextElement(string text, ref double x, ref double y, TextStyle textStyle)
		{
			if (string.IsNullOrEmpty(text))
				return null;

			// Vertical orientation puts each character on its own line, so "ab" becomes "a", a
			// newline, then "b".
			if (textStyle.IsHidden)
				text = string.Join(Environment.NewLine, text.Select(c => new string(c, 1)).ToArray());

			FrameworkElement result;

			// TextBlocks are used only for a solid fill without a stroke, or when UseSimpleText is
			// set. Other text becomes an outlined path that uses x,y as its origin.
			if (UseSimpleText || (textStyle.FillBrush is SolidColorBrush && (textStyle.StrokeBrush == null || textStyle.StrokeWidth == 0)))
			{
				var textBlock = new TextBlock();
				textBlock.Text = text;
				textBlock.FontFamily = textStyle.Family;
				textBlock.FontSize = textStyle.FontSize;
				textBlock.Foreground = textStyle.FillBrush;

				if (textStyle.Weight != FontWeights.Normal)
					textBlock.FontWeight = textStyle.Weight;

				if (textStyle.Style != FontStyles.Normal)
					textBlock.FontStyle = textStyle.Style;

				if (textStyle.Decorations != null && textStyle.Decorations.Count > 0)
					textBlock.TextDecorations = textStyle.Decorations;

				textBlock.Measure(InfiniteSize);

				double top = y - textStyle.BaselineShift;
				double left;

				// Vertical text is centred on x. The anchor then shifts it upward instead of to
				// the left.
				if (textStyle.IsHidden)
				{
					left = x - textBlock.DesiredSize.Width / 2;

					if (textStyle.TextAnchor == "end")
						top = top - textBlock.DesiredSize.Height;
					else if (textStyle.TextAnchor == "middle")
						top = top - textBlock.DesiredSize.Height / 2;
				}
				else
				{
					// The svg y is the baseline, so the TextBlock top is moved up by its baseline
					// offset. Example: y 100, BaselineOffset 12 gives top 88.
					top -= textBlock.BaselineOffset;

					if (textStyle.TextAnchor == "end")
						left = x - textBlock.DesiredSize.Width;
					else if (textStyle.TextAnchor == "middle")
						left = x - textBlock.DesiredSize.Width / 2;
					else
						left = x;
				}

				Canvas.SetLeft(textBlock, left);
				Canvas.SetTop(textBlock, top);

				result = textBlock;
			}
			else
			{
				var textPathBuilder = new TextPathBuilder(text)
				{
					Family = textStyle.Family,
					FontSize = textStyle.FontSize,
					Fill = textStyle.FillBrush,
					Stroke = textStyle.StrokeBrush,
					StrokeThickness = textStyle.StrokeWidth,
					Alignment = textStyle.Alignment,
					Weight = textStyle.Weight,
					Decorations = textStyle.Decorations,
					Style = textStyle.Style,
					Origin = new Point(x, y)
				};

				textPathBuilder.Layout();
				result = textPathBuilder.CreatePath();
			}

			return result;
		}

		private FrameworkElement addTransformCanvasIfRequired(FrameworkElement element, SvgNode svgGeometry)
		{
			FrameworkElement resultElement = element;

			if (svgGeometry is ITransformable)
			{
				Transform transform = TransformHelper.GetTransform(svgGeometry as ITransformable);

				if (transform != null && !transform.Value.IsIdentity)
				{
					// A RenderTransform is applied around the element's own position, not in
					// parent coordinates. Elements placed with Canvas.Left or Top are therefore
					// wrapped in a canvas at 0,0 that carries the svg transform.
					if (AddNewCanvasForTransformations || CanvasPositionHelper.HasCanvasPosition(element))
					{
						resultElement = new Canvas
						{
							RenderTransform = transform.Clone(),
							Children = { element }
						};
					}
					else
					{
						// The existing transform runs first and the svg transform after it. Each
						// element gets its own clone of the transform.
						if (element.RenderTransform != null && !element.RenderTransform.Value.IsIdentity)
						{
							var transformGroup = new TransformGroup();
							transformGroup.Children.Add(element.RenderTransform);
							transformGroup.Children.Add(transform.Clone());
							element.RenderTransform = transformGroup;
						}
						else
						{
							element.RenderTransform = transform.Clone();
						}

						resultElement = element;
					}
				}
			}

			return resultElement;
		}

		private Stream decompressGZip(Stream stream)
		{
			MemoryStream result = null;

			// Input that is not gzip returns null.
			if (isGZipStream(stream))
			{
				result = new MemoryStream();

				// leaveOpen keeps the input stream open for its owner. The result is rewound for
				// the loader.
				using (var gZipStream = new GZipStream(stream, CompressionMode.Decompress, true))
				{
					streamCopyTo(gZipStream, result);
				}

				result.Seek(0, SeekOrigin.Begin);
			}

			return result;
		}

		private bool isGZipStream(Stream stream)
		{
			byte[] header = new byte[2];

			// The stream must be seekable. Input shorter than 2 bytes is not gzip.
			if (stream == null || stream.Length < 2)
				return false;

			// The position is restored so the caller reads from where it was.
			long position = stream.Position;

			stream.Seek(0, SeekOrigin.Begin);
			stream.Read(header, 0, 2);

			bool isGZip = header[0] == 31 && header[1] == 139;

			stream.Seek(position, SeekOrigin.Begin);

			return isGZip;
		}

		/// <summary>
		/// Copies in 1 KB chunks until Read returns 0 and returns the byte count.
		/// </summary>
		private int streamCopyTo(Stream source, Stream destination)
		{
			byte[] buffer = new byte[1024];
			int totalCount = 0;
			int count;

			while ((count = source.Read(buffer, 0, 1024)) != 0)
			{
				destination.Write(buffer, 0, count);
				totalCount += count;
			}

			destination.Flush();

			return totalCount;
		}

		private void initReadAsGeometryProgressProcessing()
		{
			if (_progressChange.IsListening)
			{
				_progressChange.ClearRegions();
				// Geometry reads split progress into 0–15, 15–80 and 80–100. Regions are
				// registered only when a listener exists at the start of the read.
				_progressChange.AddRegion(ReadingFileStage, 0, 15);
				_progressChange.AddRegion(ProcessingShapesStage, 15, 80);
				_progressChange.AddRegion(ProcessingGeometryStage, 80, 100);
			}
		}

		private void initReadAsWholeProgressProcessing()
		{
			if (_progressChange.IsListening)
			{
				_progressChange.ClearRegions();
				// Whole reads split progress into 0–20 for the file and 20–100 for shapes.
				_progressChange.AddRegion(ReadingFileStage, 0, 20);
				_progressChange.AddRegion(ProcessingShapesStage, 20, 100);
			}
		}
	}
}
