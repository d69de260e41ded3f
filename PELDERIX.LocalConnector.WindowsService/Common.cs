/*
 * Returns the message of the deepest exception in a chain of inner exceptions.
 */
using System;

namespace PELDERIX.LocalConnector.WindowsService
{
    internal class Common
    {
        internal static string GetInnerMostException(Exception x)
        {
            // Recursion stops at the first exception whose InnerException is null.
            if (x.InnerException != null)
                return GetInnerMostException(x.InnerException);
            else
                return x.Message;
        }
    }
}
