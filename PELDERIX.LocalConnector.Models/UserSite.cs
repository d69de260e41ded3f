/*
 * A site's id and name, as returned by the Sites operation.
 */
namespace PELDERIX.LocalConnector.Models
{
    public class UserSite
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
