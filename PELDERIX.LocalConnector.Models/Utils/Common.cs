/*
 * Follows the InnerException chain to the deepest exception and returns that exception's message.
 */
using System;

namespace PELDERIX.LocalConnector.Models.Utils
{
    public class Common
    {
        /// <summary>
        /// A null x throws NullReferenceException.
        /// </summary>
        public static string GetInnerMostException(Exception x)
        {
            if (x.InnerException != null)
            {
                return GetInnerMostException(x.InnerException);
            }
            else
            {
                return x.Message;
            }
        }
    }
}
