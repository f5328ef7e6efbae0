/*
 * Root data contract that groups the ad and website settings so they serialize and deserialize
 * together as one object.
 */
using System.Runtime.Serialization;
namespace TXTReader.Model
{
    [DataContract()]
    public class AppConfiguration
    {
        #region 配置项

        [DataMember()]
        public AdConfiguration AdConfiguration { get; set; }
        [DataMember()]
        public WebsiteConfiguration WebsiteConfiguration { get; set; }

        #endregion
    }
}
