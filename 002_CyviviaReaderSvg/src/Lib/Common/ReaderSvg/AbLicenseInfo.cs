using System;
using System.Diagnostics;

namespace Ab.Common.Licensing
{
   /// <summary>
   /// Provides the licensing information of a component.
   /// </summary>
   public class AbLicenseInfo : ICloneable
   {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private string _licenseKey;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private string _owner;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private int _seats;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private bool _isEvaluation;

      /// <summary>
      /// The license key (empty for an evaluation license).
      /// </summary>
      public string LicenseKey
      {
         get { return _licenseKey; }
      }

      /// <summary>
      /// The owner of the license.
      /// </summary>
      public string Owner
      {
         get { return _owner; }
      }

      /// <summary>
      /// The number of seats of the license.
      /// </summary>
      public int Seats
      {
         get { return _seats; }
      }

      /// <summary>
      /// True for an evaluation license.
      /// </summary>
      public bool IsEvaluation
      {
         get { return _isEvaluation; }
      }

      internal AbLicenseInfo()
      {
      }

      internal AbLicenseInfo(LicenseBase license)
      {
         _licenseKey = license.LicenseKey;
         _owner = license.Owner;
         _seats = license.Seats;
         _isEvaluation = license.IsEvaluation;
      }

      /// <summary>
      /// Returns a copy of the license information.
      /// </summary>
      public object Clone()
      {
         return MemberwiseClone();
      }
   }
}
