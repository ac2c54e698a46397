/*
 * Validates a reader's license once per reader type and keeps the outcome in static fields.
 * ValidateLicense and ValidateLicenseFromAssembly run hh.clb on the type's assembly, load
 * LicenseParameters through gx.cfu, obtain a license, wrap it in AbAdvancedLicenseInfo and then
 * consult hh.clh. At runtime a successful result is cached, so later calls return at once.
 * Failures clear the cached state and are passed to ExceptionDispatcher rather than thrown
 * directly. RequireLicense and TryGetAdvancedLicenseInfo check or inspect a license without
 * touching that cache.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Ab.Common.Licensing;


/// <summary>
/// The licence state of ReaderWmf; ReaderSvg keeps its own in LicenseRegistrar, so that one reader's licence
/// never licenses the other.
/// </summary>
internal class LicenseGate : LicenseGate<Cyvivia.ReaderWmf>
{
}

internal class LicenseRegistrar : LicenseGate<Cyvivia.ReaderSvg>
{
}

/// <summary>
/// TReader isn't used in the body; it only gives each closed type, such as the one for
/// Cyvivia.ReaderWmf, its own copy of every static field.
/// </summary>
internal class LicenseGate<TReader>
{
    /// <summary>
    /// Evaluated once per closed type from the assembly that contains LicenseBase.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static readonly string AssemblyIdentity = hk.cly(typeof(LicenseBase).Assembly);

    /// <summary>
    /// Passed to gx.cfu before the license lookup in TryGetAdvancedLicenseInfo and in both
    /// validation methods.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private const string LicenseParameters =
        "<LicenseParameters><RSAKeyValue><Modulus>zzmDC2a6xmxBgfa/aDGlsDr8gZ2tdJ7ToMmAOIREcuh6lqGvU6o2ucDNuXrQo/NFNVwtouqMXyEgXieWLHfN3Ue74rKNnONsda/zioBymyKfQTUajiDfu1dNiPyHltiHfpy8v7CcnuorLOiGzWF6KF3bgyuYlQFI+S+zGdbQSms=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue><DesignSignature>lQFnwN4+DzNfYZC7rfUAqxaXLvS2McpMiI+AeA9p6lX4QWOUbcx536HQZBuGXZk1JGd4TIFDIC5b2H+EJtAJ7uwkI+Jdbxjzk+jkQfSlkhmOh4MN5L6h+R4q92Xxn4+TLp4ZIL7TfqPb7Vo60LUpMf652X8pOU8Vh39ZjrMg82A=</DesignSignature><RuntimeSignature>x1vu+RJbJCeHQzmfiosQKqARnRNa6oL+lZAgRb8aYxhd88ZCy6ruV5AZI5njWbb36544aOpIF/9TvO9BS3tub7bEleSCEYiIN6/7F1Y3upPw7qvzcoLC1qJHhbocRFFLCKiNHXDm5dZJzS3/apeTVBDWav/Uu9DxR2w/1YtToE4=</RuntimeSignature><KeyStrength>7</KeyStrength></LicenseParameters>";

    /// <summary>
    /// Together with isChecked, lets runtime calls skip validation after a success; a later failed
    /// validation clears it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static bool isLicensed;

    /// <summary>
    /// Wraps the static gq.cdq, so the setting is shared by both reader types and also makes
    /// ResolveLicensePathForAssembly try the calling assembly.
    /// </summary>
    public static bool EvaluationOverride
    {
        get { return gq.cdq; }
        set { gq.cdq = value; }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static bool isChecked = false;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static License currentLicense;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static AbAdvancedLicenseInfo advancedLicenseInfo;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static AbAdvancedLicenseInfo AdvancedLicenseInfo
    {
        get { return advancedLicenseInfo; }
    }

    /// <summary>
    /// Builds license details for any key without changing the cached state. Any exception,
    /// including a result that isn't a LicenseBase, gives null.
    /// </summary>
    [DebuggerNonUserCode]
    public static AbAdvancedLicenseInfo TryGetAdvancedLicenseInfo(string licenseKey, Type type)
    {
        try
        {
            gx.cfu(LicenseParameters);
            object license = new gx().cga(licenseKey, LicenseManager.CurrentContext, type);
            return new AbAdvancedLicenseInfo((LicenseBase)license);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// At runtime an earlier success returns at once, while in design mode validation always
    /// repeats. A license that is neither ExtendedLicense nor LicenseBase counts as none. Only
    /// LicenseException is caught, so any other exception propagates before isChecked is set.
    /// </summary>
    [DebuggerNonUserCode]
    public static void ValidateLicense(Type type, object instance, string licenseKey)
    {
        Exception error = null;
        if (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime &&
            isChecked && isLicensed)
        {
            return;
        }

        try
        {
            hh.clb(type.Assembly);
            gx.cfu(LicenseParameters);
            var provider = new gx();
            currentLicense = provider.cft(LicenseManager.CurrentContext, type, instance, licenseKey);
            if (currentLicense is ExtendedLicense)
                advancedLicenseInfo = new AbAdvancedLicenseInfo((LicenseBase)(currentLicense as ExtendedLicense));
            else if (currentLicense is LicenseBase)
                advancedLicenseInfo = new AbAdvancedLicenseInfo(currentLicense as LicenseBase);
            else
            {
                currentLicense = null;
            }

            if (currentLicense != null)
            {
                string denied = hh.clh();
                if (!string.IsNullOrEmpty(denied))
                {
                    ExceptionDispatcher.DispatchException(new
                        System.Security.SecurityException(
                            "Denied - " + denied));
                }
            }
        }
        catch (LicenseException licenseException)
        {
            currentLicense = null;
            error = licenseException;
        }

        // Marked as checked on success and failure alike, so the runtime shortcut depends on
        // isLicensed.
        isChecked = true;
        if (currentLicense == null)
        {
            isLicensed = false;
            advancedLicenseInfo = null;
            // With no license and no caught exception, a generic LicenseException for the type is
            // reported. Either way the error goes to ExceptionDispatcher.
            if (error == null)
            {
                error = new
                    LicenseException(type);
            }

            if (error is LicenseException)
            {
                ExceptionDispatcher.DispatchException(error);
                return;
            }

            throw error;
        }

        isLicensed = true;
    }

    /// <summary>
    /// Same flow as ValidateLicense, except the provider is pointed at the given assembly through
    /// cfo and the license comes from GetLicense instead of a supplied key.
    /// </summary>
    [DebuggerNonUserCode]
    public static void ValidateLicenseFromAssembly(Type type, object instance, Assembly assembly)
    {
        Exception error = null;
        if (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime &&
            isChecked && isLicensed)
        {
            return;
        }

        try
        {
            hh.clb(type.Assembly);
            gx.cfu(LicenseParameters);
            var provider = new gx();
            provider.cfo = assembly;
            currentLicense = provider.GetLicense(LicenseManager.CurrentContext, type, instance,
                false);
            if (currentLicense is ExtendedLicense)
                advancedLicenseInfo = new AbAdvancedLicenseInfo((LicenseBase)(currentLicense as ExtendedLicense));
            else if (currentLicense is LicenseBase)
                advancedLicenseInfo = new AbAdvancedLicenseInfo(currentLicense as LicenseBase);
            else
            {
                currentLicense = null;
            }

            if (currentLicense != null)
            {
                string denied = hh.clh();
                if (!string.IsNullOrEmpty(denied))
                {
                    ExceptionDispatcher.DispatchException(new
                        System.Security.SecurityException(
                            "Denied - " + denied));
                }
            }
        }
        catch (LicenseException licenseException)
        {
            currentLicense = null;
            error = licenseException;
        }

        isChecked = true;
        if (currentLicense == null)
        {
            isLicensed = false;
            advancedLicenseInfo = null;
            if (error == null)
            {
                error = new
                    LicenseException(type);
            }

            if (error is LicenseException)
            {
                ExceptionDispatcher.DispatchException(error);
                return;
            }

            throw error;
        }

        isLicensed = true;
    }

    /// <summary>
    /// The same check LicenseGuard.VerifyLicenseAssembly performs, returned as a bool.
    /// </summary>
    [DebuggerNonUserCode]
    private static bool IsAssemblyVerified()
    {
        return hk.cmf(typeof(LicenseGate).Assembly, false);
    }

    /// <summary>
    /// Fetches a license without loading LicenseParameters, running hh.clb or updating the cached
    /// fields. A license found while IsAssemblyVerified is false is discarded and reported like a
    /// missing one.
    /// </summary>
    [DebuggerNonUserCode]
    public static void RequireLicense(Type type)
    {
        Exception error = null;
        License license;
        try
        {
            var provider = new gx();
            license = provider.GetLicense(LicenseManager.CurrentContext, type, null, false);
        }
        catch (LicenseException licenseException)
        {
            license = null;
            error = licenseException;
        }

        if (license != null && !IsAssemblyVerified())
        {
            license = null;
        }

        if (license == null)
        {
            if (error == null)
            {
                error = new LicenseException(type);
            }

            ExceptionDispatcher.DispatchException(error);
        }
    }

    /// <summary>
    /// False until a validation succeeds, and false again after one fails, since a failure clears
    /// advancedLicenseInfo.
    /// </summary>
    [DebuggerNonUserCode]
    public static bool IsStandAloneLicensed()
    {
        return advancedLicenseInfo != null && advancedLicenseInfo.IsStandAlone;
    }

    [DebuggerNonUserCode]
    public static bool IsValidBuild()
    {
        return hk.cme(16628220);
    }
}
