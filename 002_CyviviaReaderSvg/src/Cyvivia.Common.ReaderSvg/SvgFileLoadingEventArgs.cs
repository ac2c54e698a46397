using System;
using System.IO;

namespace Cyvivia.Common.ReaderSvg
{
    /// <summary>
    /// SvgFileLoadingEventArgs
    /// </summary>
    public class SvgFileLoadingEventArgs : EventArgs
    {
        /// <summary>
        /// SvgFileUri is an URI of the loaded SVG file. It can be a relative or absolute path (it can also be an URI that points inside the assembly).
        /// </summary>
        public Uri SvgFileUri { get; private set; }

        /// <summary>
        /// SvgFileStream is a Stream with the content of the SVG file that is being loaded.
        /// </summary>
        public Stream SvgFileStream { get; set; }

        /// <summary>
        /// UserReaderSvg is of ReaderSvg object that is used to read the file.
        /// </summary>
        public Cyvivia.ReaderSvg UserReaderSvg { get; private set; }



        /// <summary>
        /// Constructor
        /// </summary>
        public SvgFileLoadingEventArgs(Uri svgFileUri, Stream svgFileStream, Cyvivia.ReaderSvg userReaderSvg)
        {
            SvgFileUri = svgFileUri;
            // SvgFileStream alone has a public setter, so a handler can put a different stream on
            // the args. The URI and the reader stay fixed after construction.
            SvgFileStream = svgFileStream;
            UserReaderSvg = userReaderSvg;
        }
    }
}
