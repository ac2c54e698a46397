using System.Diagnostics;


namespace Ab.Common.Licensing
{
   /// <summary>
   /// Provides additional licensing information of a component.
   /// </summary>
   public sealed class AbAdvancedLicenseInfo : AbLicenseInfo
   {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private bool _isStandAlone;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private bool _isProVersion;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private int _evaluationDuration;

      /// <summary>
      /// If true the tested object does not require the common code library.
      /// </summary>
      public bool IsStandAlone
      {
         get { return _isStandAlone; }
      }

      /// <summary>
      /// If true the tested object requires the Pro version of the library.
      /// </summary>
      public bool IsProVersion
      {
         get { return _isProVersion; }
      }

      /// <summary>
      /// For every evaluation version there is the duration of the evaluation.
      /// </summary>
      public int EvaluationDuration
      {
         get { return _evaluationDuration; }
      }

      /// <summary>
      /// Leaves every field at its default value: false, false and zero.
      /// </summary>
      internal AbAdvancedLicenseInfo()
      {
      }

      /// <summary>
      /// When the context is not an ExtendedLicense, the three extra fields keep those same
      /// defaults.
      /// </summary>
      internal AbAdvancedLicenseInfo(LicenseBase context)
         : base(context)
      {
         ExtendedLicense context2 = context as ExtendedLicense;
         if (context2 != null)
         {
            _isStandAlone = context2.IsStandAlone;
            _isProVersion = context2.IsProVersion;
            _evaluationDuration = context2.EvaluationDuration;
         }
      }
   }
}
