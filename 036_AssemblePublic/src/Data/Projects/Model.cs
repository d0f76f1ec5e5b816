using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Model class for the base Model object.
    /// </summary>
    [Serializable]
    [XmlRoot("Model")]
    public class Model : PublicDataObject
    {
        /// <summary>
        /// Versions starts empty so it is never null on a new model; ActiveVersion stays null.
        /// </summary>
        public Model()
        {
            Versions = new List<ModelVersion>();
        }

        /// <summary>
        /// The id of the Model
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        [XmlAttribute]
        public virtual int ModelId { get; set; }

        /// <summary>
        /// The user-provided name of the Model
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        [XmlAttribute]
        public virtual string ModelName { get; set; }

        /// <summary>
        /// Gets or sets the date that the Model was created in the system
        /// </summary>
        [XmlAttribute]
        public virtual DateTime CreatedDate { get; set; }

        /// <summary>
        /// The user that registered the Model
        /// </summary>
        [XmlAttribute]
        public virtual string CreatedBy { get; set; }

        /// <summary>
        /// The user-provided description of this Model
        /// </summary>
        [XmlAttribute]
        public virtual string Description { get; set; }

        /// <summary>
        /// Gets or sets the datasource URL or URN
        /// </summary>
        [XmlAttribute]
        public virtual string Datasource { get; set; }

        /// <summary>
        /// The id of the project that owns the Model
        /// </summary>
        [XmlAttribute]
        public virtual int ProjectId { get; set; }

        /// <summary>
        /// The name of the project that owns the Model
        /// </summary>
        [XmlAttribute]
        public virtual string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the URN or URL of the source
        /// </summary>
        [XmlAttribute]
        public virtual string PublishSource { get; set; }

        /// <summary>
        /// Excluded from XML output; JSON still includes it.
        /// </summary>
        [XmlIgnore]
        public virtual string DatasourceTitle { get; set; }

        [XmlIgnore]
        public virtual bool HasVersions { get; set; }

        /// <summary>
        /// Gets or sets the active version.
        /// </summary>
        /// <value>The active version.</value>
        [XmlIgnore]
        public virtual ModelVersion ActiveVersion { get; set; }

        /// <summary>
        /// A list cannot be written as an XML attribute, so XmlSerializer fails when it builds a
        /// serializer for Model; keep this in mind before changing XML handling.
        /// </summary>
        [XmlAttribute]
        public virtual List<ModelVersion> Versions { get; set; }

        /// <summary>
        /// Gets the URN that was published to in the case where the Model was published with the SVF OSS api
        /// </summary>
        [XmlIgnore]
        public virtual string PublishedUrn { get; set; }

        /// <summary>
        /// Gets the URN that is present in the Assemble Hub
        /// </summary>
        [XmlIgnore]
        public virtual string LatestRemoteUrn { get; set; }

        /// <summary>
        /// Gets the lineage urn that will be used in the model versioning API to request the tip version
        /// </summary>
        /// <value>The lineage urn.</value>
        [XmlIgnore]
        public virtual string LineageUrn { get; set; }
    }

    public class ModelsDataRequest
    {
        public ModelsDataRequest()
        {
        }

    }

    public class ModelsTreeRequest
    {
        public ModelsTreeRequest()
        {
        }

        /// <summary>
        /// Version ids whose tree is requested; null is not guarded here.
        /// </summary>
        public List<int> ModelVersionIds { get; set; }

    }

    /// <summary>
    /// Tree node for the model browser; Children starts empty, so a leaf has an empty list instead
    /// of null.
    /// </summary>
    public class ModelTreeNode
    {
        public string Name { get; set; }

        /// <summary>
        /// Virtual so derived types can compute the count instead of storing it.
        /// </summary>
        public virtual int TotalCount { get; set; }

        public string Key { get; set; }

        public bool Expand { get; set; }

        public List<ModelTreeNode> Children { get; set; }

        public string NodeType { get; set; }

        public ModelTreeNode()
        {
            Children = new List<ModelTreeNode>();
        }
    }
}
