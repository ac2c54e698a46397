/*
 * Loads an icon embedded as a manifest resource whose name ends in "Resources.Key.ico", decodes
 * its first frame once and hands out that frozen image from then on. LoadIconStream finds and
 * opens the resource stream and caches it, and the KeyIcon getter decodes it on first request.
 * When the resource is missing or can't be opened, KeyIcon returns null and the next access
 * searches again.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;


internal class KeyIconProvider
{
    /// <summary>
    /// Never closed here; with BitmapCacheOption.None the decoded frame may still read from this
    /// stream later.
    /// </summary>
    private static Stream iconStream;
    private static ImageSource keyIcon;
    internal static ImageSource KeyIcon
    {
        get
        {
            if (keyIcon == null)
            {
                LoadIconStream();
                if (iconStream != null && iconStream.Length > 0L)
                {
                    keyIcon = BitmapDecoder.Create(iconStream, BitmapCreateOptions.None,
                        BitmapCacheOption.None).Frames[0];
                    // Freezing makes the image read-only and usable from threads other than the
                    // one that created it.
                    keyIcon.Freeze();
                }
            }

            return keyIcon;
        }
    }

    private static void LoadIconStream()
    {
        if (iconStream == null)
        {
            string resourceName = null;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string[] names = assembly.GetManifestResourceNames();
                foreach (var name in names)
                {
                    // The first resource whose name ends with this suffix wins, so its namespace
                    // prefix doesn't matter.
                    if (name.EndsWith("Resources.Key.ico"))
                    {
                        resourceName = name;
                        break;
                    }
                }

                if (resourceName != null)
                {
                    iconStream = assembly.GetManifestResourceStream(resourceName);
                }
            }
            catch
            {
                // Any failure during lookup leaves the stream null, so KeyIcon returns null.
                iconStream = null;
            }
        }
    }
}
