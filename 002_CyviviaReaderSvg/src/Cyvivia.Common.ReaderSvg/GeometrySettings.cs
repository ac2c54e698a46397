using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
#pragma warning disable 1591

namespace Cyvivia.Common.ReaderSvg
{
    /// <summary>
    /// GeometrySettings class defines conversion setting for creating geometry file.
    /// </summary>
    public class GeometrySettings : IResourceXamlWriterSettings, INotifyPropertyChanged
    {
        #region Public properties
        [Bindable(true)]
        public bool IsFrozen
        {
            get { return _isFrozen; }
            set
            {
                _isFrozen = value;
                OnPropertyChanged("IsFrozen");
            }
        }

        private bool _isFrozen;

        [Bindable(true)]
        public bool ConvertToStreamGeometry
        {
            get { return _convertToStreamGeometry; }
            set
            {
                _convertToStreamGeometry = value;
                OnPropertyChanged("ConvertToStreamGeometry");
            }
        }

        private bool _convertToStreamGeometry;

        [Bindable(true)]
        public bool ForceCounterClockWisePointsOrder
        {
            get { return _forceCounterClockWisePointsOrder; }
            set
            {
                _forceCounterClockWisePointsOrder = value;
                OnPropertyChanged("ForceCounterClockWisePointsOrder");
            }
        }

        private bool _forceCounterClockWisePointsOrder;

        [Bindable(true)]
        public bool CombineGeometries
        {
            get { return _combineGeometries; }
            set
            {
                _combineGeometries = value;
                OnPropertyChanged("CombineGeometries");
            }
        }

        private bool _combineGeometries;

        [Bindable(true)]
        public bool CombineElementWithPenAndBrush
        {
            get { return _combineElementWithPenAndBrush; }
            set
            {
                _combineElementWithPenAndBrush = value;
                OnPropertyChanged("CombineElementWithPenAndBrush");
            }
        }

        private bool _combineElementWithPenAndBrush;

        [Bindable(true)]
        public bool CombineAllSameIntoOneGeometry
        {
            get { return _combineAllSameIntoOneGeometry; }
            set
            {
                _combineAllSameIntoOneGeometry = value;
                OnPropertyChanged("CombineAllSameIntoOneGeometry");
            }
        }

        private bool _combineAllSameIntoOneGeometry;

        public GeometryTextExportType GeometryTextExport
        {
            get { return _geometryTextExport; }
            set
            {
                _geometryTextExport = value;
                OnPropertyChanged("GeometryTextExport");
            }
        }

        private GeometryTextExportType _geometryTextExport;

        /// <summary>
        /// Gets or sets IgnoreRootElementSize property that can be used to ignore viewbox size from root element.
        /// <para>
        /// This is used when rendering one svg files on many viewports (usability)
        /// </para>
        /// </summary>
        public bool IgnoreRootElementSize
        {
            get { return _ignoreRootElementSize; }
            set
            {
                // Returns early when the value is unchanged, so no PropertyChanged is raised. Most
                // other setters here raise it on every assignment, and the index, key-format and
                // resolver setters never raise it.
                if (_ignoreRootElementSize == value) return;

                _ignoreRootElementSize = value;
                OnPropertyChanged("IgnoreRootElementSize");
            }
        }

        private bool _ignoreRootElementSize;

        /// <summary>
        /// Gets or sets how many resources will contain saved xaml file.
        /// <para>Default value is -1 which means no limits.</para>
        /// <para>Value 0 means that no resource dictionary will be written to the start of the xaml file.</para>
        /// </summary>
        public int ResourcesCountLimit
        {
            get { return _resourcesCountLimit; }
            set
            {
                // Same early return as IgnoreRootElementSize: assigning the current value raises
                // no event.
                if (_resourcesCountLimit == value) return;

                _resourcesCountLimit = value;
                OnPropertyChanged("ResourcesCountLimit");
            }
        }

        private int _resourcesCountLimit;

        /// <summary>
        /// Index of first generated SolidColorBrush.
        /// <para>Default value is 1.</para>
        /// </summary>
        public int ResourcesBrushStartIndex
        {
            get { return _resourcesBrushStartIndex; }
            set { _resourcesBrushStartIndex = value; }
        }

        private int _resourcesBrushStartIndex;

        /// <summary>
        /// Index of first generated Pen.
        /// <para>Default value is 1.</para>
        /// </summary>
        public int ResourcesPenStartIndex
        {
            get { return _resourcesPenStartIndex; }
            set { _resourcesPenStartIndex = value; }
        }

        private int _resourcesPenStartIndex;

        /// <summary>
        /// Key format string used to name SolidColorBrush objects (first element for string.Format method). Default value is "Brush{0}".
        /// </summary>
        public string ResourcesSolidColorBrushKeyFormatString
        {
            get { return _resourcesSolidColorBrushKeyFormatString; }
            set { _resourcesSolidColorBrushKeyFormatString = value; }
        }

        private string _resourcesSolidColorBrushKeyFormatString;

        /// <summary>
        /// Key format string used to name Pen objects (first element for string.Format method). Default value is "Pen{0}".
        /// </summary>
        public string ResourcesPenKeyFormatString
        {
            get { return _resourcesPenKeyFormatString; }
            set { _resourcesPenKeyFormatString = value; }
        }

        private string _resourcesPenKeyFormatString;

        /// <summary>
        /// Gets or sets ResolveResourceKey delegate that can be used to resolve key for pens and brushes.
        /// The provided string contains "Brush_White" or "Pen_White" strings (depending if pen is brush) and this string needs to be converted to
        /// resource key.
        /// </summary>
        public ResolveResourceKeyDelegate ResolveResourceKey
        {
            get { return _resolveResourceKey; }
            set { _resolveResourceKey = value; }
        }

        private ResolveResourceKeyDelegate _resolveResourceKey;

        #endregion


        #region Default values
        /// <summary>
        /// This resets only the optimization flags, GeometryTextExport and ResourcesCountLimit.
        /// IgnoreRootElementSize, the start indexes, the key formats and ResolveResourceKey keep
        /// their current values. Each assignment here raises PropertyChanged, except
        /// ResourcesCountLimit when it is already -1.
        /// </summary>
        public void SetDefault()
        {
            CombineGeometries = false;
            CombineElementWithPenAndBrush = false;
            CombineAllSameIntoOneGeometry = false;

            ForceCounterClockWisePointsOrder = false;

            IsFrozen = false;
            ConvertToStreamGeometry = false;

            GeometryTextExport = GeometryTextExportType.GlyphRun;

            ResourcesCountLimit = -1;
        }

        /// <summary>
        /// Sets how many possible optimization methods are used. Percentage must be between 0 and 100.
        /// Optimzation may not be the same in diferent versions of the assembly!
        /// </summary>
        /// <param name="percentage">Percentage value between 0 and 100</param>
        public void SetOptimizationPercentage(int percentage)
        {
            // Note: this optimization may not be the same in diferent versions of the assembly!

            SetDefault();

            // The thresholds add up, starting from SetDefault. For example, 60 gives
            // ResourcesCountLimit 2, stream geometry, frozen output, counter-clockwise order and
            // combined geometries. 80 adds CombineElementWithPenAndBrush, and 90 adds
            // CombineAllSameIntoOneGeometry. The range is not checked, so anything below 20 keeps
            // the defaults and anything above 90 acts like 90.
            if (percentage >= 20) ResourcesCountLimit = 2;

            if (percentage >= 40) ConvertToStreamGeometry = true;

            if (percentage >= 50) IsFrozen = true;

            if (percentage >= 60)
            {
                ForceCounterClockWisePointsOrder = true;
                CombineGeometries = true;
            }

            if (percentage >= 80) CombineElementWithPenAndBrush = true;

            if (percentage >= 90) CombineAllSameIntoOneGeometry = true;
        }

        /// <summary>
        /// Creates a GeometrySettings fom the specified optimization percentage value.
        /// </summary>
        /// <param name="percentage">Percentage value between 0 and 100</param>
        /// <returns></returns>
        public static GeometrySettings FromOptimizationPercentage(int percentage)
        {
            var geometrySettings = new GeometrySettings();
            geometrySettings.SetOptimizationPercentage(percentage);

            return geometrySettings;
        }
        #endregion

        #region Predifined settings
        /// <summary>
        /// Predifined settings with no optimizations.
        /// </summary>
        public static GeometrySettings NoOptimization
        {
            // Each read builds a new instance, so changing a returned object never affects later
            // reads of this property.
            get { return GeometrySettings.FromOptimizationPercentage(0); }
        }

        /// <summary>
        /// Predifined settings with basic optimizations.
        /// </summary>
        public static GeometrySettings BasicOptimization
        {
            get { return GeometrySettings.FromOptimizationPercentage(60); }
        }

        /// <summary>
        /// Predifined settings with advanced optimizations.
        /// </summary>
        public static GeometrySettings AdvancedOptimization
        {
            // 80 turns on every option except CombineAllSameIntoOneGeometry, which needs 90.
            get { return GeometrySettings.FromOptimizationPercentage(80); }
        }

        /// <summary>
        /// Predifined settings with full optimizations.
        /// </summary>
        public static GeometrySettings FullOptimization
        {
            // 100 sets exactly the same flags as 90, because no threshold lies above 90.
            get { return GeometrySettings.FromOptimizationPercentage(100); }
        }

        #endregion

        #region Constructor
        public GeometrySettings()
        {
            // SetDefault never touches these four, so the constructor is their only source of
            // defaults.
            ResourcesBrushStartIndex = 1;
            ResourcesPenStartIndex = 1;
            ResourcesSolidColorBrushKeyFormatString = "Brush{0}";
            ResourcesPenKeyFormatString = "Pen{0}";

            // No handler can be attached during construction, so the PropertyChanged calls made by
            // SetDefault reach no listeners.
            SetDefault();
        }
        #endregion

        #region INotifyPropertyChanged Members Cached
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers this does nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
