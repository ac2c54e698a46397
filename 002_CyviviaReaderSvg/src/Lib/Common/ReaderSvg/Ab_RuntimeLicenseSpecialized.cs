/*
 * Extends LicenseBase with standalone, pro and extension flags read from the parsed numeric _data
 * field. The evaluation constructor sets fixed defaults directly. The key-based constructor leaves
 * the fields at their zero defaults unless ParseLicenseData sets them.
 */
using System;

using Ab.Common.Licensing;



class ExtendedLicense : LicenseBase
{
   protected bool isExtended;
   protected bool isStandAlone;
   protected bool isProVersion;
   protected int extensionCode;
   protected int evaluationDuration;

   private const int StandAloneMask = 16;
   private const int ProVersionMask = 32;
   private const int ExtensionMask = 15;
   private const int MaxExtensionCode = 15;

   public bool IsStandAlone
   {
      get { return isStandAlone; }
   }

   public bool IsProVersion
   {
      get { return isProVersion; }
   }

   public int EvaluationDuration
   {
      get { return evaluationDuration; }
   }

   public ExtendedLicense(DateTime startDate, int duration)
      : base(startDate)
   {
      evaluationDuration = duration;
      isExtended = false;
      isStandAlone = true;
      isProVersion = true;
      extensionCode = -1;
   }

   public ExtendedLicense(string licenseKey, int seats, string owner)
      : base(licenseKey, seats, owner)
   {
   }

   protected override void ParseLicenseData(string decodedLicenseData)
   {
      base.ParseLicenseData(decodedLicenseData);

      // Zero or below, and exactly 127, both mean no extension: the same defaults as the
      // evaluation constructor.
      if (_data <= 0 || _data == 127)
      {
         isExtended = false;
         isStandAlone = true;
         isProVersion = true;
         extensionCode = -1;
      }
      else
      {
         // Bit 16 selects standalone, bit 32 selects pro, and the low four bits give the extension
         // code. For example, 49 (32+16+1) gives both flags true, code 1, and _data becomes 1.
         isExtended = true;
         isStandAlone = ((_data & StandAloneMask) != 0);
         isProVersion = ((_data & ProVersionMask) != 0);
         extensionCode = (_data & ExtensionMask);
         // A code of 15, as from 15 or 63, is stored back into _data as 127.
         if (extensionCode == MaxExtensionCode)
         {
            _data = 127;
         }
         else
         {
            _data = extensionCode;
         }
      }
   }
}
