/*
 * Extracts one embedded picture (PNG, JPEG, BMP, GIF or TIFF, found by its leading signature) from
 * raw metafile bytes and leaves it in Image. ReadRecords walks the records and passes each escape
 * record of the matching function to process_META_ESCAPE. That method either copies a whole
 * picture out of a single block or, when the size field carries the continuation flag, starts a
 * list of ImageChunk slices and appends later blocks until the declared size is reached.
 * WriteCollectingData joins the slices, and it also runs when a record of another kind interrupts
 * an open collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Cyvivia.Common.ReaderWmf;

// Reads embedded image data from WMF metafile
internal class EmbeddedImageReader
{
    private const ushort EmbeddedDataRecord = 0x4008;
    private const int ImageEscape = 5;
    private const uint IdentifierMask = 0xFFFFF000;
    private const uint ImageIdentifier = 0xDBC01000;

    // Size of the header before the image data in the following blocks
    private const int ContinuationHeaderSize = 16;

    // Maximal distance from the block's data where the start of the image data is searched for
    private const int MaxImageStartPosition = 4000;

    // Structure that defines part of source image data array which is used for final values
    private struct ImageChunk
    {
        public byte[] data;
        public int offset;
        public int length;
    }

    /// <summary>
    /// True while a multi-block picture is open and later escape blocks may be appended to
    /// writtenDataList.
    /// </summary>
    private bool collecting;

    /// <summary>
    /// Total picture size in bytes, read from the flagged block that starts or continues a
    /// multi-block picture.
    /// </summary>
    private UInt32 SizeNeeded;

    /// <summary>
    /// Bytes still missing; for example SizeNeeded 10000 and a first chunk of 4000 leave 6000, and
    /// two further blocks of 4000 data bytes bring it to 2000 and then -2000, which triggers
    /// assembly.
    /// </summary>
    private int bytesNeeded;

    /// <summary>
    /// Position in the byte array where GetImageFormat found the picture signature.
    /// </summary>
    private int imageOffset;

    // List that is used if embedded image is stored in more then one block
    // item in this list define parts of image data array (image data could be copied from few parts of original metafile)
    private List<ImageChunk> writtenDataList;

    // Image data when found
    public EmbeddedImageData Image;

    public EmbeddedImageReader()
    {
    }

    public void ReadRecords(byte[] data)
    {
        int DataCounter = 0;
        // Each record header is 8 bytes: function (2 bytes), a size/flag field (2 bytes) and the
        // record length (4 bytes); the loop stops before a header that would run past the array.
        while (DataCounter <= data.Length - 8)
        {
            UInt16 recordFunction = BitConverter.ToUInt16(data, DataCounter);
            UInt16 DataSize = BitConverter.ToUInt16(data, DataCounter + 2);
            UInt32 CommentLenght = BitConverter.ToUInt32(data, DataCounter + 4);

            if (recordFunction == EmbeddedDataRecord)
            {
                process_META_ESCAPE(DataSize, data, DataCounter + 8);
            }
            else if (collecting && writtenDataList != null)
            {
                // A record of any other function ends an open multi-block picture, so the chunks
                // gathered so far become the image.
                WriteCollectingData();
                collecting = false;
            }

            // A zero length would never advance and a length past the array end cannot be
            // followed, so both end the walk.
            if (CommentLenght == 0 || CommentLenght > (uint)(data.Length - DataCounter))
                break;

            DataCounter += (int)CommentLenght;
        }
    }

    private void process_META_ESCAPE(UInt16 DataSize, byte[] data, int CommentIndex)
    {
        // Bit 15 of the size field marks a multi-block picture, and bits 8 to 14 carry the escape
        // kind compared with ImageEscape; other kinds only close an open collection.
        bool hasComment = (DataSize & 0x8000) != 0;
        UInt16 realDataSize = (UInt16)((DataSize & 0x7F00) >> 8);

        UInt32 blockSize = BitConverter.ToUInt32(data, CommentIndex);
        int blockIndex = CommentIndex; // the block (blockSize bytes) starts here in the metafile
        if (realDataSize == ImageEscape)
        {
            if (hasComment)
            {
                // A flagged block carries the total picture size after the block size, which
                // shifts all later fields by 4 bytes.
                SizeNeeded = BitConverter.ToUInt32(data, CommentIndex + 4);

                CommentIndex += 4;
            }

            bool appended = false;

            // Following block of an image that is stored in more blocks
            if ((hasComment || collecting) && writtenDataList != null)
            {
                // A block counts as a continuation only when a chunk list already exists; its data
                // starts ContinuationHeaderSize bytes into the block and is clipped at the array
                // end, e.g. a 4016-byte block yields a 4000-byte chunk.
                ImageChunk chunk = new ImageChunk();
                chunk.data = data;
                chunk.offset = blockIndex + ContinuationHeaderSize;
                chunk.length = (int)Math.Min(blockIndex + (long)blockSize, data.Length) - chunk.offset;
                writtenDataList.Add(chunk);

                bytesNeeded -= chunk.length;

                if (bytesNeeded <= 0)
                {
                    // Assembly here also sets writtenDataList to null, which keeps the check after
                    // this branch from assembling a second time.
                    WriteCollectingData();
                    collecting = false;
                }

                appended = true;
            }

            if (!appended)
            {
                // A first block must carry an identifier whose upper 20 bits equal ImageIdentifier
                // and the Image kind; the signature search then starts 12 bytes past the block
                // size field.
                UInt32 identifier = BitConverter.ToUInt32(data, CommentIndex + 4);
                NativeGdi.EmbedKind typeName = (NativeGdi.EmbedKind)BitConverter.ToInt32(data, CommentIndex + 8);
                if ((typeName != NativeGdi.EmbedKind.Comment) && ((identifier & IdentifierMask) == ImageIdentifier) && (typeName == NativeGdi.EmbedKind.Image))
                {
                    ImageFormat imageFormat;
                    imageOffset = GetImageFormat(data, CommentIndex + 12, out imageFormat);

                    if (imageOffset > 0)
                    {
                        if (hasComment)
                        {
                            // Data is stored in more blocks
                            writtenDataList = new List<ImageChunk>();

                            ImageChunk firstChunk = new ImageChunk();
                            firstChunk.data = data;
                            firstChunk.offset = imageOffset;
                            firstChunk.length = (int)Math.Min(blockIndex + (long)blockSize, data.Length) - imageOffset;
                            writtenDataList.Add(firstChunk);

                            Image = new EmbeddedImageData();
                            Image.ImageFormat = imageFormat;

                            // SizeNeeded counts the whole picture, so only the part beyond the
                            // first chunk is still awaited.
                            bytesNeeded = (int)SizeNeeded - firstChunk.length;
                        }
                        else
                        {
                            int length;
                            // The copy takes blockSize - 12 bytes starting at the signature,
                            // clamped to the array end; the subtraction is unsigned, so a
                            // blockSize below 12 wraps to a large value and the clamp takes the
                            // rest of the array.
                            if ((long)(blockSize - 12u) > data.Length - imageOffset)
                                length = data.Length - imageOffset;
                            else
                                length = (int)blockSize - 12;

                            byte[] buffer = new byte[length];
                            Array.Copy(data, imageOffset, buffer, 0, length);

                            Image = new EmbeddedImageData();
                            Image.ImageFormat = imageFormat;
                            Image.Data = buffer;
                        }
                    }
                }
            }

            // Reached when the flagged block itself covers SizeNeeded or a continuation has just
            // completed it; no further block is awaited in either case.
            if (hasComment && bytesNeeded <= 0)
            {
                if (writtenDataList != null)
                    WriteCollectingData(); // the first block already holds the whole image
                collecting = false;
                return;
            }

            // Otherwise a flagged block leaves the reader waiting for more blocks, and an
            // unflagged one ends any collection.
            collecting = hasComment;
            return;
        }

        if (collecting && writtenDataList != null)
        {
            WriteCollectingData();
            collecting = false;
        }
    }

    /// <summary>
    /// Searches for the start of image data by its file signature
    /// </summary>
    /// <returns>-1 if not found, or position if succerssfull</returns>
    private int GetImageFormat(byte[] data, int offset, out ImageFormat imageFormat)
    {
        bool found = false;
        imageFormat = ImageFormat.MemoryBmp;

        int position = offset;
        int endPosition = offset + MaxImageStartPosition;
        // The 30-byte margin keeps the lookahead of up to 3 bytes past position inside the array;
        // a window that starts beyond it finds nothing and yields -1.
        if (endPosition > data.Length - 30)
            endPosition = data.Length - 30;

        while (position < endPosition)
        {
            byte first = data[position];

            if (first == 0x89)
            {
                if (data[position + 1] == 0x50 && data[position + 2] == 0x4E && data[position + 3] == 0x47)
                {
                    imageFormat = ImageFormat.Png;
                    found = true;
                }
            }
            else if (first == 0xFF)
            {
                if (data[position + 1] == 0xD8 && data[position + 2] == 0xFF)
                {
                    imageFormat = ImageFormat.Jpeg;
                    found = true;
                }
            }
            else if (first == 0x42)
            {
                if (data[position + 1] == 0x4D)
                {
                    imageFormat = ImageFormat.Bmp;
                    found = true;
                }
            }
            else if (first == 0x47)
            {
                if (data[position + 1] == 0x49 && data[position + 2] == 0x46)
                {
                    imageFormat = ImageFormat.Gif;
                    found = true;
                }
            }
            else if (first == 0x49)
            {
                if (data[position + 1] == 0x49 && data[position + 2] == 0x2A && data[position + 3] == 0x00)
                {
                    imageFormat = ImageFormat.Tiff;
                    found = true;
                }
            }
            else if (first == 0x4D && data[position + 1] == 0x4D && data[position + 2] == 0x00 && data[position + 3] == 0x2A)
            {
                imageFormat = ImageFormat.Tiff;
                found = true;
            }

            if (found)
                break;

            // Only every fourth byte counted from offset is tested, so a signature at an unaligned
            // position is not found.
            position += 4;
        }

        if (found)
            return position;

        return -1;
    }

    /// <summary>
    /// Write collected image data to form final image data array
    /// </summary>
    private void WriteCollectingData()
    {
        // Lengths are summed first so the result array is allocated once at its final size.
        int totalLength = 0;
        foreach (var writtenData in writtenDataList)
        {
            totalLength += writtenData.length;
        }

        byte[] finalImageData = new byte[totalLength];

        int finalIndex = 0;
        foreach (var writtenData in writtenDataList)
        {
            for (int index = 0; index < writtenData.length; index++)
            {
                finalImageData[finalIndex + index] = writtenData.data[writtenData.offset + index];
            }

            finalIndex += writtenData.length;
        }

        if (Image != null)
            Image.Data = finalImageData;

        // Clearing the list ends the collection, so later blocks cannot append to a picture that
        // was already written.
        writtenDataList = null;
    }
}
