using System;
using System.IO;

namespace Cyvivia.Common.ReaderWmf
{
    /// <summary>
    /// MetafileLoadingEventArgs
    /// </summary>
    public class MetafileLoadingEventArgs : EventArgs
    {
        /// <summary>
        /// MetafileUri is an URI of the loaded metafile. It can be a relative or absolute path (it can also be an URI that points inside the assembly).
        /// </summary>
        public Uri MetafileUri { get; private set; }

        /// <summary>
        /// MetafileStream is a Stream with the content of the metafile that is being loaded.
        /// </summary>
        public Stream MetafileStream { get; set; }

        /// <summary>
        /// UserReaderWmf is the ReaderWmf object that is used to read the file.
        /// </summary>
        public Cyvivia.ReaderWmf UserReaderWmf { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public MetafileLoadingEventArgs(Uri metafileUri, Stream metafileStream, Cyvivia.ReaderWmf userReaderWmf)
        {
            MetafileUri = metafileUri;
            // MetafileStream has a public setter: WmfDrawing reads whatever stream a handler
            // leaves here, and a null left here skips reading. The other two values stay fixed.
            MetafileStream = metafileStream;
            UserReaderWmf = userReaderWmf;
        }
    }
}
