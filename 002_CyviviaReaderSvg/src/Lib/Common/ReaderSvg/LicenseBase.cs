using System;
using System.ComponentModel;
using System.Text;

/// <summary>
/// Base of the licences that the LicenseProvider (gx) grants: either a licence read from a verified licence key,
/// or an evaluation licence that started on a recorded date.
/// A licence key is "PAYLOAD.SIGNATURE", both Base32 encoded; the payload is the UTF-8 text
/// "product;data;seats;owner" and the signature is the RSA (SHA-1) signature of the payload bytes.
/// </summary>
class LicenseBase : License
{
    private readonly string _licenseKey;

    // Product specific licence data (the second field of the payload)
    protected int _data;

    public LicenseBase(DateTime startDate)
    {
        _licenseKey = "";
    }

    public LicenseBase(string licenseKey, int seats, string owner)
    {
        _licenseKey = licenseKey;
        ParseLicenseData(DecodePayload(licenseKey));
    }

    public override string LicenseKey
    {
        get { return _licenseKey; }
    }

    /// <summary>
    /// Reads the licence data from the payload text.
    /// </summary>
    protected virtual void ParseLicenseData(string decodedLicenseData)
    {
        string[] fields = decodedLicenseData.Split(';');
        if (fields.Length < 2 || !int.TryParse(fields[1], out _data))
            throw new FormatException("Invalid license data");
    }

    /// <summary>
    /// Returns the payload text of a licence key.
    /// </summary>
    public static string DecodePayload(string licenseKey)
    {
        int separator = licenseKey.IndexOf('.');
        if (separator <= 0)
            throw new FormatException("Invalid license key");

        return Encoding.UTF8.GetString(LicenseHelper.Decode(licenseKey.Substring(0, separator), gt.Base32));
    }

    public override void Dispose()
    {
    }
}
