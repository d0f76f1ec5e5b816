/*
 * Measurement unit with a name, abbreviation, symbol, system and dimension type, plus Scale and
 * Shift stored as doubles; Id is inherited from PublicDataObject.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{
    public class Unit : PublicDataObject
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Abbreviation { get; set; }

        [DataMember]
        public double Scale { get; set; }

        [DataMember]
        public double Shift { get; set; }

        [DataMember]
        public string System { get; set; }

        [DataMember]
        public string Symbol { get; set; }

        [DataMember]
        public DimensionType DimensionType { get; set; }
    }
}
