/// <summary>
/// ReaderSetup validates the ReaderWmf licence once a process, as LicenseGuard.EnsureLicensed does for ReaderSvg:
/// with the application licence key when one is set, else with the licence embedded in the licence assembly.
/// </summary>
internal static class ReaderSetup
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static bool _isInitialized = false;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static readonly object oLock = new object();

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal static void Initialize(Cyvivia.ReaderWmf reader)
    {
        if (!_isInitialized)
        {
            lock (oLock)
            {
                if (!_isInitialized)
                {
                    if (Cyvivia.Licensing.ReaderWmf.LicenseHelper.ApplicationLicenseKey != null)
                        LicenseGate.ValidateLicense(typeof(Cyvivia.ReaderWmf), reader, Cyvivia.Licensing.ReaderWmf.LicenseHelper.ApplicationLicenseKey);
                    else
                        LicenseGate.ValidateLicenseFromAssembly(typeof(Cyvivia.ReaderWmf), reader, Cyvivia.Licensing.ReaderWmf.LicenseHelper.EmbeddedLicenseAssembly);

                    _isInitialized = true;
                }
            }
        }
    }
}
