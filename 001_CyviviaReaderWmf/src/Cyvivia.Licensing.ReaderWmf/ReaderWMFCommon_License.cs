/*
 * Holds an assembly and a license key string in static properties that any code can set and read;
 * the class only stores the values and does no checks.
 */
using System.Reflection;

using Cyvivia.Common;
using Cyvivia.Licensing.ReaderWmf;

namespace Cyvivia.Licensing.ReaderWmf
{
    /// <summary>
    /// LicenseHelper
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// Static, so one value is shared by every caller until it is replaced.
        /// </summary>
        private static Assembly _embeddedLicenseAssembly;
        private static string _applicationLicenseKey;


        /// <exclude />
        public static Assembly EmbeddedLicenseAssembly
        {
            get { return _embeddedLicenseAssembly; }
            set { _embeddedLicenseAssembly = value; }
        }

        /// <exclude />
        public static string ApplicationLicenseKey
        {
            get { return _applicationLicenseKey; }
            set { _applicationLicenseKey = value; }
        }
    }
}
