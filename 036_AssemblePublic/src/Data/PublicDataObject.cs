/*
 * Root types for serialized objects: PublicObject carries no data, while PublicDataObject adds a
 * virtual Id written as an XML attribute.
 */
using System.Xml.Serialization;

namespace Assemble.Public.Data
{
    [System.Serializable]
    [XmlRoot("AssembleObject")]
    public class PublicObject
    {
        public PublicObject()
        {
        }
    }

    [System.Serializable]
    [XmlRoot("AssembleData")]
    public class PublicDataObject : PublicObject
    {
        [XmlAttribute]
        public virtual int Id { get; set; }

    }
}
