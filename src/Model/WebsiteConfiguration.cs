/*
 * Data contract that holds a list of website recommendations for serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace TXTReader.Model
{
    [DataContract()]
    public class WebsiteConfiguration
    {
        [DataMember()]
        public List<WebsiteRecommendation> Recommendations { get; set; }
    }
}
