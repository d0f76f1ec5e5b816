/*
 * Describes one published version of a model, with copies of its parent's project and model
 * fields, its publishing status and statistics, and its spatial data. SetModel copies identifiers
 * and names from a Model at the time of the call, so later edits to that model are not seen here.
 * Coordinates and the user alignment are stored as JSON text through paired string properties. The
 * instance count is parsed from the ModelStats XML on every read, and the id provider is chosen
 * from IsMerged each time it is read.
 */
using Assemble.Domain.Core;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.Serialization;
using System.Xml;

namespace Assemble.Domain.Entities
{
    [DataContract]
    public class ModelVersion : EntityObject
    {
        private const string SchemaNamePrefix = "ModelVersion";
        /// <summary>
        /// LatestVersion and GetPreviousModelVersion on Model compare PublishStatus against this
        /// exact text.
        /// </summary>
        public const string Completed = "Completed";

        public ModelVersion()
        {
            // DeltaTime starts at the local time of construction; the Model constructor also runs
            // this first through this().
            DeltaTime = DateTime.Now;
        }

        public ModelVersion(Model model) : this()
        {
            SetModel(model);
        }

        /// <summary>
        /// Both model and model.Project must be non-null, because ProjectId and ProjectName are
        /// read through Project.
        /// </summary>
        public void SetModel(Model model)
        {
            ProjectId = model.ProjectId;
            ProjectName = model.Project.Name;
            ModelId = model.Id;
            ModelName = model.Name;
            ModelActiveVersionId = model.ActiveVersionId;
            ModelDatasource = model.Datasource;
        }

        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public virtual int ModelId { get; set; }
        public string ModelName { get; set; }
        public int? ModelActiveVersionId { get; set; }
        public Datasource ModelDatasource { get; set; }

        /// <summary>
        /// Built from ModelId, so ModelId 7 gives "Model7"; this matches Model.SchemaName for the
        /// same model.
        /// </summary>
        public virtual string ModelSchemaName => $"Model{ModelId}";

        [DataMember]
        public virtual DateTime CreatedDate { get; set; }

        [DataMember]
        public virtual string CreatedBy { get; set; }

        [DataMember]
        public virtual string Name { get; set; }

        [DataMember]
        public virtual int VersionNumber { get; set; }

        [DataMember]
        public virtual string Comments { get; set; }

        [DataMember]
        public virtual Guid Guid { get; set; }

        [DataMember]
        public virtual string Source { get; set; }

        [DataMember]
        public virtual string SchemaName { get; set; }

        public virtual List<EnumCatalogItem> EnumCatalog { get; set; }

        [DataMember]
        public virtual bool IsMerged { get; set; }

        [DataMember]
        public virtual DateTime DeltaTime { get; set; }

        [DataMember]
        public virtual string PublishStatus { get; set; }

        [DataMember]
        public virtual string ModelStats { get; set; }

        /// <summary>
        /// Parses ModelStats as XML on every read and returns the integer text at
        /// stats/instances/totalCount. For example, a totalCount element holding 120 gives 120.
        /// Returns 0 when ModelStats is null or the node is absent. Malformed XML makes LoadXml
        /// throw, and non-integer text makes int.Parse throw.
        /// </summary>
        public virtual int InstanceCount
        {
            get
            {
                XmlNode node = null;
                if (ModelStats != null)
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(ModelStats);
                    node = xml.SelectSingleNode("stats/instances/totalCount");
                }

                if (node != null)
                {
                    return int.Parse(node.InnerText);
                }

                return 0;
            }
        }

        /// <summary>
        /// Computed from Id on each read, so Id 15 gives "ModelVersion15"; unlike the stored
        /// SchemaName, it always follows the current Id.
        /// </summary>
        public virtual string DefaultSchemaName => BuildSchemaName(Id);

        public static string BuildSchemaName(int modelVersionId)
        {
            return $"{SchemaNamePrefix}{modelVersionId}";
        }
        public override string ToString()
        {
            return $"ModelVersion Id:{Id} Name:{Name} Version:{VersionNumber}";
        }

        public virtual Guid? SheetMappingResourceId { get; set; }
        public virtual Guid? GeometryResourceId { get; set; }
        public virtual bool HasGeometry { get; set; }
        public virtual bool HasSourceColumnCatalog { get; set; }
        public virtual bool HasSourceColumnCatalogLookup { get; set; }
        public virtual IUniqueIdProvider UniqueIdProvider { get => DeduceIdentityProvider(); }

        /// <summary>
        /// Returns a new provider instance on every read: the merged provider when IsMerged is
        /// true, otherwise the default one.
        /// </summary>
        private IUniqueIdProvider DeduceIdentityProvider()
        {
            if (IsMerged) return new MergedAssembleIdProvider();
            else return new DefaultAssembleIdProvider();
        }

        public virtual string Data { get; set; }

        public virtual Coordinates Coordinates { get; set; }

        public virtual string SerializedCoordinates
        {
            // A null Coordinates becomes null text, and blank or whitespace text becomes a null
            // Coordinates, so an absent value round-trips as null.
            get => Coordinates != null ? JsonConvert.SerializeObject(Coordinates) : null;
            set => Coordinates = string.IsNullOrWhiteSpace(value) ? null : JsonConvert.DeserializeObject<Coordinates>(value);
        }

        public virtual string SerializedUserAlignment
        {
            // Same pattern as SerializedCoordinates: a null alignment gives null text, and blank
            // text gives a null alignment.
            get => UserAlignment != null ? JsonConvert.SerializeObject(UserAlignment) : null;
            set => UserAlignment = string.IsNullOrWhiteSpace(value) ? null : JsonConvert.DeserializeObject<Alignment>(value);
        }

        public virtual Alignment UserAlignment { get; set; }

        public virtual IModelVersionColumnCatalog ColumnCatalog { get; set; }

        public virtual ILightweightModelVersionColumnCatalog LightweightColumnCatalog { get; set; }

        public virtual int? AssemblyCodeMaxLevel { get; set; }

        public virtual IEnumerable<PropertyMetadata> ScopedMetadata { get; set; }
    }

    /// <summary>
    /// Holds an origin and a rotation as Vector3 values, and is carried as JSON through
    /// ModelVersion.SerializedCoordinates.
    /// </summary>
    public class Coordinates
    {
        public Vector3 Origin { get; set; }
        public Vector3 Rotation { get; set; }
    }
}
