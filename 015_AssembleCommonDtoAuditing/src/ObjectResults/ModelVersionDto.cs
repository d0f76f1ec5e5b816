/*
 * Audit payloads for models and model versions, built as one inheritance chain. ModelDto adds the
 * model id and name to the project fields, ProjectModelVersionDto adds the version id and name,
 * and ModelVersionDto adds creation and numbering details. Several variants extend that chain.
 * Three of them share the ModelVersion XML root, so the root name alone does not tell them apart.
 * SyncModelVersionDto and ModelViewDto declare their own view fields because they do not derive
 * from BaseViewObject.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("Model")]
    public class ModelDto : BaseProjectObject, IAuditModel
    {
        [XmlAttribute]
        public virtual int ModelId { get; set; }

        [XmlAttribute]
        public virtual string ModelName { get; set; }
    }

    [Serializable]
    [XmlRoot("ProjectModelVersion")]
    public class ProjectModelVersionDto : ModelDto, IAuditModelVersion
    {
        [XmlAttribute]
        public virtual int ModelVersionId { get; set; }

        [XmlAttribute]
        public virtual string ModelVersionName { get; set; }
    }

    [Serializable]
    [XmlRoot("ModelVersion")]
    public class ModelVersionDto : ProjectModelVersionDto
    {
        [XmlAttribute]
        public virtual DateTime CreatedDate { get; set; }

        [XmlAttribute]
        public virtual string CreatedBy { get; set; }

        [XmlAttribute]
        public virtual int VersionNumber { get; set; }

        [XmlAttribute]
        public virtual string Comments { get; set; }
    }

    [Serializable]
    [XmlRoot("ModelVersion")]
    public class ModelVersionWithUserDto : ModelVersionDto
    {
        /// <summary>
        /// Not marked XmlAttribute, so XmlSerializer writes it as a nested element holding the
        /// user's attribute fields.
        /// </summary>
        public virtual UserDto CurrentUser { get; set; }
    }

    /// <summary>
    /// UpdatedProperties is keyed by property name; the activity feed lists those names.
    /// </summary>
    [Serializable]
    [XmlRoot("ModelVersion")]
    public class ModelVersionDataDto : ModelVersionDto
    {
        public virtual IDictionary<string, object> UpdatedProperties { get; set; }
    }

    [Serializable]
    [XmlRoot("SyncModelVersion")]
    public class SyncModelVersionDto : ProjectModelVersionDto, IAuditView
    {
        [XmlAttribute]
        public virtual int ViewId { get; set; }

        [XmlAttribute]
        public virtual string ViewName { get; set; }
    }

    [Serializable]
    [XmlRoot("ModelView")]
    public class ModelViewDto : ProjectModelVersionDto, IAuditView
    {
        [XmlAttribute]
        public virtual int ViewId { get; set; }

        [XmlAttribute]
        public virtual string ViewName { get; set; }
    }

    [Serializable]
    [XmlRoot("DataTree")]
    public class DataTreeDto : BaseProjectObject
    {
    }
}
