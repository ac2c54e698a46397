using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Resources;

/// <summary>
/// Opens a stream for a file path, an http or https address, or a pack URI. The caller owns and
/// disposes the returned stream. A null result with a null exception means there was nothing to
/// open.
/// </summary>
internal class StreamOpener
{
    /// <summary>
    /// Opens the stream for the specified source.
    /// </summary>
    /// <param name="source">An HTTP Uri, a Uri with site of origin scheme or an absolute or relative file system path or a string that the original Image class could read.</param>
    /// <param name="referenceObject">A depenecdy object guaranteed to be a part of the tree whose root is the object from which the operation shall happen.
    /// It should be a FrameworkElement (for example an Image object).
    /// It could be null in SL5 OOB mode.</param>
    /// <param name="exception">Set to the error when the stream could not be opened.</param>
    /// <returns>Stream if the Uri could be resolved, otherwise null and the exception parameter is non-null. If the work was done successfully, the exception parameter is null.</returns>
    public static Stream OpenSourceStream(object source, UIElement referenceObject, out Exception exception)
    {
        Stream stream = null;
        
        Uri uriBase = null; 
        exception = null;

        Uri uri;
        // A Windows path such as "C:\a.svg" parses as an absolute file Uri. Other strings stay
        // relative and need a base.
        if (source is string) 
            uri = new Uri((string)source, UriKind.RelativeOrAbsolute);
        else if (source is Uri)
        {
            uri = (Uri)source;
            // An empty Uri counts as no source: it returns null and leaves the exception null.
            if (uri.OriginalString == null || uri.OriginalString == "")
                return null; // Probably nothing is set in the image
        }
        else
        {
            exception = new Exception("Source must be string or Uri!");
            return null; // ERROR
        }

        // Base URI testing
        if (!uri.IsAbsoluteUri && referenceObject != null)
            uriBase = BaseUriHelper.GetBaseUri(referenceObject); // Relative URI
        // A relative Uri is resolved only against the base of the reference object. Without that
        // object it stays relative and fails the check below.
        Uri uriResult;
        if (uriBase != null)
            uriResult = new Uri(uriBase, uri);
        else
            uriResult = uri;

        if (!uriResult.IsAbsoluteUri)
        {
            exception = new Exception("Cannot get Absolute Uri from Source!");
            return null; // ERROR
        }

        const string authoritySuffix = ":,,,";
        const string siteOfOriginScheme = "siteOfOrigin" + authoritySuffix;
        const string applicationSchmeme = "application" + authoritySuffix;
        if (uriResult.IsFile || uriResult.IsUnc)
        {
            // Just load the file
            try
            {
                // FileShare.Read lets other readers open the file while this stream is open.
                stream = new FileStream(uriResult.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                exception = ex;
                return null; // ERROR
            }
        }
        else if ((uriResult.Scheme == Uri.UriSchemeHttp) || (uriResult.Scheme == Uri.UriSchemeHttps))
        {
            // Look for the URL
            WebRequest webRequest = null;
            webRequest = WebRequest.Create(uriResult);
            if (webRequest != null)
            {
                try
                {
                    // The response stream is returned as it is, not copied, so the caller's
                    // dispose ends the response.
                    stream = webRequest.GetResponse().GetResponseStream();
                }
                catch (Exception ex)
                {
                    exception = ex;
                    return null; // ERROR
                }
            }
            else
            {
                exception = new Exception("Cannot create WebRequest from Uri!");
                return null;
            }
        }
        else
        {
            StreamResourceInfo sri = null;
            bool tryOtherSource;
            // Without a WPF Application there is no pack lookup. A failed web lookup then returns
            // null with no exception.
            if (Application.Current != null)
            {
                if (string.Compare(uriResult.Authority, siteOfOriginScheme, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sri = Application.GetRemoteStream(uriResult);
                }
                else if (string.Compare(uriResult.Authority, applicationSchmeme, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sri = Application.GetContentStream(uriResult);
                    // Loose content files are tried before resources compiled into the assembly.
                    if (null == sri) sri = Application.GetResourceStream(uriResult);
                }
                tryOtherSource = false;
            }
            else
            {
                sri = null;
                tryOtherSource = true;
            }
            if (sri != null)
                stream = sri.Stream;
            else
            {
                try
                {
                    WebRequest wr = WebRequest.Create(uriResult);
                    if (wr != null)
                    {
                        using (WebResponse wre = wr.GetResponse())
                        {
                            // Only a response of known, positive length is copied. An empty
                            // response or one of unknown length (-1) leaves the stream null.
                            if (wre.ContentLength > 0)
                            {
                                byte[] bytes = new byte[wre.ContentLength];
                                using (Stream rs = wre.GetResponseStream())
                                {
                                    for (int i = 0; i < Convert.ToInt32(wre.ContentLength); i++)
                                        bytes[i] = Convert.ToByte(rs.ReadByte());
                                }
                                // The bytes are copied so the stream stays readable after the
                                // response is disposed.
                                stream = new MemoryStream(bytes);
                            }
                        }
                    }
                }
                catch
                {
                    /* do not worry, the outer if will handle the situation as a lookup error */
                }
            }
            // Reached with a null stream when the pack lookup and the web request both gave
            // nothing.
            if (stream == null && !tryOtherSource)
            {
                exception = new Exception("Cannot resolve URI's Host!");
                return null; // ERROR
            }
        }

        return stream;
    }
}
