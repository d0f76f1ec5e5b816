using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Assemble.Public.Data.Converters;
using System.Numerics;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Model class for ModelVersion object
    /// </summary>
    [Serializable]
    [XmlRoot("ModelVersion")]
    public class ModelVersion : PublicDataObject
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        [JsonIgnore]
        public override int Id {
            // Id and ModelVersionId are the same value; setting either changes both. Id is left
            // out of JSON so the value appears once, as "id".
            get => ModelVersionId;
            set => ModelVersionId = value;
        }

        /// <summary>
        /// The id of the Version
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        [XmlAttribute]
        public virtual int ModelVersionId { get; set; }

        /// <summary>
        /// The user-provided name of the Version
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        [XmlAttribute]
        public virtual string ModelVersionName { get; set; }

        /// <summary>
        /// The unique identifier for this Version
        /// </summary>
        [XmlAttribute]
        public virtual Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the date when this Version was created in Assemble
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "")]
        [XmlAttribute]
        public virtual DateTime CreatedDate { get; set; }

        /// <summary>
        /// The security user that uploaded this version
        /// </summary>
        [XmlAttribute]
        public virtual string CreatedBy { get; set; }

        /// <summary>
        /// The assigned version index of this Version relative to other Versions of this Model
        /// </summary>
        [XmlAttribute]
        public virtual int VersionNumber { get; set; }

        /// <summary>
        /// Comments provided when the Version was registered at time of upload
        /// </summary>
        [XmlAttribute]
        public virtual string Comments { get; set; }

        /// <summary>
        /// The id of the project that contains this Version
        /// </summary>
        [XmlAttribute]
        public virtual int ProjectId { get; set; }

        /// <summary>
        /// The name of the project that contains this Version
        /// </summary>
        [XmlAttribute]
        public virtual string ProjectName { get; set; }

        /// <summary>
        /// The id of the Model that contains this Version
        /// </summary>
        [XmlAttribute]
        public virtual int ModelId { get; set; }

        /// <summary>
        /// The name of the Model that contains this Version
        /// </summary>
        [XmlAttribute]
        public virtual string ModelName { get; set; }

        /// <summary>
        /// Gets or sets the datasource URL or URN
        /// </summary>
        [XmlAttribute]
        public virtual string Datasource { get; set; }

        /// <summary>
        /// Gets or sets the URN or URL of the source
        /// </summary>
        [XmlAttribute]
        public virtual string Source { get; set; }

        /// <summary>
        /// Gets or sets the number of instances in the SVF.
        /// </summary>
        /// <value>The number of instances in the SVF.</value>
        [XmlAttribute]
        public virtual int InstanceCount { get; set; }

        /// <summary>
        /// Excluded from XML; the members without an XML attribute below are still written as XML
        /// elements.
        /// </summary>
        [XmlIgnore]
        public virtual bool HasExpandedEdit { get; set; }

        /// <summary>
        /// No XML attribute, so XmlSerializer writes it as a child element, not an attribute.
        /// </summary>
        public virtual bool IsMerged { get; set; }

        /// <summary>
        /// Gets or sets the id of the remote geometry resource.
        /// </summary>
        /// <value>The geometry resource id.</value>
        [XmlIgnore]
        public virtual Guid? GeometryResourceId { get; set; }

        [XmlIgnore]
        public virtual Guid? SheetMappingResourceId { get; set; }

        [XmlIgnore]
        public virtual bool HasGeometry { get; set; }

        [XmlIgnore]
        public virtual bool CanUseWebWorkers { get; set; }

        [XmlIgnore]
        public virtual string GeometryFilteredCategories { get; set; }

        [XmlIgnore]
        public virtual DateTime? EstimatedOn { get; set; }

        [XmlIgnore]
        public virtual string EstimatedBy { get; set; }

        [XmlIgnore]
        public virtual string FormattedEstimatedOn { get; set; }

        [XmlIgnore]
        public virtual bool CanEstimate { get; set; }

        [XmlIgnore]
        public virtual IEnumerable<ModelVersionAudit> Audits { get; set; }

        /// <summary>
        /// Vector3 is excluded from XML but still goes to JSON, where Newtonsoft writes its public
        /// X, Y and Z fields.
        /// </summary>
        [XmlIgnore]
        public virtual Vector3 Origin { get; set; }

        [XmlIgnore]
        public virtual Vector3 Rotation { get; set; }
        
        /// <summary>
        /// No XML attribute, so the alignment is written as a child element.
        /// </summary>
        public virtual Alignment UserAlignment { get; set; }

        /// <summary>
        /// Written as an XML attribute, so its content is escaped into the attribute value.
        /// </summary>
        [XmlAttribute]
        public virtual string Data { get; set; }
    }

    /// <summary>
    /// Model class for comparing ModelVersion objects
    /// </summary>
    [Serializable]
    [XmlRoot("CompareModelVersion")]
    public class CompareModelVersion : PublicObject
    {
        /// <summary>
        /// Holds the two versions being compared; both stay null until set.
        /// </summary>
        public virtual ModelVersion Model1 { get; set; }
        public virtual ModelVersion Model2 { get; set; }
    }

    /// <summary>
    ///  Model class for the ModelVersionData object.
    /// </summary>
    [Serializable]
    [XmlRoot("ModelVersionData")]
    public class ModelVersionData : ModelVersion
    {
        /// <summary>
        /// Kept as one string and not parsed here.
        /// </summary>
        public virtual string UpdatedProperties { get; set; }
    }
}
