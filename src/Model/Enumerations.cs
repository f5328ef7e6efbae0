/*
 * Model enumerations: an auto-format tri-state, the side text is trimmed from, and file sort
 * order; two are data-contract serializable.
 */
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract]
    public enum AutoFormatState
    {
        [EnumMember]
        DEFAULT,
        [EnumMember]
        ON,
        [EnumMember]
        OFF
    }

    public enum TrimmingSideType
    {
        BOTTOM,
        TOP
    }

    [DataContract]
    public enum FileSortingTypeEnum
    {
        [EnumMember]
        SortByDateTimeDesc,
        [EnumMember]
        SortByTitleAsc
    }
}
