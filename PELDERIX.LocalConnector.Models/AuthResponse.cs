/*
 * Carries a login result: whether it was valid, a message, a key, and the site name and unique
 * code.
 */
namespace PELDERIX.LocalConnector.Models
{
    public class AuthResponse
    {
        public AuthResponse()
        {
        }

        public string Key { get; set; }
        public bool Valid { get; set; }
        public string Message { get; set; }
        public string SiteName { get; set; }
        public string UniqueCode { get; set; }
    }
}
