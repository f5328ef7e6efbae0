/*
 * Data-contract types for ad settings: an application id, an interval in seconds and a list of ad
 * units, each holding a numeric unit type and a unit id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract()]
    public class AdConfiguration
    {
        [DataMember()]
        public string ApplicationId { get; set; }
        [DataMember()]
        public int IntervalSeconds { get; set; }
        [DataMember()]
        public List<AdUnitConfiguration> AdUnits{ get; set; }
    }

    [DataContract()]
    public class AdUnitConfiguration
    {
        [DataMember()]
        public int UnitType { get; set; }
        [DataMember()]
        public string UnitId { get; set; }
    }
}
