/*
 * Holds a license key, seat count and owner as a System.ComponentModel License, with nothing to
 * release on Dispose. It also turns any string into a numeric code.
 */
using System;
using System.ComponentModel;
using System.Globalization;


class ValidatedLicense : License
{
    private string _licenseKey;
    private int _seats;
    private string _owner;

    public ValidatedLicense(string licenseKey, int seats, string owner)
    {
        _licenseKey = licenseKey;
        _seats = seats;
        _owner = owner;
    }

    public override string LicenseKey
    {
        get { return _licenseKey; }
    }

    public string Owner
    {
        get { return _owner; }
    }

    public int Seats
    {
        get { return _seats; }
    }

    public override void Dispose()
    {
    }

    public static string ComputeCode(string text)
    {
        int hash = text == null ? 0 : ComputeStringHash(text);
        // The remainder keeps the hash's sign, so it lies in -999..999, and Abs maps it to 0..999.
        // For example, "A" gives 5381*33 ^ 65 = 177636, which yields code "636"; null gives "0".
        hash = Math.Abs(hash % 1000);

        return hash.ToString(CultureInfo.InvariantCulture);
    }

    private static int ComputeStringHash(string text)
    {
        int hash = 5381;

        for (int i = 0; i < text.Length; i++)
        {
            int c = text[i];
            // Shifting left by 5 and adding the original value multiplies by 33, so long strings
            // overflow int.
            hash = ((hash << 5) + hash) ^ c;
        }

        return hash;
    }
}
