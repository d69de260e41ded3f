/*
 * Carries one error report: machine, method, message and stack-trace text, filled by
 * ExceptionManager.Log.
 */
namespace PELDERIX.LocalConnector.Service.Models
{
    public class ErrorMessage
    {
        public string MachineName { get; set; }
        public string Method { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
