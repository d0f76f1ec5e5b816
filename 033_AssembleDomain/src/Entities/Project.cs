/*
 * Describes a project with its models, units, users, roles and activities, serialized as a data
 * contract. Models and ProjectUnits can be loaded on demand: their getters fill the backing field
 * from a Lazy value, so a loader can set LazyModels or LazyProjectUnits instead of the lists.
 * ModelCount falls back to a stored count when no models are loaded, and the user publish
 * alignment is carried as JSON through SerializedUserAlignment.
 */
using Assemble.Domain.Core;
using Assemble.Public.Publish;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// IsReference makes the serializer write each object once and refer back to it afterwards,
    /// which allows shared or cyclic references to be serialized.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(Attachment))]
    [KnownType(typeof(User))]
    [KnownType(typeof(UserRole))]
    [KnownType(typeof(Role))]
    [KnownType(typeof(ProjectUnit))]
    [KnownType(typeof(Unit))]
    public class Project : EntityObject, IAssembleProject
    {
        public Project()
        {
            AuthorizedUsers = new List<User>();
            // This list starts empty, and Models treats an empty list as unset, so a LazyModels
            // value assigned later is still used.
            Models = new List<Model>();
            // Default that is overridden on a per-project basis
            IsApproved = true;
        }

        [NotMapped]
        public virtual string WebRootUrl { get; set; }

        [DataMember]
        public virtual string Name { get; set; }

        [DataMember]
        public virtual string Description { get; set; }

        [DataMember]
        public virtual string JobCode { get; set; }

        [DataMember]
        public virtual Guid? ImageAttachmentId { get; set; }

        [DataMember]
        public virtual string CardColorCode { get; set; }

        [DataMember]
        public virtual bool IsArchived { get; set; }

        [DataMember]
        public virtual bool IsSample { get; set; }

        [DataMember]
        public virtual DateTime? AssemblyCodeLastUpdatedOn { get; set; }

        [DataMember]
        public virtual int? AssemblyCodeLastUpdatedBy { get; set; }

        [DataMember]
        public virtual bool IsValidation { get; set; }

        [DataMember]
        public virtual bool IsApproved { get; set; }

        [DataMember]
        [NotMapped]
        public virtual int ModelCount
        {
            // Counts the loaded models when there are any; otherwise returns the stored count, for
            // example 12 set from a query with no models loaded. It reads the field directly, so
            // reading it never triggers the lazy load.
            get => (_models == null || !_models.Any()) ? _modelCount : _models.Count();
            set => _modelCount = value;
        }

        [DataMember]
        [NotMapped]
        public virtual int ViewCount { get; set; }

        [DataMember]
        [NotMapped]
        public virtual DateTime? LastActivityTime { get; set; }

        public virtual IEnumerable<PrioritizedQuantity> PrioritizedQuantities { get; protected set; }

        public virtual IList<Activity> Activities { get; set; }

        private IList<Model> _models;
        public virtual IList<Model> Models
        {
            get
            {
                // Both null and empty count as unset, so the lazy list replaces the constructor's
                // empty list. Once a non-empty list is loaded it is kept; if the lazy list is
                // empty, this check passes again on later reads.
                if (_models == null || !_models.Any())
                {
                    if (LazyModels != null)
                        _models = LazyModels.Value;
                }
                return _models;
            }
            set => _models = value;
        }

        private IList<ProjectUnit> _projectUnits;
        public virtual IList<ProjectUnit> ProjectUnits
        {
            get
            {
                // Unlike Models, only a null field triggers the lazy load, so an empty list that
                // has been assigned is kept as it is.
                if (_projectUnits == null && LazyProjectUnits != null)
                {
                    _projectUnits = LazyProjectUnits.Value;
                }
                return _projectUnits;
            }
            set => _projectUnits = value;
        }

        public virtual Lazy<IList<ProjectUnit>> LazyProjectUnits { get; set; }

        public virtual Lazy<IList<Model>> LazyModels { get; set; }

        [DataMember]
        public virtual IList<User> AuthorizedUsers { get; set; }

        public virtual IList<UserRole> Roles { get; set; }

        [NotMapped]
        public virtual DimensionUnitTypes UnitType { get; set; }

        [DataMember]
        public virtual string SerializedUserAlignment
        {
            // A null alignment gives null text, and blank or whitespace text gives a null
            // alignment.
            get => UserPublishAlignment != null ? JsonConvert.SerializeObject(UserPublishAlignment) : null;
            set => UserPublishAlignment = string.IsNullOrWhiteSpace(value) ? null : JsonConvert.DeserializeObject<Alignment>(value);
        }

        public virtual Alignment UserPublishAlignment { get; set; }

        [NotMapped]
        public virtual string ReferencedBIM360ProjectData { get; set; }

        #region Backing Fields

        /// <summary>
        /// Used by ModelCount only when no models are loaded.
        /// </summary>
        private int _modelCount;
        #endregion
    }

    /// <summary>
    /// Ties a named quantity to a project; Project can be assigned only from this type or its
    /// subclasses.
    /// </summary>
    public class PrioritizedQuantity
    {
        public virtual int Id { get; set; }
        public virtual Project Project { get; protected set; }

        public virtual string Name { get; set; }
    }
}
