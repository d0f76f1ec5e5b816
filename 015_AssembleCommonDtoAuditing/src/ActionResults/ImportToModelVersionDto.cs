/*
 * An XML-serializable audit record of an import into a model version. It carries the project
 * fields of BaseProjectObject plus the user, the model version, the depot ticket text and counts
 * of messages, warnings and property changes.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    /// <summary>
    /// Records changes imported into a model version from a depot ticket.
    /// </summary>
    [Serializable]
    [XmlRoot("ImportToModelVersion")]
    public class ImportToModelVersionDto : BaseProjectObject
    {
        public virtual UserDto User { get; set; }

        public virtual ModelVersionDto ModelVersion { get; set; }

        public virtual string DepotTicket { get; set; }

        public virtual int MessageCount { get; set; }

        public virtual int WarningCount { get; set; }

        public virtual int PropertyChangeCount { get; set; }
    }
}
