/*
 * Checks the assembly containing LicenseGate with hk.cmf and reports a SecurityException through
 * ExceptionDispatcher when that check returns false.
 */
using System.Diagnostics;


internal partial class LicenseGuard
{
    [DebuggerNonUserCode]
    public static void VerifyLicenseAssembly()
    {
        if (!hk.cmf(typeof(LicenseGate).Assembly, false))
        {
            ExceptionDispatcher.DispatchException(new System.Security.SecurityException());
        }
    }
}
