/*
 * Fixed name, display name and description used for the connector's service.
 */
namespace PELDERIX.LocalConnector.Models
{
    public class Constants
    {
        public const string SERVICE_NAME = "GSSLC";
        public const string SERVICE_DISPLAY_NAME = "RenraVik Local Connector";
        public const string SERVICE_DESCRIPTION = "RenraVik Local Connector Service";
    }
}
