/*
 * Converts a GDI+ System.Drawing.Bitmap into WPF image objects. CreateBitmapImage encodes the
 * bitmap as PNG in memory and decodes it into a BitmapImage whose decode pixel size is widened on
 * one axis to match the requested aspect ratio. CreateSizedImage wraps that result in an Image
 * control sized to the request, and CreateImage is its integer-argument entry. A null bitmap gives
 * an empty BitmapImage or a null Image.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows.Controls;


using Drawing = System.Drawing;

/// <summary>
/// Utility class that provides methods to convert between different
/// .NET image formats.
/// </summary>
internal class BitmapConverter
{

    /// <summary>
    /// Uses the GDI+ API to convert a System.Drawing.Bitmap into a BitmapImage.
    /// </summary>
    /// <param name="origBitmap">The System.Drawing.Bitmap to convert.</param>        
    /// <param name="desiredWidth"></param>        
    /// <param name="desiredHeight"></param>        
    /// <returns>A BitmapImage that represents the converted System.Drawing.Bitmap.</returns>
    public static BitmapImage CreateBitmapImage(Drawing.Bitmap origBitmap, double desiredWidth, double desiredHeight)
    {
        BitmapImage tempBitmap = new BitmapImage();
        if (origBitmap == null)
            return tempBitmap;

        // A zero dimension means use the bitmap's own size on that axis, so passing 0 for both
        // keeps the original aspect ratio.
        if (desiredWidth == 0.0) desiredWidth = origBitmap.Width;
        if (desiredHeight == 0.0) desiredHeight = origBitmap.Height;

        double origBitmapAspectRatio = (double)origBitmap.Width / (double)origBitmap.Height;
        double desiredAspectRatio = desiredWidth / desiredHeight;

        var memStream = new System.IO.MemoryStream();
        // PNG is lossless and keeps alpha, so the decoded pixels match the source.
        origBitmap.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
        memStream.Position = 0; // the decoder reads the saved image from its start

        tempBitmap.BeginInit();

        // OnLoad reads the whole stream during EndInit, which is what lets the stream be disposed
        // right after it.
        tempBitmap.CacheOption = BitmapCacheOption.OnLoad;

        if (DoubleUtil.AreEqual(desiredAspectRatio, origBitmapAspectRatio))
        {
            tempBitmap.DecodePixelWidth = origBitmap.Width;
            tempBitmap.DecodePixelHeight = origBitmap.Height;
        }
        else if (desiredAspectRatio > origBitmapAspectRatio)
        {
            // Keeps the height and widens the image: a 200x100 bitmap (ratio 2) asked for 300x100
            // (ratio 3) decodes at 300x100.
            tempBitmap.DecodePixelWidth = Convert.ToInt32(origBitmap.Height * desiredAspectRatio);
            tempBitmap.DecodePixelHeight = origBitmap.Height;
        }
        else
        {
            tempBitmap.DecodePixelWidth = origBitmap.Width;
            // Keeps the width and makes the image taller: a 200x100 bitmap asked for 100x100
            // (ratio 1) decodes at 200x200.
            tempBitmap.DecodePixelHeight = Convert.ToInt32(origBitmap.Width / desiredAspectRatio);
        }

        tempBitmap.StreamSource = memStream;
        tempBitmap.EndInit();
        tempBitmap.StreamSource.Dispose();

        return tempBitmap;
    }

    public static Image CreateImage(Drawing.Bitmap origBitmap, int desiredWidth, int desiredHeight)
    {
        return CreateSizedImage(origBitmap, Convert.ToDouble(desiredWidth), Convert.ToDouble(desiredHeight));
    }

    public static Image CreateSizedImage(Drawing.Bitmap origBitmap, double desiredWidth, double desiredHeight)
    {
        if (origBitmap == null)
            return null;

        var newImage = new System.Windows.Controls.Image();

        // If either requested dimension is not positive, both sizes come from the bitmap, but the
        // request itself still goes to CreateBitmapImage.
        if (desiredWidth <= 0.0 || desiredHeight <= 0.0)
        {
            newImage.Width = origBitmap.Width;
            newImage.Height = origBitmap.Height;
        }
        else
        {
            newImage.Width = desiredWidth;
            newImage.Height = desiredHeight;
        }

        newImage.Source = CreateBitmapImage(origBitmap, desiredWidth, desiredHeight);
        
        return newImage;
    }
}
