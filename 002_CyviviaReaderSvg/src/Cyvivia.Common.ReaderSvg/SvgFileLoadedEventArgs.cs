using System;
using System.Windows;

namespace Cyvivia.Common.ReaderSvg
{
    /// <summary>
    /// SvgFileLoadedEventArgs
    /// </summary>
    public class SvgFileLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// SvgFileUri is an URI of the loaded SVG file. It can be a relative or absolute path (it can also be an URI that points inside the assembly).
        /// </summary>
        public Uri SvgFileUri { get; private set; }

        /// <summary>
        /// ReadSvgFile is a FrameworkElement that is created when the file is loaded.
        /// </summary>
        public FrameworkElement ReadSvgFile { get; private set; }

        /// <summary>
        /// UserReaderSvg is of ReaderSvg object that is used to read the file.
        /// </summary>
        public Cyvivia.ReaderSvg UserReaderSvg { get; private set; }



        /// <summary>
        /// Constructor
        /// </summary>
        public SvgFileLoadedEventArgs(Uri svgFileUri, FrameworkElement readSvgFile, Cyvivia.ReaderSvg userReaderSvg)
        {
            // All three values are fixed here, and private setters keep handlers from replacing
            // them.
            SvgFileUri = svgFileUri;
            ReadSvgFile = readSvgFile;
            UserReaderSvg = userReaderSvg;
        }
    }
}
