/*
 * Maps an IntValue to a TextValue for a named property, scoped by a Datasource and a category
 * name.
 */
using Assemble.Public.Data.Projects;
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{

    public class EnumerationMap : PublicDataObject
    {
        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public int IntValue { get; set; }

        [DataMember]
        public string TextValue { get; set; }

        [DataMember]
        public Datasource Datasource { get; set; }

        [DataMember]
        public string CategoryName { get; set; }
    }
}
