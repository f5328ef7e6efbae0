/*
 * Serializable pair of one home-page entry and an observable list of favorite entries; this class
 * initializes neither.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract]
    public class WebsitesInfo
    {
        [DataMember]
        public WebsiteInfo HomePage { get; set; }

        [DataMember]
        public ObservableCollection<WebsiteInfo> Favorites { get; set; }
    }
}
