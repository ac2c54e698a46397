using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.Win32;

/// <summary>
/// Encodings of a licence key.
/// </summary>
internal enum gt
{
    Hex,
    Base32
}

/// <summary>
/// LicenseProvider of the readers. It finds the licence key through LicenseHelper (the .licenses resource of the
/// application, a .lic file beside the assembly, the key stored in the registry, or the application licence key)
/// and grants a licence only for a key whose signature verifies against the RSA key of the licence parameters.
/// Without a key it grants an evaluation licence whose start is recorded in the registry at first use and which
/// is refused once the evaluation period is over.
/// </summary>
internal class gx : LicenseProvider
{
    private const int EvaluationDays = 30;
    private const string EvaluationStartValue = "EvaluationStart";

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static RSAParameters? publicKey;

    // Assembly with the embedded .licenses resource (LicenseHelper.EmbeddedLicenseAssembly)
    public Assembly cfo;

    /// <summary>
    /// Reads the RSA public key from the licence parameters.
    /// </summary>
    public static void cfu(string parameters)
    {
        if (publicKey != null)
            return;

        var document = new XmlDocument();
        document.LoadXml(parameters);
        XmlNode keyValue = document.SelectSingleNode("/LicenseParameters/RSAKeyValue");
        if (keyValue == null)
            throw new LicenseException(typeof(LicenseGate), null, "The license parameters have no RSA key");

        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(keyValue.OuterXml);
            publicKey = rsa.ExportParameters(false);
        }
    }

    /// <summary>
    /// Returns the licence of a licence key, or throws a LicenseException when the key does not verify.
    /// </summary>
    public object cga(string licenseKey, LicenseContext context, Type type)
    {
        if (string.IsNullOrEmpty(licenseKey))
            throw new LicenseException(type, null, "No license key");

        string[] fields;
        try
        {
            int separator = licenseKey.IndexOf('.');
            byte[] payload = LicenseHelper.Decode(licenseKey.Substring(0, separator), gt.Base32);
            byte[] signature = LicenseHelper.Decode(licenseKey.Substring(separator + 1), gt.Base32);

            if (publicKey == null || !Verify(payload, signature))
                throw new LicenseException(type, null, "The license key is not valid");

            fields = LicenseBase.DecodePayload(licenseKey).Split(';');
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new LicenseException(type, null, "The license key is not valid");
        }

        if (fields.Length < 4 || fields[0] != type.FullName)
            throw new LicenseException(type, null, "The license key is not for " + type.FullName);

        return new ExtendedLicense(licenseKey, 0, fields[3]);
    }

    /// <summary>
    /// Returns the licence of the given (application) licence key.
    /// </summary>
    public License cft(LicenseContext context, Type type, object instance, string licenseKey)
    {
        return (License)cga(licenseKey, context, type);
    }

    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        string licenseKey = LicenseHelper.ResolveLicensePathForAssembly(context, type, cfo);

        if (string.IsNullOrEmpty(licenseKey))
        {
            try
            {
                licenseKey = LicenseHelper.GetStoredLicenseKey();
            }
            catch (Exception)
            {
                licenseKey = null;
            }
        }

        try
        {
            if (!string.IsNullOrEmpty(licenseKey))
                return (License)cga(licenseKey, context, type);

            return GetEvaluationLicense(type, instance);
        }
        catch (LicenseException)
        {
            if (allowExceptions)
                throw;

            return null;
        }
    }

    private static bool Verify(byte[] payload, byte[] signature)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.ImportParameters(publicKey.Value);
            return rsa.VerifyData(payload, new SHA1CryptoServiceProvider(), signature);
        }
    }

    private static ExtendedLicense GetEvaluationLicense(Type type, object instance)
    {
        DateTime startDate;
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(hh.csp))
            {
                string recorded = key.GetValue(EvaluationStartValue) as string;
                if (recorded == null)
                {
                    startDate = DateTime.Today;
                    key.SetValue(EvaluationStartValue, startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
                else
                {
                    startDate = DateTime.ParseExact(recorded, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
        }
        catch (Exception)
        {
            throw new LicenseException(type, instance, "The start of the evaluation cannot be recorded");
        }

        if (DateTime.Today < startDate || DateTime.Today > startDate.AddDays(EvaluationDays))
            throw new LicenseException(type, instance, "The evaluation period of " + EvaluationDays + " days has expired");

        return new ExtendedLicense(startDate, EvaluationDays);
    }
}

/// <summary>
/// The assembly whose licence is checked, the registry keys of the readers, and the reason why a licence is denied.
/// </summary>
internal static class hh
{
    public static readonly string cso = @"SOFTWARE\Cyvivia\Readers";

    public static readonly string csp = @"Software\Cyvivia\Readers";

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static Assembly licensedAssembly;

    /// <summary>
    /// True when the current user may create the machine key (an administrator).
    /// </summary>
    public static bool ckx
    {
        get
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Creates the machine key of the readers.
    /// </summary>
    public static void clf()
    {
        try
        {
            Registry.LocalMachine.CreateSubKey(cso).Close();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Starts a licence check of the assembly.
    /// </summary>
    public static void clb(Assembly assembly)
    {
        licensedAssembly = assembly;
    }

    /// <summary>
    /// Returns why the licence of the checked assembly is denied, or an empty string.
    /// </summary>
    public static string clh()
    {
        if (licensedAssembly != null && !hk.cmf(licensedAssembly, false))
            return "the assembly " + hk.cly(licensedAssembly) + " cannot be verified";

        return "";
    }
}

/// <summary>
/// Assembly checks.
/// </summary>
internal static class hk
{
    /// <summary>
    /// Returns the simple name of the assembly.
    /// </summary>
    public static string cly(Assembly assembly)
    {
        return assembly.GetName().Name;
    }

    /// <summary>
    /// True when the assembly was loaded from a file and, where a strong name is required, has one.
    /// </summary>
    public static bool cmf(Assembly assembly, bool requireStrongName)
    {
        if (assembly == null || assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location))
            return false;

        if (!requireStrongName)
            return true;

        byte[] publicKey = assembly.GetName().GetPublicKey();
        return publicKey != null && publicKey.Length > 0;
    }

    /// <summary>
    /// True when the application is the build with the given code (the hash of the entry assembly's name).
    /// </summary>
    public static bool cme(int buildCode)
    {
        Assembly entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly == null)
            return false;

        string name = cly(entryAssembly);
        int hash = 5381;
        for (int i = 0; i < name.Length; i++)
            hash = ((hash << 5) + hash) ^ name[i];

        return hash == buildCode;
    }
}

/// <summary>
/// True when the licensed component is called directly by the application (not through a control of the library),
/// so that the licence is also looked up in the calling assembly.
/// </summary>
internal static class gq
{
    public static bool cdq = true;
}
