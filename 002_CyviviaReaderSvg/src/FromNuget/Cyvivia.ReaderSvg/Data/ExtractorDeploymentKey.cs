internal partial class LicenseGuard
{
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Security.SecuritySafeCriticalAttribute()]
    internal static void EnsureLicensed(object deployment)
    {
        // Double-checked: the unlocked test skips the lock once validation has finished, and the
        // second test inside the lock stops a waiting thread from validating again.
        if (!_keypairChecked)
        {
            lock (oLock)
            {
                if (!_keypairChecked)
                {
                    // An application-supplied key takes precedence; without it the key is read
                    // from the embedded license assembly.
                    if (Cyvivia.Licensing.ReaderSvg.LicenseHelper.ApplicationLicenseKey != null)
                    {
                        LicenseRegistrar.ValidateLicense(typeof(global::Cyvivia.ReaderSvg), deployment, Cyvivia.Licensing.ReaderSvg.LicenseHelper.ApplicationLicenseKey);
                    }
                    else
                    {
                        LicenseRegistrar.ValidateLicenseFromAssembly(typeof(global::Cyvivia.ReaderSvg), deployment, Cyvivia.Licensing.ReaderSvg.LicenseHelper.EmbeddedLicenseAssembly);
                    }

                    // Set only after validation returns, so an exception from it leaves the flag
                    // false and a later call validates again.
                    _keypairChecked = true;
                }
            }
        }
    }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static bool _keypairChecked = false;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static readonly object oLock = new object();
}
