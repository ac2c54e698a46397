using System;

namespace Ab.Common.Licensing
{
   /// <summary>
   /// Provides the licensing information of a component.
   /// </summary>
   public class AbLicenseInfo : ICloneable
   {
      internal AbLicenseInfo()
      {
      }

      internal AbLicenseInfo(LicenseBase license)
      {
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
