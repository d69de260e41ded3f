/*
 * Describes one integration link with its profile, site, API path, API key and four generic
 * attributes. Source is a typed view over SourceId. The DisplayName attributes give the column
 * labels.
 */
using System.ComponentModel;

namespace PELDERIX.LocalConnector.Models
{
    public class IntegrationLink
    {
        public enum SourceEnum
        {
            LocalConnector_FileMonitor = 38,
            LocalConnector_Infusion = 45,
        }

        [DisplayName("Id")]
        public int Id { get; set; }
        public string ProfileName { get; set; }
        [DisplayName("Source Id")]
        public int SourceId { get; set; }

        /// <summary>
        /// Casting does not check the value, so a SourceId outside SourceEnum (say 12) reads back
        /// as an unnamed enum value and writes back unchanged.
        /// </summary>
        public SourceEnum Source
        {
            get
            {
                return (SourceEnum)SourceId;
            }
            set
            {
                this.SourceId = (int)value;
            }
        }
        [DisplayName("Site Id")]
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        [DisplayName("Api Path")]
        public string ApiPath { get; set; }
        [DisplayName("Att1")]
        public string Attr1 { get; set; }
        [DisplayName("Att2")]
        public string Attr2 { get; set; }
        [DisplayName("Att3")]
        public string Attr3 { get; set; }
        [DisplayName("Att4")]
        public string Attr4 { get; set; }

        public string ApiKey { get; set; }
    }
}
