/*
 * Payload for one upload: the link id plus the data as text lines and XML.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PELDERIX.LocalConnector.Models
{
    public class UploadData
    {
        public int LinkId { get; set; }
        public List<string> Lines { get; set; }
        public string Xml { get; set; }
    }
}
