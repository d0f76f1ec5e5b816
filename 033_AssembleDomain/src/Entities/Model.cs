/*
 * Describes a model that belongs to a project and holds its list of versions, serialized through
 * data contract attributes. Most derived members read from ModelVersions. Completed versions are
 * filtered by the ModelVersion.Completed status string, the latest and previous versions are
 * picked from that filtered set by CreatedDate, and the active version is looked up by
 * ActiveVersionId. Members marked IgnoreUpdate are left out of repository updates.
 */
using Assemble.Domain.Core;
using Assemble.Public.Publish;
using MicroOrm.Dapper.Repositories.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    [DataContract]
    [KnownType(typeof(ModelVersion))]
    public class Model : EntityObject, IAssembleModel
    {
        public Model() { }

        /// <summary>
        /// Reads through Project, so Project must be set before this is read.
        /// </summary>
        public virtual int ProjectId => Project.Id;

        [DataMember]
        public virtual Project Project { get; set; }

        [DataMember]
        public virtual DateTime CreatedDate { get; set; }

        [DataMember]
        public virtual string CreatedBy { get; set; }

        [DataMember]
        public virtual string Name { get; set; }

        [DataMember]
        public virtual string Description { get; set; }

        [DataMember]
        public virtual Datasource Datasource { get; set; }

        [IgnoreUpdate]
        public virtual string SchemaName => $"Model{Id}";

        [DataMember]
        public virtual Guid Guid { get; set; }

        [DataMember]
        public virtual Publishsource PublishSource { get; set; }

        public virtual bool IsCloudPublished => PublishSource == Publishsource.Cloud;

        private List<string> _modelVersionNames;
        public virtual List<string> ModelVersionNames
        {
            // Built from the names in ModelVersions on first read and then cached, so versions
            // added later do not appear until the list is set again.
            get => _modelVersionNames ?? (_modelVersionNames = ModelVersions.Select(x => x.Name).ToList());
            set => _modelVersionNames = value;
        }

        /// <summary>
        /// A null ModelVersions is treated as empty, and only versions whose PublishStatus equals
        /// "Completed" exactly are kept.
        /// </summary>
        public virtual IEnumerable<ModelVersion> CompletedModelVersions => (ModelVersions ?? Enumerable.Empty<ModelVersion>()).Where(modelVersion => modelVersion.PublishStatus == ModelVersion.Completed);

        public virtual IEnumerable<TakeoffView> Views { get; set; }

        public virtual int? ActiveVersionId { get; set; }

        [DataMember]
        public virtual ModelVersion ActiveVersion
        {
            // Returns null when no id is set or no version matches it; SingleOrDefault throws if
            // two versions share the id. Assigning null clears ActiveVersionId.
            get => !ActiveVersionId.HasValue ? null : ModelVersions.SingleOrDefault(mv => mv.Id == ActiveVersionId);

            set => ActiveVersionId = value?.Id;
        }

        public virtual ModelVersion LatestVersion => CompletedModelVersions.OrderByDescending(x => x.CreatedDate).FirstOrDefault();
        /// <summary>
        /// Looks only at completed versions with a smaller Id than currentVersion and returns the
        /// newest of them by CreatedDate, or null if there are none. currentVersion must not be
        /// null.
        /// </summary>
        public virtual ModelVersion GetPreviousModelVersion(ModelVersion currentVersion) => CompletedModelVersions.Where(x => x.Id < currentVersion.Id).OrderByDescending(x => x.CreatedDate).FirstOrDefault();

        [DataMember]
        public virtual IList<ModelVersion> ModelVersions { get; set; } = new List<ModelVersion>();

        [IgnoreUpdate]
        public virtual bool HasVersions { get; set; }

        [IgnoreUpdate]
        public virtual bool HasSourceColumnCatalog { get; set; }

        [IgnoreUpdate]
        public virtual string PublishedUrn { get; set; }

        [IgnoreUpdate]
        public virtual string LatestRemoteUrn { get; set; }

        [IgnoreUpdate]
        public virtual string LineageUrn { get; set; }
    }
}
