using System.Diagnostics;


internal partial class LicenseGuard
{
    [DebuggerNonUserCode]
    public static void VerifyLicenseAssembly()
    {
        if (!hk.cmf(typeof(LicenseGate).Assembly, false))
        {
            gu.cej(new System.Security.SecurityException());
        }
    }
}
