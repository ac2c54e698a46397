using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Ab.Common.Licensing;
using System.Runtime.InteropServices;
using Cyvivia.Utility.ReaderWmf;
using Cyvivia.Common.ReaderWmf;
using Cyvivia.Common.ReaderSvg;

namespace Cyvivia
{
    /// <summary>
    /// Class ReaderWmf is used to read metafile (WMF, EMF, EMF+), parse items in the metafile and return visual object that contains content of the metafile.
    /// How to read metafile
    /// 1. Create an instance of ReaderWmf class and assign a handler to ProgressChanged event to get information about the reading process (optional)
    /// 2. Load metafile with one of the Read method overloads. The supported metafile formats are WMF, aldus WMF, EMF and EMF+.
    /// 3. If a metafile has been successfully read, then the method returns returns WPF Viewbox object that contains all the content from the metafile. 
    ///    To know that the metafile has been read successfully, also check that the result is not null.
    /// 4. If reading the metafile has failed then the method throws an exception.
    /// Loaded metafile is re-assembled into WPF content via Canvas, System.Windows Shapes objects (Ellipse, Polygon, Path, Image, Glyphs, DrawingBrush, ...), Brushes (SolidColorBrush, 
    /// LinearGradientBrush, ...), Pen objects, Transformations, ...
    /// </summary>
    public class ReaderWmf
        : IDisposable
    {
        #region Private fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _MetafileFileName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Stream _MetafileStream;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IntPtr _hEmf;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MetafileReader _emfFile;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MetafilePlayer _recordEngine;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ColorCodec _canvasWithGeometry;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DrawingConverter _drawingConverter;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static ReaderWmf _defaultReaderWmf;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isLicenseValid;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _objectsCount;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _lastProgessPercentage;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _bytesLeft;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _bufferTotalLength;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _previousRecordNumber;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isScaleCorrection;


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _geometryOnly;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Size _vectorSize;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private BinaryReader _emfFileBinaryReader;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] _metafileFileContent;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MetafileFormat _fileType;

        private double _width;
        private double _height;
        private double _customContentWidth;
        private double _customContentHeight;
        private bool _combineGradientPolygons;
        private Viewbox _lastReadViewbox;
        private float _minLineWidthFactor;
        private float _usedMinLineWidthFactor;
        private bool _showDemoTextInEvaluation;
        private bool _removeEmptyTextBlocks;
        private bool _readEmfPlusRecords;
        private bool _readPatternBrushes;
        private bool _convertPatternBrushesToColor;
        private bool _processCharacterSpacing;
        private bool _createTextBlockForEachCharacter;
        private bool _disableTextScaling;
        private double _limitToScaleCustomTextWidth;
        private double _allowedCharacterSpacingWidthDifference;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<BitmapSource> _metafileImages;
        [EditorBrowsable(EditorBrowsableState.Never)]
        private List<EmbeddedImageData> _embeddedImagesData;

        private bool _autoSize;
        private MetafileUnits _metafileUnits;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static AbAdvancedLicenseInfo _licenseAbAdvancedLicenseInfo;

        private const int CfEnhMetafile = 14;
        private const int CfMetafilePict = 3;
        private const int MmAnisotropic = 8;

        #endregion


        #region Width, Height - OBSOLETE
        /// <summary>
        /// Width of the Viewbox where metafile is rendered (can be 0 to allow autosizing)
        /// </summary>
        public double Width
        {
            // A value of 0 keeps the computed size. A non-zero value is applied to the resulting
            // Viewbox or Image and also passed to SizeHelper.ComputeSize for GetSize.
            get { return _width; }
            set { _width = value; }
        }

        /// <summary>
        /// Height of the Viewbox where metafile is rendered (can be 0 to allow autosizing)
        /// </summary>
        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }
        #endregion

        #region CustomContentWidth & CustomContentHeight
        /// <summary>
        /// Custom width of the content.
        /// 
        /// If the value is 0 then the real content size is used
        /// </summary>
        public double CustomContentWidth
        {
            // Only values accepted by SizeHelper.IsPositiveFinite switch to custom size. Without a
            // Professional license, this is reset to 0 before each read.
            get { return _customContentWidth; }
            set { _customContentWidth = value; }
        }

        /// <summary>
        /// Custom height of the content.
        /// 
        /// If the value is 0 then the real content size is used
        /// </summary>
        public double CustomContentHeight
        {
            get { return _customContentHeight; }
            set { _customContentHeight = value; }
        }
        #endregion

        #region CombineGradientPolygons
        /// <summary>
        /// Gets or sets if linear and radial gradient fill shapes are combined into a single polygon
        /// </summary>
        public bool CombineGradientPolygons
        {
            get { return _combineGradientPolygons; }
            set { _combineGradientPolygons = value; }
        }
        #endregion

        #region LastReadViewbox
        /// <summary>
        /// Gets the Viewbox object that is created from the last read metafile
        /// </summary>
        public Viewbox LastReadViewbox
        {
            get { return _lastReadViewbox; }
            private set { _lastReadViewbox = value; }
        }
        #endregion

        #region LastReadImage
        /// <summary>
        /// Gets the Image object that is created from the last read geometry
        /// </summary>
        public Image LastReadImage { get; private set; }
        #endregion

        #region MinLineWidthFactor, UsedMinLineWidthFactor
        /// <summary>
        /// Gets or sets the minimum allowed width of the lines. This value is calculated with the following formula: metafilePixelWidth / MinLineWidthFactor.
        /// When the value is 0 the factor is calculated automatically.
        /// </summary>
        public float MinLineWidthFactor
        {
            // Both 0 and NaN mean automatic calculation.
            get { return _minLineWidthFactor; }
            set { _minLineWidthFactor = value; }
        }

        /// <summary>
        /// Returns the value of the MinLineWidthFactor that was actually used (if the value was 0, this property will return the calculated effective value)
        /// </summary>
        public float UsedMinLineWidthFactor
        {
            get { return _usedMinLineWidthFactor; }
            private set { _usedMinLineWidthFactor = value; }
        }
        #endregion

        #region ShowDemoTextInEvaluation
        /// <summary>
        /// The property is obsolete and is not used any more.
        /// </summary>
        [Obsolete("ShowDemoTextInEvaluation is not used any more.")]
        public bool ShowDemoTextInEvaluation
        {
            get { return _showDemoTextInEvaluation; }
            set { _showDemoTextInEvaluation = value; }
        }
        #endregion

        #region RemoveEmptyTextBlocks
        /// <summary>
        /// RemoveEmptyTextBlocks specifies if the empty text blocks will removed from the resulting code.
        /// The default value is false.
        /// </summary>
        public bool RemoveEmptyTextBlocks
        {
            // This value is passed to the player as RenderTextAsPath.
            get { return _removeEmptyTextBlocks; }
            set { _removeEmptyTextBlocks = value; }
        }
        #endregion

        #region ReadEmfPlusRecords
        /// <summary>
        /// Gets or sets if EMF+ records will be read. The default value is true;
        /// </summary>
        public bool ReadEmfPlusRecords
        {
            // Without a Professional license, this is forced to false at the start of each read.
            get { return _readEmfPlusRecords; }
            set { _readEmfPlusRecords = value; }
        }
        #endregion

        #region ReadPatternBrushes
        /// <summary>
        /// Gets or sets if Pattern brushes will be read. The default value is true.
        /// </summary>
        public bool ReadPatternBrushes
        {
            // This value is passed to the player as DrawImages.
            get { return _readPatternBrushes; }
            set { _readPatternBrushes = value; }
        }


        /// <summary>
        /// Get or sets if pattern brushes should be read as SolidColorBrush - the default value is true.
        /// This is working only if the ReadPatternBrushes is set to true.
        /// </summary>
        public bool ConvertPatternBrushesToColor
        {
            // This value is passed to the player as AlphaEnabled.
            get { return _convertPatternBrushesToColor;  }
            set { _convertPatternBrushesToColor = value; }
        }
        #endregion

        #region ProcessCharacterSpacing and AllowedCharacterSpacingWidthDifference
        /// <summary>
        /// ProcessCharacterSpacing specified if the EMF GLYPH Records will be processed. This usually
        /// produces the text that looks correct. There can be some issues with scaling, especially with some
        /// fonts. Set this value to false if you experience some issues with font size.
        /// The default value is true.
        /// </summary>
        public bool ProcessCharacterSpacing
        {
            get { return _processCharacterSpacing; }
            set { _processCharacterSpacing = value; }
        }

        /// <summary>
        /// LimitToScaleCustomTextWidth is obsolete and not used any more. Use AllowedCharacterSpacingWidthDifference instead.
        /// </summary>
        [Obsolete("LimitToScaleCustomTextWidth is obsolete and not used any more. Use AllowedCharacterSpacingWidthDifference instead.")]
        public double LimitToScaleCustomTextWidth
        {
            get { return _limitToScaleCustomTextWidth; }
            set { _limitToScaleCustomTextWidth = value; }
        }

        /// <summary>
        /// If character spacing is used then a text block is scaled to fit the specified
        /// bounding box. This can cause the width of the text characters to be scaled.
        /// AllowedCharacterSpacingWidthDifference specifies the percentage of the scaling in X direction
        /// that is allowed to stay in the result. If the character scaling exceeds the specified percentage, text is split into individual characters.
        /// 
        /// A value of 0.5 means that 50% differences is allowed (either character width can be up to 2 times wider or up to 0.5 times smaller).
        /// Setting AllowedCharacterSpacingWidthDifference to NaN means that no changes to X scaling is allowed (each character has exact width).
        /// The default value is 1.5.
        /// </summary>
        public double AllowedCharacterSpacingWidthDifference
        {
            get { return _allowedCharacterSpacingWidthDifference; }
            set { _allowedCharacterSpacingWidthDifference = value; }
        }

        #endregion

        #region CreateTextBlockForEachCharacter
        /// <summary>
        /// If CreateTextBlockForEachCharacter is set to true then GLYPH
        /// records (character spacing) are rendered into each character
        /// separated. The result can look a bit different as the text is not
        /// formated as a whole line, instead each character is positioned separately.
        /// The default value is false.
        /// </summary>
        public bool CreateTextBlockForEachCharacter
        {
            get { return _createTextBlockForEachCharacter; }
            set { _createTextBlockForEachCharacter = value; }
        }
        #endregion

        #region DisableTextScaling
        /// <summary>
        /// DisableTextScaling can be set to true if automatic text scaling (within bounding
        /// rectangle specifed in EMF GLYPH record) should not be used.
        /// This can be useful when the text can have incorrect font size otherwise
        /// The default value is false.
        /// </summary>
        public bool DisableTextScaling
        {
            get { return _disableTextScaling; }
            set { _disableTextScaling = value; }
        }
        #endregion

        #region MetafileImages
        /// <summary>
        /// Obsolete - use EmbeddedBitmapImages property instead.
        /// </summary>
        [Obsolete("Use EmbeddedBitmapImages property instead. The property has been renamed because there were some problems with understanding this property.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<BitmapSource> MetafileImages
        {
            get
            {
                CheckProVersion(throwExceptionIfNotValid: true);
                return _metafileImages;
            }
        }


        /// <summary>
        /// EmbeddedImagesData property returns a list of EmbeddedImageData objects that provide information about bitmaps or meatafiles that was read from the EMF+ metafile.
        /// </summary>
        public List<EmbeddedImageData> EmbeddedImagesData
        {
            get
            {
                CheckProVersion(throwExceptionIfNotValid: true);
                return _embeddedImagesData;
            }
        }

        /// <summary>
        /// EmbeddedBitmapImages property returns a list of BitmapSource objects that are embedded in the EMF+ metafile.
        /// </summary>
        public List<BitmapSource> EmbeddedBitmapImages
        {
            get
            {
                // Requires a Professional license. A new list is created for each licensed read,
                // so a list taken earlier keeps the images of its own read.
                CheckProVersion(throwExceptionIfNotValid: true);
                return _metafileImages;
            }
        }
        #endregion

        #region AutoSize
        /// <summary>
        /// Specified if width and height of the resulting shapes or viewbox are fitted to
        /// include all shapes (AutoSize = true) or they are set to metafile header dimension
        /// (AutoSize = false)
        /// By default AutoSize is set to true.
        /// </summary>
        public bool AutoSize
        {            
            get { return _autoSize; }
            set { _autoSize = value; }
        }
        #endregion

        #region MetafileUnits
        /// <summary>Gets or sets the metafile Units</summary>
        public MetafileUnits MetafileUnits
        {
            get { return _metafileUnits; }
            set { _metafileUnits = value; }
        }
        #endregion


        #region ProgressChanged event - is ocured during Read method and contains progress percentage for the loading/reading process

        /// <summary>
        /// Event that is triggered during Read method and can be used to get information
        /// about the current reading progress.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;
        #endregion

        #region Delegates for callback
        /// <summary>
        /// Delegate used in ResolveRasterOperationHandler property
        /// </summary>
        /// <param name="rasterOperationCode">Raster operation code</param>
        /// <param name="destinationRectangle">Destination rectangle (in which the raster operation should be performed)</param>
        /// <returns>The returned brush is used for filling the destinationRectangle</returns>
        public delegate Brush ResolveRasterOperationHandler(uint rasterOperationCode, Rect destinationRectangle);

        #endregion

        #region ResolveRasterOperation

        /// <summary>
        /// ResolveRasterOperation can be used to create Brush objects that should be used for specified raster operation (ROPs). 
        /// </summary>
        public ResolveRasterOperationHandler ResolveRasterOperation;

        #endregion

        #region ResolveBitmapOperation
        /// <summary>
        /// ResolveBitmapOperation can be used for custom manipulation of drawn bitmaps.
        /// </summary>
        public Func<System.Drawing.Bitmap, uint, System.Drawing.Bitmap> ResolveBitmapOperation;

        #endregion

        #region ReaderWmf() - constructor
        /// <summary>
        /// Creates a new instance of ReaderWmf
        /// </summary>
        public ReaderWmf()
        {
            // The defaults set after this call survive only until the next read. A read calls
            // InnerInitializeDefaultValues again, which can override ReadEmfPlusRecords and the
            // custom size.
            InnerInitializeDefaultValues();

            MinLineWidthFactor = 0; // Calculate automatically
            RemoveEmptyTextBlocks = false;
            CombineGradientPolygons = true;
            ReadEmfPlusRecords = true;

            ProcessCharacterSpacing = true;
            LimitToScaleCustomTextWidth = 0.03;
            AllowedCharacterSpacingWidthDifference = 1.5;

            ReadPatternBrushes = true;
            ConvertPatternBrushesToColor = true;

            AutoSize = true;
        }

        /// <summary>
        /// Runs at the start of every read, not only in the constructor. Each read therefore begins
        /// from a cleared state and overwrites some user settings.
        /// </summary>
        private void InnerInitializeDefaultValues()
        {
            bool isRuntime = false;

            try
            {
                if (Application.Current != null)
                    isRuntime = true;
            }
            catch { }

            // _isLicenseValid becomes true only when Application.Current was set before
            // ReaderSetup.Initialize and is null after it. In that case every Read and
            // ReadGeometry returns null.
            ReaderSetup.Initialize(this);

            try
            {
                if (isRuntime && Application.Current == null)
                    _isLicenseValid = true;
            }
            catch { }

            // The image data of the previous read is disposed here. Objects a caller took from
            // EmbeddedImagesData become unusable once the next read starts.
            if (_embeddedImagesData != null && _embeddedImagesData.Count > 0)
            {
                foreach (var embeddedImageData in _embeddedImagesData)
                {
                    embeddedImageData.Dispose();
                }
            }

            // Deletes any GDI handle left from the previous read or from GetFromHemf.
            CloseAndRelease(releaseResources: true);
            _MetafileFileName = string.Empty;
            _MetafileStream = null;
            _recordEngine = null;
            _emfFile = null;
            _canvasWithGeometry = null;
            _isScaleCorrection = false;
            _metafileFileContent = null;
            LastReadViewbox = null;
            LastReadImage = null;
            _emfFileBinaryReader = null;

            // Without a Professional license, each read resets CustomContentWidth and
            // CustomContentHeight to 0 and turns ReadEmfPlusRecords off, whatever the caller set.
            if (!CheckProVersion(false))
            {
                CustomContentWidth = 0; // Evaluation version will always write the real size
                CustomContentHeight = 0;
                ReadEmfPlusRecords = false;
            }
        }

        /// <summary>
        /// Release any resources used by this ReaderWmf object.
        /// </summary>
        public void Dispose()
        {
            CloseAndRelease(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the GDI metafile handle is released here, for both Dispose and the finalizer.
        /// </summary>
        private void CloseAndRelease(bool releaseResources)
        {
            RemoveEmfHandle();
        }

        ~ReaderWmf()
        {
            CloseAndRelease(false);
        }

        private void RemoveEmfHandle()
        {
            // The field is zeroed after deletion, so later calls from a new read, Dispose or the
            // finalizer do not delete the same handle twice.
            if (_hEmf != IntPtr.Zero)
            {
                NativeGdi.DeleteEnhMetaFile(_hEmf);
                _hEmf = IntPtr.Zero;
            }
        }
        #endregion




        /// <summary>
        /// Returns a singleton instance of ReaderWmf that can be shared between different classes.
        /// </summary>
        public static ReaderWmf Instance
        {
            get
            {
                // Created on first access. The shared instance keeps the settings and results of
                // whichever caller read last.
                if (_defaultReaderWmf == null)
                    _defaultReaderWmf = new ReaderWmf();

                return _defaultReaderWmf;
            }
        }

        #region Read methods for reading metafile as WPF objects
        /// <summary>
        /// Reads metafile and returns all content as a Viewbox object.
        /// Metafile can be WMF, EMF or EMF+
        /// </summary>
        /// <param name="fileName">File name of the file</param>
        /// <returns>Viewbox object that contains entire metafile content</returns>
        public Viewbox Read(string fileName)
        {
            InnerInitializeDefaultValues();
            if (_isLicenseValid)
                return null;

            _MetafileFileName = fileName;
            InnerRead();
            return LastReadViewbox;
        }

        /// <summary>
        /// Reads metafile and returns all content as a Viewbox object.
        /// Metafile can be WMF, EMF or EMF+ 
        /// </summary>
        /// <param name="stream">stream that contains metafile</param>
        /// <returns>Viewbox object that contains entire metafile content</returns>
        public Viewbox Read(Stream stream)
        {
            InnerInitializeDefaultValues();
            if (_isLicenseValid)
                return null;

            _MetafileStream = stream;
            InnerRead();
            return LastReadViewbox;
        }

        /// <summary>
        /// Reads metafile and returns only geometries and brushes in an Image object.
        /// Metafile can be WMF, EMF or EMF+
        /// </summary>
        /// <param name="fileName">File name of the file</param>
        /// <returns>Image object that contains entire metafile content</returns>
        public Image ReadGeometry(string fileName)
        {
            return ReadGeometry(fileName, GeometrySettings.NoOptimization);
        }

        /// <summary>
        /// Reads metafile and returns only geometries and brushes in an Image object.
        /// Metafile can be WMF, EMF or EMF+
        /// </summary>
        /// <param name="fileName">File name of the file</param>
        /// <param name="settings">Defined properties can specify additional geometry optimization.</param>
        /// <returns>Image object that contains entire metafile content</returns>
        public Image ReadGeometry(string fileName, GeometrySettings settings)
        {
            InnerInitializeDefaultValues();
            if (_isLicenseValid)
                return null;

            _MetafileFileName = fileName;
            InnerReadGeometry(settings);
            return LastReadImage;
        }

        /// <summary>
        /// Reads metafile and returns only geometries and brushes in an Image object.
        /// Metafile can be WMF, EMF or EMF+
        /// </summary>
        /// <param name="stream">stream that contains metafile</param>
        /// <returns>Image object that contains entire metafile content</returns>
        public Image ReadGeometry(Stream stream)
        {
            InnerInitializeDefaultValues();
            if (_isLicenseValid)
                return null;

            _MetafileStream = stream;
            InnerReadGeometry(GeometrySettings.NoOptimization);
            return LastReadImage;
        }

        /// <summary>
        /// Reads metafile and returns only geometries and brushes in an Image object.
        /// Metafile can be WMF, EMF or EMF+
        /// </summary>
        /// <param name="stream">stream that contains metafile</param>
        /// <param name="settings">Defined properties can specify additional geometry optimization.</param>
        /// <returns>Image object that contains entire metafile content</returns>
        public Image ReadGeometry(Stream stream, GeometrySettings settings)
        {
            InnerInitializeDefaultValues();
            if (_isLicenseValid)
                return null;

            _MetafileStream = stream;
            InnerReadGeometry(settings);
            return LastReadImage;
        }

        private void InnerRead()
        {
            _geometryOnly = false;

            InnerPrepareFilesAndParseRecords();

            FinishProgess();

            // Clearing the Image makes GetXaml format the Viewbox of this read, not an older
            // geometry result.
            LastReadImage = null;
        }

        /// <summary>
        /// Requires a Professional license and throws without one. The full Viewbox is parsed first
        /// and then converted into a drawing Image.
        /// </summary>
        private void InnerReadGeometry(GeometrySettings settings)
        {
            CheckProVersion(throwExceptionIfNotValid: true);

            _geometryOnly = true;
            InnerPrepareFilesAndParseRecords();
            _drawingConverter = new DrawingConverter(settings);

            // The converter's progress is forwarded only when handlers exist at this moment.
            // Handlers added later during the conversion get no 70..100 updates.
            if (ProgressChanged != null)
                _drawingConverter.ProgressChanged += new ProgressChangedEventHandler(OnCanvasWithGeometryParsed);

            LastReadImage = _drawingConverter.ConvertViewbox(LastReadViewbox, false);

            FinishProgess();

            if (Width != 0)
                LastReadImage.Width = Width;

            if (Height != 0)
                LastReadImage.Height = Height;

            // Clearing the Viewbox makes GetXaml format the Image, because it prefers
            // LastReadImage.
            LastReadViewbox = null;
        }

        void OnCanvasWithGeometryParsed(object sender, ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
            {
                // Maps the converter's 0..100 onto 70..100, after the 0..70 used for parsing
                // records. Example: converter 50 gives 70 + 15 = 85.
                var newPercentage = 70 + Convert.ToInt32((e.ProgressPercentage) * 0.3);
                if (newPercentage != _lastProgessPercentage)
                {
                    OnProgressChanged(newPercentage);
                    _lastProgessPercentage = newPercentage;
                }
            }
        }


        /// <summary>
        /// Gets a string with xaml for the last read content (LastReadImage or LastReadViewbox) created with WpfXamlWriterSettings.
        /// </summary>
        /// <returns>xaml string</returns>
        public string GetXaml()
        {
            return GetXaml(new WpfXamlWriterSettings());
        }

        /// <summary>
        /// Gets a string with xaml for the last read content (LastReadImage or LastReadViewbox). The code is created with the settings defined in the settings parameter.
        /// </summary>
        /// <returns>xaml string</returns>
        public string GetXaml(BaseXamlWriterSettings settings)
        {
            // Without license info, the method returns null before any check or exception.
            if (LicenseGate.AdvancedLicenseInfo == null)
                return null;

            if (!LicenseGate.IsValidBuild())
                CheckProVersion(throwExceptionIfNotValid: true);

            if (LastReadImage == null && LastReadViewbox == null)
                throw new Exception("Call Read or ReadGeometry before using GetXaml!");

            // The caller's settings object is changed permanently here; only RootObject is
            // restored below.
            settings.StartComment = "Converted from metafile with Cyvivia.ReaderWmf. See www.vector-tools.example for more WPF and Silverlight tools.";
            string resultXaml;
            string originalRootObject = settings.RootObject;

            WpfXamlWriter contentWriter;            

            if (LastReadImage != null)
            {
                // The geometry result needs the drawing-aware WPF writer. It is built with the
                // converter's settings, so _drawingConverter must come from the same read.
                if (settings is SilverlightXamlWriterSettings)
                    throw new Exception("Silverlight does not support DrawingGeometries! Call GetXaml with WpfXamlWriterSettings instead!");
                else if (settings is WinRtXamlWriterSettings)
                    throw new Exception("Windows Runtime does not support DrawingGeometries! Call GetXaml with WpfXamlWriterSettings instead!");
                else if (settings is WpfXamlWriterSettings)                    
                    contentWriter = new WpfXamlWriter((WpfXamlWriterSettings)settings, _drawingConverter.Settings);   
                else
                    throw new Exception("Not supported XamlWriter!");

                // Shared resource counts are passed only when the converter limits the number of
                // resources.
                if (_drawingConverter.Settings.ResourcesCountLimit > 0)
                    contentWriter.SetResourceUsageCounts(_drawingConverter.ColorUsageCounts, _drawingConverter.PenUsageCounts, true);   

                // A root object equal to the type being formatted is blanked for the call. The
                // caller's value is restored before returning.
                if (settings.RootObject == "Image")
                    settings.RootObject = "";
                
                resultXaml = contentWriter.Format(LastReadImage);
            }
            else // LastReadViewbox != null
            {
                if (settings is SilverlightXamlWriterSettings)
                    contentWriter = new SilverlightWriter((SilverlightXamlWriterSettings)settings);
                else if (settings is WinRtXamlWriterSettings)
                    contentWriter = new WinRtWriter((WinRtXamlWriterSettings)settings);
                else if (settings is WpfXamlWriterSettings)
                    contentWriter = new WpfXamlWriter((WpfXamlWriterSettings)settings);
                else
                    throw new Exception("Not supported XamlWriter!");

                if (settings.RootObject == "Viewbox")
                    settings.RootObject = "";
                
                object canvas;
                // A "Canvas" root formats only the child of the Viewbox, not the Viewbox itself.
                if (settings.RootObject == "Canvas")
                {
                    settings.RootObject = "";
                    canvas = LastReadViewbox.Child;    
                }
                else
                {
                    canvas = LastReadViewbox;
                }

                resultXaml = contentWriter.Format(canvas);                
            }
            
            // Restored only on the normal path. The exceptions above are all thrown before
            // RootObject is changed.
            settings.RootObject = originalRootObject;
            return resultXaml;
        }

        /// <summary>
        /// Returns the size of the metafile. The size can be eather taken from the metafile header (if AutoSize = false) 
        /// or from the size of the geometries included in metafile (if AutoSize = true - the default setting)
        /// </summary>
        /// <returns>Size</returns>
        public Size GetSize()
        {
            if (_emfFile == null)
                throw new InvalidOperationException("The metafile must be read before using GetSize method!");
            
            return GetSize(MetafileUnits);
        }


        /// <summary>
        /// Returns the size of the metafile in the specified units.
        /// </summary>
        /// <param name="units">units of the returned size</param>
        /// <returns>Size</returns>
        public Size GetSize(MetafileUnits units)
        {
            if (_emfFile == null)
                throw new InvalidOperationException("The metafile must be read before using GetSize method!");

            Size size;

            // _vectorSize already includes AutoSize, the custom size and any Width/Height
            // override, so it is returned unchanged for the read units.
            if (units == MetafileUnits)
            {
                size = _vectorSize;
            }
            else
            {
                // With AutoSize, the read size is rescaled. Without it, the size comes from the
                // metafile header in the requested units.
                if (AutoSize)
                {
                    var scale = _emfFile.GetScaleFactor(units, MetafileUnits);
                    size = new Size(_vectorSize.Width * scale, _vectorSize.Height * scale);
                }
                else
                {
                    size = _emfFile.GetSizeInUnits(units);
                }
            }
            
            return size;
        }

        #endregion


        #region IsClipboardMetafileAvailable and GetFromClipboard

        /// <summary>
        /// Returns true if there is an EMF or EMF+ metafile in the Windows clipboard.
        /// </summary>
        /// <returns>true if there is an EMF or EML+ metafile in the Windows clipboard</returns>
        public bool IsClipboardMetafileAvailable()
        {
            try
            {
                return ClipboardNative.IsClipboardFormatAvailable(CfEnhMetafile) != 0
                    || ClipboardNative.IsClipboardFormatAvailable(CfMetafilePict) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If there is an EMF+ metafile in the Windows clipboard then this method reads the metafile and returns all content as a Viewbox object.
        /// As the Windows clipboard may not contain a metafile, use IsClipboardMetafileAvailable to check if there is an EMF+ metafile available.
        /// </summary>
        /// <returns>Viewbox object that contains entire metafile content</returns>
        public Viewbox GetFromClipboard()
        {
            Viewbox viewbox = null;

            IntPtr hEmf;
            bool isOpen = GetClipboardHandle(out hEmf);

            if (!isOpen || (hEmf == IntPtr.Zero))
                return null;

            try
            {
                // The clipboard keeps ownership of its handle, so a copy is parsed. The copy is
                // stored in _hEmf and deleted after enumeration.
                viewbox = GetFromHemf(NativeGdi.CopyEnhMetaFile(hEmf, null));
            }
            finally
            {
                if (isOpen)
                    ClipboardNative.CloseClipboard();
            }

            return viewbox;
        }

        /// <summary>
        /// If there is an EMF or EMF+ metafile in the Windows clipboard then this method reads geometries from the metafile content.
        /// The returned object is an Image object with Path as content. The Path has Data = PathGeometry defined.
        /// As the Windows clipboard may not contain a metafile, use IsClipboardMetafileAvailable to check if there is an EMF+ metafile available.
        /// </summary>
        /// <returns>Image object with Path as content. The Path has Data = PathGeometry defined.</returns>        
        public Image GetGeometryFromClipboard()
        {
            return GetGeometryFromClipboard(GeometrySettings.NoOptimization);
        }

        /// <summary>
        /// If there is an EMF or EMF+ metafile in the Windows clipboard then this method reads geometries from the metafile content.
        /// The returned object is an Image object with Path as content. The Path has Data = PathGeometry defined.
        /// As the Windows clipboard may not contain a metafile, use IsClipboardMetafileAvailable to check if there is an EMF+ metafile available.
        /// </summary>
        /// <returns>Image object with Path as content. The Path has Data = PathGeometry defined.</returns>        
        public Image GetGeometryFromClipboard(GeometrySettings settings)
        {
            Image image = null;

            IntPtr hEmf;
            bool isOpen = GetClipboardHandle(out hEmf);

            if (!isOpen || (hEmf == IntPtr.Zero))
                return null;

            try
            {
                image = GetGeometryFromHemf(NativeGdi.CopyEnhMetaFile(hEmf, null), settings);
            }
            finally
            {
                if (isOpen)
                    ClipboardNative.CloseClipboard();
            }

            return image;
        }

        private bool GetClipboardHandle(out IntPtr hEmf)
        {
            bool isOpen = false;
            hEmf = IntPtr.Zero;

            try
            {
                // Returns false without an exception when neither metafile format is on the
                // clipboard. The callers then return null.
                if (!IsClipboardMetafileAvailable())
                    return false;

                // Open the clipboard so we can read it
                isOpen = ClipboardNative.OpenClipboard(IntPtr.Zero);

                if (!isOpen)
                    throw new ExternalException("Cannot open clipboard!");

                // Only the enhanced format is requested, even when IsClipboardMetafileAvailable
                // matched the metafile picture format.
                hEmf = ClipboardNative.GetClipboardData(CfEnhMetafile);

                if (hEmf == IntPtr.Zero)
                {
                    int errorCode = NativeMethods.GetLastError();
                    throw new ExternalException(string.Format("Cannot get clipboard data! Error code: 0x{0:X}", errorCode));
                }
            }
            catch (Exception e)
            {
                // The exception leaves the caller before its finally block, so the clipboard must
                // be closed here.
                if (isOpen)
                    ClipboardNative.CloseClipboard();
                throw new ExternalException("Error getting metafile from clipboard!", e);
            }

            return isOpen;
        }

        /// <summary>
        /// Returns all content from a metafile passed as a HEMF handle as a Viewbox object
        /// The source of the HEMF handle can be clipboard but it can also be gotten by GDI Metafile.GetHemf or Graphics.GetHdc methods.
        /// </summary>
        /// <param name="hemf">HEMF metafile</param>
        /// <returns>Viewbox</returns>
        public Viewbox GetFromHemf(IntPtr hemf)
        {
            // A zero handle returns null without resetting anything. Any other handle becomes
            // owned by this reader and is deleted after parsing.
            if (hemf == System.IntPtr.Zero)
                return null;

            // Unlike GetGeometryFromHemf, this path clears all the previous state first.
            InnerInitializeDefaultValues();
            _hEmf = hemf;
            _emfFile = new MetafileReader(_hEmf);
            GrapeNewCanvasWithGeometry();
            InnerParseCanvasWithGeometry();

            LastReadImage = null;
            return LastReadViewbox;
        }

        /// <summary>
        /// Returns geometries (drawings) and brushes in an Image from a metafile passed as a HEMF handle.
        /// The source of the HEMF handle can be clipboard but it can also be gotten by GDI Metafile.GetHemf or Graphics.GetHdc methods.
        /// </summary>
        /// <param name="hemf">HEMF metafile handle</param>
        /// <param name="settings">Defined properties can specify additional geometry optimization.</param>
        /// <returns>Image</returns>
        public Image GetGeometryFromHemf(IntPtr hemf, GeometrySettings settings)
        {
            _emfFileBinaryReader = null; // records and result of a previous read are not used again
            _canvasWithGeometry = null;
            // No check for a zero handle is made here. The handle is owned by the reader and
            // deleted after enumeration, as in GetFromHemf.
            _hEmf = hemf;
            _emfFile = new MetafileReader(_hEmf);
            GrapeNewCanvasWithGeometry();
            InnerParseCanvasWithGeometry();
            _drawingConverter = new DrawingConverter(settings);
            LastReadImage = _drawingConverter.ConvertViewbox(LastReadViewbox, false);
            LastReadViewbox = null;

            return LastReadImage;
        }
        #endregion


        #region InnerPrepareFilesAndParseRecords
        private Viewbox InnerPrepareFilesAndParseRecords()
        {
            // Without license info nothing is loaded or parsed. LastReadViewbox then stays null as
            // cleared by the reset, so Read returns null.
            if (LicenseGate.AdvancedLicenseInfo != null)
            {
                InnerLoadMetafileFileFromWhatEverSourceItWasPassedTo();
                GrapeNewCanvasWithGeometry();
                InnerParseCanvasWithGeometry();
            }

            return LastReadViewbox;
        }

        private void InnerParseCanvasWithGeometry()
        {
            // A null canvas means the records were not parsed: there was no handle or no license
            // info. LastReadViewbox then keeps its value.
            if (_canvasWithGeometry == null)
                return;

            try
            {
                LastReadViewbox = _canvasWithGeometry.ResultViewbox;

                // A value of 0 for Width or Height leaves the computed size of the Viewbox.
                if (Width != 0)
                    LastReadViewbox.Width = Width;

                if (Height != 0)
                    LastReadViewbox.Height = Height;

                // Fix image sources
                if (_metafileImages != null)
                {
                    for (int i = 0; i < _metafileImages.Count; i++)
                    {
                        // Images are matched by name: list index i maps to "Image_(i+1)". Example:
                        // index 0 fills "Image_1". A missing name is skipped.
                        var image = LastReadViewbox.FindName("Image_" + (i + 1)) as Image;

                        if (image != null)
                            image.Source = _metafileImages[i];
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while building the Viewbox surfaces as this single generic
                // exception.
                throw new Exception("Cannot create Viewbox object!");
            }
        }
        #endregion

        #region InnerLoadMetafileFileFromWhatEverSourceItWasPassedTo
        private void InnerLoadMetafileFileFromWhatEverSourceItWasPassedTo()
        {
            FileStream stream = null;
            byte[] header = null;
            byte[] content = null;
            int length = 0;

            // The handle from a previous read is deleted before a new one is created, so GDI
            // handles do not pile up.
            if (_hEmf != System.IntPtr.Zero)
                RemoveEmfHandle();

            NativeGdi.PlaceableMetafileHeader placeableHeader = new NativeGdi.PlaceableMetafileHeader();

            try
            {
                if (!string.IsNullOrEmpty(_MetafileFileName)) // File name used
                {
                    if (!File.Exists(_MetafileFileName))
                        throw new FileNotFoundException("FileNotFound", _MetafileFileName);

                    // read the 4 Byte header            
                    stream = File.OpenRead(_MetafileFileName);

                    // Only streams longer than 4 bytes get a header. A file of 4 bytes or less
                    // ends with the "file is empty" exception.
                    if (stream.Length > 4)
                    {
                        header = new byte[4];
                        stream.Read(header, 0, 4);
                        // Convert.ToInt32 throws OverflowException for inputs of 2 GB or more,
                        // because the whole metafile is held in one array.
                        length = Convert.ToInt32(stream.Length);
                    }
                }
                else if ((_MetafileStream != null) && (_MetafileStream.Length > 4))
                {
                    header = new byte[4];
                    _MetafileStream.Read(header, 0, 4);
                    length = Convert.ToInt32(_MetafileStream.Length);
                }

                if (header == null)
                    throw new Exception("Cannot read metafile - file is empty!");


                // The first four bytes decide the format. An unmatched signature leaves content
                // null and ends in the "Unknown file format!" exception below.
                if (header[0] == 0x01 && // EMF          
                    header[1] == 0x00 &&
                    header[2] == 0x00 &&
                    header[3] == 0x00)                                    
                {
                    _fileType = MetafileFormat.Emf;
                }
                else if (header[0] == 0xD7 && // aldus WMF
                         header[1] == 0xCD &&
                         header[2] == 0xC6 &&
                         header[3] == 0x9A )
                {
                    _fileType = MetafileFormat.Placeable;
                }
                else if ((header[0] == 0x01 || header[0] == 0x02) && // Standard WMF
                          header[1] == 0x00 &&
                          header[2] == 0x09 &&
                          header[3] == 0x00)
                {
                    _fileType = MetafileFormat.Wmf;
                }
                else
                    _fileType = MetafileFormat.Unknown;


                // EMF and WMF are passed to GDI whole, so the four signature bytes already read
                // are put back at the start of the buffer.
                if (_fileType == MetafileFormat.Emf || _fileType == MetafileFormat.Wmf)
                {
                    content = new byte[length];
                    content[0] = header[0];
                    content[1] = header[1];
                    content[2] = header[2];
                    content[3] = header[3];

                    if (stream != null)
                        stream.Read(content, 4, length - 4);
                    else
                        _MetafileStream.Read(content, 4, length - 4);
                }
                else if (_fileType == MetafileFormat.Placeable) // Placeable metafile
                {
                    // For placeable files, the four signature bytes start the fixed-size header.
                    // The header is read and mapped onto the struct, and only the bytes after it
                    // are treated as WMF content.
                    int placeableHeaderSize = Marshal.SizeOf(typeof(NativeGdi.PlaceableMetafileHeader));
                    byte[] placeableHeaderBytes = new byte[placeableHeaderSize];
                    placeableHeaderBytes[0] = header[0];
                    placeableHeaderBytes[1] = header[1];
                    placeableHeaderBytes[2] = header[2];
                    placeableHeaderBytes[3] = header[3];

                    if (stream != null)
                        stream.Read(placeableHeaderBytes, 4, placeableHeaderBytes.Length - 4);
                    else
                        _MetafileStream.Read(placeableHeaderBytes, 4, placeableHeaderBytes.Length - 4);

                    // The array is pinned only while PtrToStructure copies it, then freed at once.
                    GCHandle handle = GCHandle.Alloc(placeableHeaderBytes, GCHandleType.Pinned);
                    placeableHeader = (NativeGdi.PlaceableMetafileHeader)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(NativeGdi.PlaceableMetafileHeader));
                    handle.Free();

                    // The WMF content is the file length minus the placeable header.
                    content = new byte[length - placeableHeaderSize];

                    if (stream != null)
                        stream.Read(content, 0, content.Length);
                    else
                        _MetafileStream.Read(content, 0, content.Length);
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }


            if (content != null)
            {
                switch (_fileType)
                {
                    case MetafileFormat.Emf:
                        _hEmf = NativeGdi.SetEnhMetaFileBits(content.Length, content);

                        if (_hEmf == System.IntPtr.Zero)
                        {
                            int errorCode = NativeMethods.GetLastError();
                            throw new FileFormatException(string.Format("Cannot create EnhancedMetafile - GDI error code: 0x{0:X}!", errorCode));
                        }

                        break;

                    case MetafileFormat.Placeable:
                        _hEmf = InnerCreateEmfFromPlaceableMetafile(content, placeableHeader);
                        break;

                    case MetafileFormat.Wmf:
                        NativeGdi.MetafileCreateParams wmfGdiMetafileCreationSettings = new NativeGdi.MetafileCreateParams();
                        // The anisotropic mapping mode lets GDI scale X and Y separately when
                        // converting the WMF.
                        wmfGdiMetafileCreationSettings.MappingMode = MmAnisotropic;

                        _hEmf = NativeGdi.SetWinMetaFileBits(content.Length, content, IntPtr.Zero, ref wmfGdiMetafileCreationSettings);

                        if (_hEmf == System.IntPtr.Zero)
                        {
                            int errorCode = NativeMethods.GetLastError();
                            throw new FileFormatException(string.Format("Cannot create EnhancedMetafile from Windows-format metafile - GDI error code: 0x{0:X}!", errorCode));
                        }                       

                        break;
                }
            }

            // Every path that produced no handle ends here, including unknown formats.
            // RemoveEmfHandle above made sure no old handle survives.
            if (_hEmf == System.IntPtr.Zero)
                throw new FileFormatException("Unknown file format!");

            // _isScaleCorrection has been set by now when the placeable path enlarged the extents.
            _emfFile = new MetafileReader(_hEmf, _isScaleCorrection);
        }

        private IntPtr InnerCreateEmfFromPlaceableMetafile(byte[] content, NativeGdi.PlaceableMetafileHeader placeableHeader)
        {
            IntPtr emf = System.IntPtr.Zero;

            if (content != null)
            {
                NativeGdi.MetafileCreateParams metafilePict = new NativeGdi.MetafileCreateParams();
                metafilePict.MappingMode = MmAnisotropic;
                metafilePict.MetafileHandle = System.IntPtr.Zero;
                // The extents start as the size of the placeable bounding box in its own units.
                metafilePict.XExtent = placeableHeader.BoundingBox.Right - placeableHeader.BoundingBox.Left;
                metafilePict.YExtent = placeableHeader.BoundingBox.Bottom - placeableHeader.BoundingBox.Top;

                Size systemOneInchSize;
                Size metafileOneInchSize;

                GraphicsConverter.GetScreenSizes(out systemOneInchSize, out metafileOneInchSize);

                // The ratio of the metafile inch to the screen inch converts the bounding box size
                // into the space GDI expects. GraphicsConverter.GetScreenSizes supplies both
                // sizes.
                var xMultiplier = metafileOneInchSize.Width / systemOneInchSize.Width;
                var yMultiplier = metafileOneInchSize.Height / systemOneInchSize.Height;

                // Example: a 1000-unit-wide box with a multiplier of 1 gives an XExtent of 100000.
                metafilePict.XExtent = Convert.ToInt32(metafilePict.XExtent * xMultiplier * 100);
                metafilePict.YExtent = Convert.ToInt32(metafilePict.YExtent * yMultiplier * 100);

                // Small pictures, with both extents below 20000, are enlarged ten times before
                // conversion. _isScaleCorrection records this, so the geometry bounds and the line
                // width factor are later divided by 10 again. Example: 15000 becomes 150000.
                if ((metafilePict.XExtent < 20000)
                   && (metafilePict.YExtent < 20000))
                {
                    metafilePict.XExtent *= 10;
                    metafilePict.YExtent *= 10;

                    _isScaleCorrection = true;
                }

                // SetWinMetaFileBits turns the WMF bytes after the placeable header into an
                // enhanced metafile handle. From here on the reader owns that handle.
                emf = NativeGdi.SetWinMetaFileBits(Convert.ToInt32(content.Length), content, System.IntPtr.Zero, ref metafilePict);

                if (emf == System.IntPtr.Zero)
                {
                    int errorCode = NativeMethods.GetLastError();
                    throw new FileFormatException(string.Format("Cannot create Metafile from Aldus Placable metafile - GDI error code: 0x{0:X}!", errorCode));
                }
            }

            return emf;
        }
        #endregion


        private void GrapeNewCanvasWithGeometry()
        {
            if (_hEmf == System.IntPtr.Zero )
                return;

            byte[] buffer = new byte[4];
            // The player receives _isScaleCorrection here, so the placeable conversion must
            // already have run. Loading always happens before this method.
            _recordEngine = new MetafilePlayer(_hEmf, _emfFile, AutoSize, MetafileUnits, _isScaleCorrection);

            if (CheckProVersion(false))
            {
                _metafileImages = new List<BitmapSource>();
                _embeddedImagesData = new List<EmbeddedImageData>();
                _recordEngine.RenderedImages = _metafileImages;
                _recordEngine.EmbeddedImages = _embeddedImagesData;
            }

            _recordEngine.ReadEmfPlusRecords = ReadEmfPlusRecords;
                
            _recordEngine.RenderTextAsPath = RemoveEmptyTextBlocks;

            _recordEngine.DrawImages = ReadPatternBrushes;
            _recordEngine.AlphaEnabled = ConvertPatternBrushesToColor;

            _recordEngine.RasterOpResolver = ResolveRasterOperation;
            _recordEngine.BitmapTransform = ResolveBitmapOperation;

            // Custom content size applies as soon as either dimension is accepted by
            // SizeHelper.IsPositiveFinite. A 0 in the other dimension is then left to
            // SizeHelper.ComputeSize.
            bool useCustomContentSize = SizeHelper.IsPositiveFinite(CustomContentWidth) ||
                                        SizeHelper.IsPositiveFinite(CustomContentHeight);            

            double scaleToPixels;
            // Without a custom size, the drawing is zoomed from MetafileUnits to pixels. With a
            // custom size, the zoom stays 1 and ViewSize does the scaling instead.
            if (!SizeHelper.IsPositiveFinite(CustomContentWidth) && !SizeHelper.IsPositiveFinite(CustomContentHeight))
            {
                if (MetafileUnits == MetafileUnits.Pixel)
                    scaleToPixels = 1;
                else
                    scaleToPixels = _emfFile.GetScaleFactor(MetafileUnits, MetafileUnits.Pixel);
            }
            else
            {
                scaleToPixels = 1d;
            }

            _recordEngine.CurrentState.UseMillimeters = _isScaleCorrection;
            _recordEngine.CurrentState.Zoom = scaleToPixels;

            Size systemOneInchSize;
            Size metafileOneInchSize;

            GraphicsConverter.GetScreenSizes(out systemOneInchSize, out metafileOneInchSize);

            Size containerSize = _emfFile.GetSizeInUnits(MetafileUnits.Pixel);

            Rect customGeometryBounds = _emfFile.FrameRect;

            // These ratios are only used in the branch below when AutoSize is false; that branch
            // sets them again anyway.
            var boundsScaleX = customGeometryBounds.Width / containerSize.Width;
            var boundsScaleY = customGeometryBounds.Height / containerSize.Height;


            if (AutoSize)
            {
                double xMinValue;
                double xMaxValue;
                // When the drawn bounds start left of 0 but the frame does not, the part left of 0
                // is cut off. Example: X = -10 and Width = 100 give a min of 0 and a max of 90.
                if ((_emfFile.BoundsRect.X < 0) && (_emfFile.FrameRect.X >= 0))
                {
                    xMinValue = 0;
                    xMaxValue = _emfFile.BoundsRect.Width + _emfFile.BoundsRect.X;

                    // If the bounds lie entirely left of 0, cutting would leave nothing, so the
                    // original bounds are kept.
                    if (xMaxValue <= 0)
                    {
                        xMinValue = _emfFile.BoundsRect.X;
                        xMaxValue = _emfFile.BoundsRect.Width;
                    }
                }
                else
                {
                    xMinValue = _emfFile.BoundsRect.X;
                    xMaxValue = _emfFile.BoundsRect.Width;
                }

                double yMinValue;
                double yMaxValue;
                if ((_emfFile.BoundsRect.Y < 0) && (_emfFile.FrameRect.Y >= 0))
                {
                    yMinValue = 0;
                    yMaxValue = _emfFile.BoundsRect.Height + _emfFile.BoundsRect.Y;

                    if (yMaxValue <= 0)
                    {
                        yMinValue = _emfFile.BoundsRect.Y;
                        yMaxValue = _emfFile.BoundsRect.Height;
                    }
                }
                else
                {
                    yMinValue = _emfFile.BoundsRect.Y;
                    yMaxValue = _emfFile.BoundsRect.Height;
                }

                Rect geometryBounds;
                // Undoes the tenfold enlargement applied to small placeable metafiles. Without
                // this, AutoSize bounds would be ten times too large.
                if (_isScaleCorrection)
                    geometryBounds = new Rect(xMinValue / 10, yMinValue / 10, xMaxValue / 10, yMaxValue / 10);
                else
                    geometryBounds = new Rect(xMinValue, yMinValue, xMaxValue, yMaxValue);

                _recordEngine.CurrentState.ViewBox = geometryBounds;
            }
            else
            {
                // The frame is divided by frame size / pixel size, so the ViewBox takes the pixel
                // size of the header. Example: a frame 2000 wide over 200 px gives a ratio of 10
                // and a ViewBox 200 wide.
                boundsScaleX = _emfFile.FrameRect.Width / containerSize.Width;
                boundsScaleY = _emfFile.FrameRect.Height / containerSize.Height;

                _recordEngine.CurrentState.ViewBox = new Rect(_emfFile.FrameRect.X / boundsScaleX,
                                                              _emfFile.FrameRect.Y / boundsScaleY,
                                                              _emfFile.FrameRect.Width / boundsScaleX,
                                                              _emfFile.FrameRect.Height / boundsScaleY);
            }
             
            _recordEngine.CurrentState.NominalWidth = _emfFile.FrameRect.Width;
            _recordEngine.CurrentState.NominalHeight = _emfFile.FrameRect.Height;
            
            _recordEngine.CurrentState.ActualWidth = _recordEngine.CurrentState.NominalWidth;
            _recordEngine.CurrentState.ActualHeight = _recordEngine.CurrentState.NominalHeight;
             
            // ViewSize is the ViewBox size adjusted by any custom content size. It is needed below
            // for the line width factor and, with custom size, as the final size.
            _recordEngine.CurrentState.ViewSize = SizeHelper.ComputeSize(_recordEngine.CurrentState.ViewBox.Size,
                                                                         CustomContentWidth,
                                                                         CustomContentHeight,
                                                                         true);

            float minLineWidthFactor;
            // The automatic factor is the width in inches divided by 3, used only for pictures
            // wider than 2 inches. Example: 960 px at 96 px per inch gives 10 / 3 ≈ 3.33. Narrower
            // pictures use 1.
            if (containerSize.Width > systemOneInchSize.Width * 2)
                minLineWidthFactor = Convert.ToSingle(containerSize.Width / systemOneInchSize.Width) / 3f;
            else
                minLineWidthFactor = 1f;

            // Matches the tenfold enlargement of small placeable metafiles.
            if (_isScaleCorrection)
                minLineWidthFactor = minLineWidthFactor / 10f;


            // A value of 0 or NaN in MinLineWidthFactor means automatic. Any other value,
            // including a negative one, is used as it stands.
            if (!double.IsNaN(MinLineWidthFactor) && MinLineWidthFactor != 0) // if calling code sets MinLineWidthFactor then use this value
                UsedMinLineWidthFactor = MinLineWidthFactor;
            else
                UsedMinLineWidthFactor = minLineWidthFactor;


            if (useCustomContentSize)
            {
                // With a custom size, the factor follows the ratio of the content width to its
                // pixel width. Example: 800 px shown at 400 changes 3.33 into 1.67.
                UsedMinLineWidthFactor = UsedMinLineWidthFactor / (Convert.ToSingle(containerSize.Width / _recordEngine.CurrentState.ViewSize.Width));
            }
            else if (MetafileUnits != MetafileUnits.Pixel)
            {
                // Without a custom size but with non-pixel units, the factor is scaled by the same
                // units-to-pixels factor as the zoom.
                var pixelScale = Convert.ToSingle(_emfFile.GetScaleFactor(MetafileUnits, MetafileUnits.Pixel));

                UsedMinLineWidthFactor *= pixelScale;
            }

            // The final factor is handed to CurrentState.Angle. UsedMinLineWidthFactor keeps the
            // value so callers can read it after the read.
            _recordEngine.CurrentState.Angle = UsedMinLineWidthFactor;


            // All state values are set before Recalculate, and ColorCodec is built from the
            // recalculated state. Changing the state after this point is not seen by the canvas.
            _recordEngine.CurrentState.Recalculate();

            _canvasWithGeometry = new ColorCodec(_recordEngine.CurrentState);            
            _canvasWithGeometry.CombineGradientPolygons = CombineGradientPolygons;

            // The canvas must be started and set as Renderer before enumeration, because every
            // record is drawn into it.
            _canvasWithGeometry.StartCanvasWithGeometry();

            _recordEngine.Renderer = _canvasWithGeometry;

            // These text settings are copied once per read, so changes made during a read take
            // effect on the next read.
            _recordEngine.Renderer.ProcessCharacterSpacing = ProcessCharacterSpacing;
            _recordEngine.Renderer.CreateTextBlockForEachCharacter = CreateTextBlockForEachCharacter;
            _recordEngine.Renderer.AllowedCharacterSpacingWidthDifference = AllowedCharacterSpacingWidthDifference;
            _recordEngine.Renderer.DisableTextScaling = DisableTextScaling;

            // The progress counters are reset for each read. _previousRecordNumber is -1 until the
            // first callback replaces it.
            _objectsCount = 0;
            _lastProgessPercentage = 0;            
            // TotalBytes from the header is used only as the progress divisor.
            _bufferTotalLength = _emfFile.Header.TotalBytes; // Using it for the progress only
            _previousRecordNumber = -1;
            
            ResetProgress();

            NativeGdi.RECT emfRectangle = new NativeGdi.RECT();

            // EnumEnhMetaFile calls RecordCallBack for every record
            bool ok = NativeGdi.EnumEnhMetaFile(System.IntPtr.Zero, _hEmf, new NativeGdi.EnhancedMetafileCallback(RecordCallBack), ref buffer, ref emfRectangle) != 0;
            
            if (!ok)
                throw new Exception("Error processing Metafile");
    
            // Do not need Handle anymore
            SaveMetafileContent(_hEmf);
            RemoveEmfHandle();

            _canvasWithGeometry.FinishCanvasWithGeometry();

            // Only a canvas with path data is frozen.
            if (_canvasWithGeometry.HasPathData)
                _canvasWithGeometry.Freeze();

            // Without a custom size, the final size comes from AutoSize and the units. The
            // reader's own Width and Height then override it through ComputeSize.
            if (!useCustomContentSize)
            {
                Size newSize;

                if (AutoSize)
                {              
                    newSize = _recordEngine.CurrentState.ViewBox.Size;
                    if (MetafileUnits != MetafileUnits.Pixel)
                    {
                        var scale = _emfFile.GetScaleFactor(MetafileUnits, MetafileUnits.Pixel);
                        newSize.Width *= scale;
                        newSize.Height *= scale;
                    }
                }
                else
                {
                    if (MetafileUnits == MetafileUnits.Pixel)
                    {
                        newSize = containerSize;
                    }
                    else
                    {
                        // scaleToPixels holds the MetafileUnits-to-pixel factor here, because this
                        // branch runs only without a custom size.
                        newSize = new Size(containerSize.Width * scaleToPixels, containerSize.Height * scaleToPixels);
                    }
                }

                _vectorSize = SizeHelper.ComputeSize(newSize, Width, Height, false);
            }
            else
            {
                // With a custom content size, the ViewSize computed before enumeration is the
                // final size. Width and Height are not applied to _vectorSize in this case.
                _vectorSize = _recordEngine.CurrentState.ViewSize;                
            }

            // GetSize returns the same _vectorSize that is set on the canvas here.
            _canvasWithGeometry.SetDimensions(_vectorSize);
        }

        private void SaveMetafileContent(IntPtr metafilePointer)
        {
            _metafileFileContent = null;

            // The content is kept only when the AppDomain friendly name contains the name checked
            // here. In every other case _metafileFileContent stays null.
            if (AppDomain.CurrentDomain.FriendlyName.Contains("Paste2Xaml") && (metafilePointer != IntPtr.Zero))
            {
                try
                {
                    // Used only in Paste2Xaml
                    uint length = NativeGdi.GetEnhMetaFileBits(metafilePointer, 0, null);

                    // This uses the usual two-call pattern: the first call returns the size and
                    // the second fills the buffer. A size of 0 leaves the content null, and any
                    // failure is swallowed.
                    if (length > 0)
                    {
                        _metafileFileContent = new byte[length];
                        NativeGdi.GetEnhMetaFileBits(metafilePointer, length, _metafileFileContent); 
                    }
                }
                catch { }
            }
        }
        

        #region RecordCallBack

        /// <summary>
        /// Runs once per record while EnumEnhMetaFile walks the metafile. Returning 1 lets the
        /// enumeration go on; GDI stops enumerating when the callback returns 0. The records come
        /// in file order, which the offset and progress counters below depend on.
        /// </summary>
        private int RecordCallBack(IntPtr EmfContext, IntPtr hHandleTable, IntPtr pEmfRecord, int nObj, IntPtr pHandle)
        {
            NativeGdi.EmfRecordData emfRecord = (NativeGdi.EmfRecordData)Marshal.PtrToStructure(pEmfRecord, typeof(NativeGdi.EmfRecordData));

            // The reader is created only on the first record of a read. Every read path first sets
            // _emfFileBinaryReader to null, so a new read never reuses the byte copy of the
            // previous metafile.
            if (_emfFileBinaryReader == null)
            {
                // GetEnhMetaFileBits with a null buffer returns the real size of the metafile
                // bits. It caps the header's TotalBytes so the copy below does not read beyond the
                // metafile, and it replaces a negative value.
                long metafileSize = NativeGdi.GetEnhMetaFileBits(_hEmf, 0, null);
                long totalBytes = _emfFile.Header.TotalBytes;
                if (totalBytes < 0 || totalBytes > metafileSize)
                    totalBytes = metafileSize;

                byte[] recordBuffer = new byte[totalBytes];
                // The copy starts at the first record, so offset 0 in the stream is the start of
                // the metafile. From there, RecordStreamOffset always points at the current record
                // in this copy.
                Marshal.Copy(pEmfRecord, recordBuffer, 0, recordBuffer.Length);
                _emfFileBinaryReader = new BinaryReader(new MemoryStream(recordBuffer));

                _recordEngine.RecordStream = _emfFileBinaryReader;
                _recordEngine.RecordStreamOffset = 0;
            }

            // The record is dispatched before the offset moves on, so the player sees the offset
            // of the record it is handling.
            _recordEngine.DispatchRecord(emfRecord, pEmfRecord);

            if (_objectsCount == 0)
            {
                // This stores the address of the first record, not a count. OnProgressChanged
                // subtracts it from the end address of each record to get the bytes processed so
                // far.
                _previousRecordNumber = InteropHelper.ToInt64Safe(pEmfRecord);
            }

            // This is the address just past the current record. Example: the first record is at A
            // and the current 100-byte record starts at A+400, so the value is A+500 and 500 bytes
            // are done.
            _bytesLeft = InteropHelper.ToInt64Safe(InteropHelper.AddLongOffset(pEmfRecord, emfRecord.nSize));
            _recordEngine.RecordStreamOffset += emfRecord.nSize;
            _objectsCount++;
            OnProgressChanged();
                        
            return 1;
        }
        #endregion

        #region Transform
        /// <summary>
        /// Transform method can be used to transform the LastReadViewbox with a Transform.
        /// This method reads the LastReadViewbox and uses the transformation to create a new Viewbox with transformed content.
        /// If updateLastReadViewbox is set to true, then the LastReadViewbox is also updated.
        /// </summary>
        /// <param name="transformation">Transform to use for transformation</param>
        /// <param name="updateLastReadViewbox">Specifies if LastReadViewbox should also be updated</param>
        /// <returns>Viewbox object with transformed viewbox</returns>
        public Viewbox Transform(Transform transformation, bool updateLastReadViewbox)
        {
            if (LastReadViewbox == null)
                throw new Exception("Cannot call Transform before reading metafile file as shapes!");

            var viewbox = TrueTransform.Transform(LastReadViewbox, transformation);

            if (updateLastReadViewbox)
                LastReadViewbox = viewbox;

            return viewbox;
        }
        #endregion



        #region ProgressChanged
        private void OnProgressChanged()
        {
            if (ProgressChanged != null)
            {
                int scale;
                if (_geometryOnly)
                    scale = 70;
                else
                    scale = 100;

                // bytes processed * scale / total bytes. Example: 500 of 1000 bytes gives 50 for a
                // full read. A geometry read uses 70 as the scale, so the same point gives 35 and
                // the drawing conversion fills 70 to 100.
                var newPercentage = Convert.ToInt32((_bytesLeft - _previousRecordNumber) * scale / _bufferTotalLength);
                // The result is clamped to 0..scale, so a wrong TotalBytes in the header cannot
                // push progress out of range.
                if (newPercentage < 0)
                    newPercentage = 0;
                else if (newPercentage > scale)
                    newPercentage = scale;

                // The event fires only when the whole-number percentage changes, not once per
                // record.
                if (newPercentage != _lastProgessPercentage)
                {
                    OnProgressChanged(newPercentage);
                    _lastProgessPercentage = newPercentage;
                }
            }
        }


        private void ResetProgress()
        {
            OnProgressChanged(0);
        }

        private void FinishProgess()
        {
            OnProgressChanged(100);
        }

        private void OnProgressChanged(int newPercentage)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressChangedEventArgs(newPercentage, null));
        }
        #endregion


        #region Licensing

        [DebuggerNonUserCode]
        private static AbLicenseInfo GetLicenseInfo(string assemblyName)
        {
            return LicenseGate.TryGetAdvancedLicenseInfo(assemblyName, typeof(ReaderWmf));
        }
        
        [DebuggerNonUserCode]
        internal static bool CheckProVersion(bool throwExceptionIfNotValid)
        {
            // Both license info and its Professional flag are required. With
            // throwExceptionIfNotValid false, this only reports the result.
            if ((LicenseGate.AdvancedLicenseInfo != null) && (LicenseGate.AdvancedLicenseInfo.IsProVersion))
            {
                return true;
            }
            else
            {
                if (throwExceptionIfNotValid)
                    throw new Exception("The method or property is only available in Professional version!");
                else
                    return false;
            }
        }

        [DebuggerNonUserCode]
        private bool IsProVersion(bool throwExceptionIfNotValid = false)
        {
            // Stand-alone license info is enough. Otherwise LicenseGate.IsValidBuild decides, and
            // the method throws only when asked to.
            if ((LicenseGate.AdvancedLicenseInfo != null) && (LicenseGate.AdvancedLicenseInfo.IsStandAlone))
                return true;
            
            var canUseProductFeatures = LicenseGate.IsValidBuild();

            if (!canUseProductFeatures && throwExceptionIfNotValid)
                throw new Exception("The Cyvivia.ReaderWmf library can be only used inside Paste2Xaml. In order to use it with your own application, a Cyvivia.ReaderWmf library license needs to be purchased!");

            return canUseProductFeatures;
        }




        /// <summary>
        /// Gets the Cyvivia.ReaderWmf license information (it is null if no Cyvivia.ReaderWmf license was assigned)
        /// </summary>
        public static AbAdvancedLicenseInfo LicenseInfo
        {
            get
            {
                // The license info is cloned once and cached. Changes made later to
                // LicenseGate.AdvancedLicenseInfo are not reflected here.
                if ((_licenseAbAdvancedLicenseInfo == null) && (LicenseGate.AdvancedLicenseInfo != null))
                    _licenseAbAdvancedLicenseInfo = (AbAdvancedLicenseInfo)LicenseGate.AdvancedLicenseInfo.Clone();

                return _licenseAbAdvancedLicenseInfo;
            }
        }
        #endregion

        /// <summary>
        /// Placeable is the WMF with the extra header that carries a bounding box. Unknown files
        /// are never parsed.
        /// </summary>
        private enum MetafileFormat
        {
            Unknown = 0,
            Emf = 1,
            Wmf = 2,
            Placeable = 3
        }
    }
}
