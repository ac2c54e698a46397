using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Cyvivia.Common.ReaderWmf
{
    /// <summary>
    /// EmbeddedImageData holds the data of a bitmap or metafile that was read from the metafile.
    /// </summary>
    public class EmbeddedImageData : IDisposable
    {
        private Bitmap _bitmap;

        /// <summary>Data of the image in the format given by ImageFormat.</summary>
        public byte[] Data { get; set; }

        /// <summary>Format of the image data.</summary>
        public ImageFormat ImageFormat { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public EmbeddedImageData()
        {
        }

        /// <summary>
        /// Creates the EmbeddedImageData from a bitmap; the data is the bitmap in PNG format.
        /// The EmbeddedImageData takes over the bitmap and disposes it in Dispose.
        /// </summary>
        public EmbeddedImageData(Bitmap bitmap)
        {
            // The bitmap is kept only so Dispose can release it. Data is the PNG snapshot taken
            // here and does not follow later changes to the bitmap.
            _bitmap = bitmap;
            ImageFormat = ImageFormat.Png;

            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                Data = stream.ToArray();
            }
        }

        /// <summary>
        /// Releases the bitmap and the data.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose call does nothing more because the field is cleared. Data also
            // becomes null, so the object must not be read after disposing.
            if (_bitmap != null)
            {
                _bitmap.Dispose();
                _bitmap = null;
            }

            Data = null;
        }
    }
}
