/*
 * Holds the connector's settings (API key, chosen site, account and proxy choice) in a form
 * Newtonsoft.Json can save and load. The plain proxy password is kept out of JSON by JsonIgnore.
 * Serialization instead goes through ProxyPasswordHash, whose getter encrypts ProxyPassword and
 * whose setter decrypts the stored text back into it. An empty value maps to an empty string in
 * both directions.
 */
using Newtonsoft.Json;
using System;

namespace PELDERIX.LocalConnector.Models
{
    public class AppConfig
    {
        public AppConfig()
        {
            // A new config starts with no proxy. The three proxy flags are separate booleans, and
            // nothing here stops more than one being set.
            this.ProxyNone = true;
        }

        public string ApiKey { get; set; }

        public int SiteId { get; set; }

        public bool ProxyNone { get; set; }

        public bool ProxyAutoDetect { get; set; }

        public bool ProxyManual { get; set; }

        public string ProxyServer { get; set; }

        public string ProxyPort { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPasswordHash
        {
            get
            {
                if (String.IsNullOrEmpty(ProxyPassword)) return "";

                return Utils.Encryption.Encrypt(ProxyPassword, "PROXY_PASSWORD_KEY_PLACEHOLDER");
            }
            set
            {
                if ((String.IsNullOrEmpty(value)))
                {
                    this.ProxyPassword = "";
                }
                else
                {
                    this.ProxyPassword = Utils.Encryption.Decrypt(value, "PROXY_PASSWORD_KEY_PLACEHOLDER");
                }
            }
        }

        [JsonIgnore]
        public string ProxyPassword { get; set; }
        public string ProxyDomain { get; set; }
        public string UniqueCode { get; set; }
        public string SiteName { get; set; }
        public string Username { get; set; }
    }
}
