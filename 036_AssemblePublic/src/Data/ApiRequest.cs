/*
 * Envelope that names an API area and action and carries an untyped request payload;
 * ApiRequestResponse adds an untyped result to it.
 */
using System.Xml.Serialization;

namespace Assemble.Public.Data
{
    [XmlRoot("ApiRequest")]
    public class ApiRequest : PublicObject
    {
        public string Area { get; set; }
        public string Action { get; set; }
        public object Request { get; set; }
    }

    [XmlRoot("ApiRequestResponse")]
    public class ApiRequestResponse : ApiRequest
    {
        public object Response { get; set; }
    }
}
