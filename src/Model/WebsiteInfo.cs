/*
 * A serializable site entry holding a name, a URL and a creation time. Neither constructor sets
 * the creation time, so it stays at DateTime's default.
 */
using System;
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract]
    public class WebsiteInfo
    {
        public WebsiteInfo()
        {
        }

        public WebsiteInfo(string name, string url)
        {
            Name = name;
            URL = url;
        }
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string URL { get; set; }

        [DataMember]
        public DateTime CreatedDateTime { get; set; }
    }
}
