/*
 * Holds the options shared by the XAML writer settings classes, mostly plain properties over
 * private fields with no validation. The constructor fills in defaults; the one derived value is
 * FullNumberFormatString, which the NumberFormatString setter rebuilds on every assignment so the
 * two stay in step. Subclasses adjust these defaults in their own constructors, which run after
 * this one.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;

namespace Cyvivia.Common.ReaderSvg
{
    /// <summary>
    /// BaseXamlWriterSettings
    /// </summary>
    public abstract class BaseXamlWriterSettings
    {
        /// <summary>
        /// DefaultXamlNamespaceDeclaration
        /// </summary>
        public const string DefaultXamlNamespaceDeclaration = @"xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""";

        public ResolveImagePathDelegate ResolveImagePath { get { return _resolveImagePath; } set { _resolveImagePath = value; } }
        private ResolveImagePathDelegate _resolveImagePath;

        public Dictionary<string, object> NamedObjects { get { return _namedObjects; } set { _namedObjects = value; } }
        private Dictionary<string, object> _namedObjects;

        public string XamlNamespace { get { return _xamlNamespace; } set { _xamlNamespace = value; } }
        private string _xamlNamespace;

        public string RootObject { get { return _rootObject; } set { _rootObject = value; } }
        private string _rootObject;

        public string StartComment { get { return _startComment; } set { _startComment = value; } }
        private string _startComment;

        public int IndentStep { get { return _indentStep; } set { _indentStep = value; } }
        private int _indentStep;

        public int StartIndent { get { return _startIndent; } set { _startIndent = value; } }
        private int _startIndent;

        /// <summary>
        /// Private setter: it changes only through NumberFormatString, so it cannot drift from that
        /// value.
        /// </summary>
        public string FullNumberFormatString { get { return _fullNumberFormatString; } private set { _fullNumberFormatString = value; } }
        private string _fullNumberFormatString;

        public string NumberFormatString
        {
            get { return _numberFormatString; }
            set
            {
                _numberFormatString = value;

                // Null or empty gives the bare "{0}"; otherwise the format is wrapped as a
                // composite item, so "0.###" becomes "{0:0.###}".
                if (string.IsNullOrEmpty(_numberFormatString))
                    FullNumberFormatString = "{0}";
                else
                    FullNumberFormatString = "{0:" + _numberFormatString + "}";
            }
        }

        private string _numberFormatString;

        public bool WriteElementNames { get { return _writeElementNames; } set { _writeElementNames = value; } }
        private bool _writeElementNames;

        public bool WriteRootObjectResouceKey { get { return _writeRootObjectResouceKey; } set { _writeRootObjectResouceKey = value; } }
        private bool _writeRootObjectResouceKey;

        public string RootElementKeyValue { get { return _rootElementKeyValue; } set { _rootElementKeyValue = value; } }
        private string _rootElementKeyValue;

        public bool IsResourceDictionary { get { return _isResourceDictionary; } set { _isResourceDictionary = value; } }
        private bool _isResourceDictionary;

        public int MaxDataTextLength { get { return _maxDataTextLength; } set { _maxDataTextLength = value; } }
        private int _maxDataTextLength;

        public bool UseColorNames { get { return _useColorNames; } set { _useColorNames = value; } }
        private bool _useColorNames;

        public string DefaultImageUriFormatString { get { return _defaultImageUriFormatString; } set { _defaultImageUriFormatString = value; } }
        private string _defaultImageUriFormatString;

        public string NameFormatString { get { return _nameFormatString; } set { _nameFormatString = value; } }
        private string _nameFormatString;

        public bool UseCanvasPositionForTranslateTransform { get { return _useCanvasPositionForTranslateTransform; } set { _useCanvasPositionForTranslateTransform = value; } }
        private bool _useCanvasPositionForTranslateTransform;

        /// <summary>
        /// Try to write TransformGroup instead of setting Transform property.
        /// </summary>
        public bool WriteTransformationsAsElement { get { return _writeTransformationsAsElement; } set { _writeTransformationsAsElement = value; } }
        private bool _writeTransformationsAsElement;

        /// <summary>
        /// BaseXamlWriterSettings
        /// </summary>
        public BaseXamlWriterSettings()
        {
            // Starts as an empty dictionary, though the setter accepts any value, null included.
            NamedObjects = new Dictionary<string, object>();

            XamlNamespace = DefaultXamlNamespaceDeclaration;
            RootObject = "";
            StartComment = "";

            // Properties not set here keep type defaults: StartIndent 0, WriteRootObjectResouceKey
            // and IsResourceDictionary false, ResolveImagePath, RootElementKeyValue and
            // NameFormatString null.
            MaxDataTextLength = 0;
            IndentStep = 4;

            UseColorNames = true;

            WriteElementNames = true;

            UseCanvasPositionForTranslateTransform = true;
            // Starts false here; the Silverlight and WinRT settings constructors turn it on.
            WriteTransformationsAsElement = false;

            // Set through the property so FullNumberFormatString is built too; with "{0:0.###}",
            // string.Format renders 2.0 as "2" and 1.23456 as "1.235", using the current culture's
            // decimal separator.
            NumberFormatString = "0.###";

            // Composite format with two placeholders: arguments 3 and "png" produce "image_3.png".
            DefaultImageUriFormatString = "image_{0}.{1}";
        }
    }
}
