using System.Runtime.Serialization;

namespace Assemble.Publisher.Common
{
    /// <summary>
    /// Fault detail of a completed model version that holds no data.
    /// </summary>
    [DataContract]
    public class EmptyModelVersionFault
    {
        public EmptyModelVersionFault(string message)
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; set; }
    }
}
