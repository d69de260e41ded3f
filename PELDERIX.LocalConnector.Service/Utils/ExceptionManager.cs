/*
 * Turns an exception into an ErrorMessage and passes that object, not a string, to log4net under
 * the "*" logger, so appenders see its separate fields. ExtractStackTrace walks the
 * inner-exception chain into one HTML-marked string. Errors raised while logging are printed to
 * the console and never thrown.
 */
using System;
using System.Text;
using PELDERIX.LocalConnector.Service.Models;
using log4net;

namespace PELDERIX.LocalConnector.Service.Utils
{
    public class ExceptionManager
    {
        private static readonly ILog log = LogManager.GetLogger("*");
        public static void Log(Exception x, string methodname = "")
        {
            try
            {
                var msg = new ErrorMessage();
                msg.MachineName = Environment.MachineName;

                // Only null becomes "unknown"; the default empty string is kept as it is.
                msg.Method = methodname ?? "unknown";
                msg.Message = x.Message;
                msg.StackTrace = ExtractStackTrace(x);
                log.Error(msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        private static string ExtractStackTrace(Exception ex)
        {
            if (ex == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            // An exception with one inner exception gives: outer message in <strong>, outer trace,
            // <hr />, inner message in <strong>, inner trace; deeper chains repeat this pattern.
            sb.AppendLine("<strong>" + ex.Message + "</strong>");
            sb.AppendLine(ex.StackTrace);
            if (ex.InnerException != null)
            {
                sb.AppendLine("<hr />");
                sb.AppendLine(ExtractStackTrace(ex.InnerException));
            }

            return sb.ToString();
        }

        public static void Flush()
        {
            // Waits at most 5000 ms for buffered appenders to send what they hold.
            LogManager.Flush(5000);
        }
    }
}
