/*
 * A data-contract record of one chapter, holding a label, a source string and a long file offset.
 */
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract]
    public class BookChapter
    {
        [DataMember]
        public long FileOffset { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Source { get; set; }
    }
}
