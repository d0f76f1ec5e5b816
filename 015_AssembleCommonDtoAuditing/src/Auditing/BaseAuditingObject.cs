/*
 * Base classes for XML-serializable audit records. BaseAuditingObject supplies an id and an
 * elapsed time as XML attributes, plus a PassThrough dictionary kept out of XML. BaseProjectObject
 * adds the project id and name, and BaseViewObject adds the view id and name on top of that. Each
 * level implements one more audit interface.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

namespace Assemble.Common.Dto.Auditing
{
    [Serializable]
    public abstract class BaseAuditingObject : IAuditPassThrough
    {
        [XmlAttribute]
        public virtual int Id { get; set; }

        /// <summary>
        /// Milliseconds the audited action took.
        /// </summary>
        [XmlAttribute]
        public virtual long ElapsedTime { get; set; }

        /// <summary>
        /// Excluded from XML because XmlSerializer cannot serialize IDictionary members, so this
        /// value travels only in memory.
        /// </summary>
        [XmlIgnore]
        public virtual IDictionary<string, string> PassThrough { get; set; }
    }

    [Serializable]
    public abstract class BaseAuditingDataObject : BaseAuditingObject
    {
    }

    [Serializable]
    public abstract class BaseProjectObject : BaseAuditingObject, IAuditProject
    {
        [XmlAttribute]
        public virtual int ProjectId { get; set; }

        [XmlAttribute]
        public virtual string ProjectName { get; set; }
    }

    [Serializable]
    public abstract class BaseViewObject : BaseProjectObject, IAuditView
    {
        [XmlAttribute]
        public virtual int ViewId { get; set; }

        [XmlAttribute]
        public virtual string ViewName { get; set; }
    }
}
