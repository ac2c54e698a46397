/*
 * Holds shared constants and a set of no-op license logging hooks. Every LicenseLog method carries
 * Conditional("LICENSE_LOGGING"), so calls to them are removed from callers compiled without that
 * symbol; with the symbol defined, the empty bodies still do nothing.
 */
using System;

class AppConstants
{
   public const string ProductName = "ReaderSvg";
   public const string BlankText = "";

   public const bool DefaultFlagOff = false;

   public const bool DefaultFlagOn = true;

   public const string NullValue = null;

   /// <summary>
   /// Unlike the constants, this is a writable static, so a change here is seen by all users.
   /// </summary>
   public static bool IsEnabled = true;

   public static readonly int[] SettingsIds = null;
}


class LicenseLog
{
   [System.Diagnostics.Conditional("LICENSE_LOGGING")]
   public static void LogMessage(string logInfo)
   {
   }

   [System.Diagnostics.Conditional("LICENSE_LOGGING")]
   public static void LogFormat(string logInfoFormat, params object[] logInfoArgs)
   {
   }

   [System.Diagnostics.Conditional("LICENSE_LOGGING")]
   public static void LogMarker()
   {
   }

   [System.Diagnostics.Conditional("LICENSE_LOGGING")]
   public static void LogError(string stage, Exception ex)
   {
   }

   [System.Diagnostics.Conditional("LICENSE_LOGGING")]
   public static void LogBreak()
   {
   }

   [System.Diagnostics.Conditional("LICENSE_LOGGING")]
   public static void LogTrace()
   {
   }
}
