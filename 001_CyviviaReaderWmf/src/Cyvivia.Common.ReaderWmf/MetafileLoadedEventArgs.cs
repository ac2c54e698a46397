using System;
using System.Windows;

namespace Cyvivia.Common.ReaderWmf
{
    /// <summary>
    /// MetafileLoadedEventArgs
    /// </summary>
    public class MetafileLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// MetafileUri is an URI of the loaded metafile. It can be a relative or absolute path (it can also be an URI that points inside the assembly).
        /// </summary>
        public Uri MetafileUri { get; private set; }

        /// <summary>
        /// ReadMetafile is a FrameworkElement that is created when the file is loaded.
        /// </summary>
        public FrameworkElement ReadMetafile { get; private set; }

        /// <summary>
        /// UserReaderWmf is the ReaderWmf object that is used to read the file.
        /// </summary>
        public Cyvivia.ReaderWmf UserReaderWmf { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public MetafileLoadedEventArgs(Uri metafileUri, FrameworkElement readMetafile, Cyvivia.ReaderWmf userReaderWmf)
        {
            // All three values are fixed at construction; handlers can read them but not replace
            // them. ReadMetafile is the image the reader returned for this Uri.
            MetafileUri = metafileUri;
            ReadMetafile = readMetafile;
            UserReaderWmf = userReaderWmf;
        }
    }
}
