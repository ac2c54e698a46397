/*
 * Extends the WPF settings with a target Silverlight version, a flag for sizing path elements and
 * a fallback brush. Every constructor first runs InitializeDefaults, which overrides base defaults
 * and picks Silverlight_3, then sets the requested version, so Silverlight_3 remains only when
 * explicitly passed. The int constructor accepts only 1 to 5.
 */
using System;
using System.Windows.Media;

namespace Cyvivia.Common.ReaderSvg
{
    /// <summary>
    /// SilverlightXamlWriterSettings
    /// </summary>
	public class SilverlightXamlWriterSettings : WpfXamlWriterSettings
	{
        /// <summary>
        /// SilverlightVersionType
        /// </summary>
        public enum SilverlightVersionType
        {
            /// <summary>
            /// Members keep implicit values 0 to 4, so Silverlight_1 is 0; the int constructor maps
            /// 1 to 5 by explicit cases, not by casting.
            /// </summary>
            Silverlight_1,
            Silverlight_2,
            Silverlight_3,
            Silverlight_4,
            Silverlight_5,
        }
 

        public SilverlightVersionType SilverlightVersion { get { return _silverlightVersion; } set { _silverlightVersion = value; } }
        private SilverlightVersionType _silverlightVersion;

        public bool IsSizeSetToPathElement {get { return _isSizeSetToPathElement; } set { _isSizeSetToPathElement = value; }}
        private bool _isSizeSetToPathElement;

        public Brush FallbackBrush { get { return _fallbackBrush; } set { _fallbackBrush = value; } }
        private Brush _fallbackBrush;

        /// <summary>
        /// SilverlightXamlWriterSettings
        /// </summary>
        public SilverlightXamlWriterSettings()
		{
            InitializeDefaults();
            // Must follow InitializeDefaults, which sets Silverlight_3; this raises the
            // parameterless default to Silverlight_5.
            SilverlightVersion = SilverlightVersionType.Silverlight_5;
		}

        /// <summary>
        /// SilverlightXamlWriterSettings
        /// </summary>
        /// <param name="silverlightVersion"></param>
        public SilverlightXamlWriterSettings(SilverlightVersionType silverlightVersion)
        {
            InitializeDefaults();
            SilverlightVersion = silverlightVersion;
        }

        /// <summary>
        /// SilverlightXamlWriterSettings
        /// </summary>
        /// <param name="silverlightVersion"></param>
        public SilverlightXamlWriterSettings(int silverlightVersion)
        {
            InitializeDefaults();

            switch (silverlightVersion)
            {
                case 1:
                    SilverlightVersion = SilverlightVersionType.Silverlight_1;
                    break;
                case 2:
                    SilverlightVersion = SilverlightVersionType.Silverlight_2;
                    break;
                case 3:
                    SilverlightVersion = SilverlightVersionType.Silverlight_3;
                    break;
                case 4:
                    SilverlightVersion = SilverlightVersionType.Silverlight_4;
                    break;
                case 5:
                    SilverlightVersion = SilverlightVersionType.Silverlight_5;
                    break;

                // Any other number, such as 0 or 6, throws a plain Exception and the constructor
                // does not complete.
                default:
                    throw new Exception("Unknown Silverlight version: " + silverlightVersion.ToString());
            }
        }

        /// <summary>
        /// Runs after the base constructors, so its values replace theirs: root object Canvas
        /// instead of empty, and transformations written as elements. FallbackBrush refers to the
        /// shared Brushes.White instance.
        /// </summary>
        private void InitializeDefaults()
        {
            // use the most restrictive settings per default
            SilverlightVersion = SilverlightVersionType.Silverlight_3;

            RootObject = @"Canvas";

            IsSizeSetToPathElement = true;

            FallbackBrush = Brushes.White;

            WriteTransformationsAsElement = true;
        }
    }
}
