namespace Cyvivia.Licensing.ReaderSvg
{
    /// <summary>
    /// LicenseHelper is used when working with licensed versions of the library
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// Gets or sets the license assembly when single shared assembly is used with all licensed controls from the library.
        /// </summary>
        public static System.Reflection.Assembly EmbeddedLicenseAssembly
        {
            get { return embeddedLicenseAssembly; }
            set { embeddedLicenseAssembly = value; }
        }
        /// <summary>
        /// Process-wide static, null until a caller sets it.
        /// </summary>
        static System.Reflection.Assembly embeddedLicenseAssembly = null;

        /// <summary>
        /// Gets or sets the application license key.
        /// </summary>
        public static string ApplicationLicenseKey
        {
            get { return applicationLicenseKey; }
            set { applicationLicenseKey = value; }
        }
        /// <summary>
        /// Process-wide static, null until assigned. Every reader in the AppDomain sees the same
        /// key.
        /// </summary>
        static string applicationLicenseKey = null;
    }
}
