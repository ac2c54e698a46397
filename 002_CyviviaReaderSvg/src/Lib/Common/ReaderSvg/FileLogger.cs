/*
 * Appends timestamped diagnostic text to one log file. A null path, given at construction, makes
 * every method return without writing. LogError and LogSystemInfo only assemble text and pass it
 * to LogMessage. LogMessage adds the time of day, ensures a trailing newline and swallows any
 * write failure, so a failed write is silently dropped.
 */
using System;
using System.Security.Principal;
using System.IO;
using System.Reflection;
using System.Text;


class FileLogger : ILogger
{
    private string _logFilePath;

    public FileLogger(string logFilePath)
    {
        _logFilePath = logFilePath;
    }

    public void LogError(string inf, Exception ex)
    {
        string log = "";

        if (_logFilePath == null)
            return;

        // ex must not be null, because its Message and StackTrace are read directly.
        log = ex.Message + Environment.NewLine + ex.StackTrace;

        // Only one level of inner exception is written; deeper causes are not walked.
        if (ex.InnerException != null)
        {
            log += Environment.NewLine +
                   "InnerException:" + Environment.NewLine +
                   ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace;
        }

        LogMessage(inf + Environment.NewLine + log);
    }

    public void LogSystemInfo(string info)
    {
        if (_logFilePath == null)
            return;

        StringBuilder sb = new StringBuilder();
        Assembly a = Assembly.GetExecutingAssembly();

        sb.AppendLine("Assembly and Context info:");
        sb.AppendLine("\t\tExecutingAssembly FullName: " + a.FullName);
        sb.AppendLine("\t\tExecutingAssembly CodeBase: " + a.CodeBase);
        sb.AppendLine("\t\tEnvironment.UserInteractive: " + Environment.UserInteractive.ToString());
        sb.AppendLine("");

        try
        {
            sb.AppendLine("\t\t" + info);
            sb.AppendLine("");
        }
        catch (Exception ex)
        {
            sb.AppendLine("\t\tERROR: Cannot get system info!" + ex.Message);
        }

        try
        {
            // The identity lookup has its own try so that, if it fails, the assembly lines are
            // still logged, with the error text in place of the identity.
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            bool isAdmin = new System.Security.Principal.WindowsPrincipal(wi).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

            sb.AppendLine(string.Format("\t\tCurrent WindowsIdentity:'{0}', IsAdministrator:{1}", wi.Name, isAdmin));
        }
        catch (Exception ex)
        {
            sb.AppendLine("\t\tERROR: Cannot get Current WindowsIdentity!" + ex.Message);
        }

        LogMessage(sb.ToString());
    }

    public void LogMessage(string inf)
    {
        if (_logFilePath == null)
            return;

        try
        {
            string newLine;
            // Avoids a blank line when the text already ends in a newline, as LogSystemInfo's
            // AppendLine output does. A null text throws here and is swallowed, so nothing is
            // logged.
            if (inf.EndsWith(Environment.NewLine))
                newLine = "";
            else
                newLine = Environment.NewLine;

            // Each entry starts with local hours, minutes, seconds and milliseconds plus a tab; no
            // date is written.
            File.AppendAllText(_logFilePath, string.Format("{0:HH:mm:ss.fff}\t{1}{2}", DateTime.Now, inf, newLine));
        }
        catch
        { }
    }

}
