/*
 * Adds a path-sizing flag and a fallback brush to the WPF settings; its constructor sets the root
 * object to Canvas and turns on WriteTransformationsAsElement, the same overrides the Silverlight
 * settings apply, without a version property.
 */
using System.Windows.Media;

namespace Cyvivia.Common.ReaderSvg
{
	public class WinRtXamlWriterSettings : WpfXamlWriterSettings
	{
        public bool IsSizeSetToPathElement { get { return _isSizeSetToPathElement; } set { _isSizeSetToPathElement = value; } }
        private bool _isSizeSetToPathElement;



        public Brush FallbackBrush { get { return _fallbackBrush; } set { _fallbackBrush = value; } }
        private Brush _fallbackBrush;




        public WinRtXamlWriterSettings()
        {
            InitializeDefaults();
        }

        private void InitializeDefaults()
        {
            RootObject = @"Canvas";

            IsSizeSetToPathElement = true;

            FallbackBrush = Brushes.White;

            WriteTransformationsAsElement = true;
        }
    }
}
