/*
 * A name and URL pair, with both members marked for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract()]
    public class WebsiteRecommendation
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string URL { get; set; }
    }
}
