using System;
using System.Collections.Generic;
using Assemble.Public.Data.Grid;

namespace Assemble.Public.Data.Projects
{
    public class FederatedView
    {
        /// <summary>
        /// The three collections start empty so a new view can be filled without null checks;
        /// Grouping stays null.
        /// </summary>
        public FederatedView()
        {
            AdditionalColumns = new List<FederatedColumn>();
            SelectedModels = new List<FederatedViewSelectedModel>();
            AdditionalFilters = new List<SavedFilter>();
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the discipline identifier.
        /// </summary>
        /// <value>The discipline identifier.</value>
        public int DisciplineId { get; set; }

        public int ProjectId { get; set; }

        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets whether the entity is visible.
        /// </summary>
        /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Gets or sets whether the entity is read-only.
        /// </summary>
        /// <value><c>true</c> if this instance is read-only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// View was created with legacy parameters and needs review
        /// </summary>
        public bool IsLegacy { get; set; }

        /// <summary>
        /// Read-only and follows Grouping; null when no grouping is set.
        /// </summary>
        public int? TakeoffGroupingId
        {
            get => Grouping?.Id;
        }

        public FederatedGrouping Grouping { get; set; }

        public List<FederatedColumn> AdditionalColumns { get; set; }

        public List<SavedFilter> AdditionalFilters { get; set; }

        public List<FederatedViewSelectedModel> SelectedModels { get; set; }

        public RuleSet VisibilityRules { get; set; }

        public Guid? ThumbnailId { get; set; }

        public string ThumbnailData { get; set; }

        /// <summary>
        /// Kept as a raw integer; values are not checked here.
        /// </summary>
        public int SharingPolicy { get; set; }

        public string SharingSettings { get; set; }

        public bool Embedded { get; set; }

        public bool IsProjectApproved { get; set; }

        /// <summary>
        /// The serialized view state, colouring and viewpoints are opaque strings and are passed
        /// through unchanged.
        /// </summary>
        public string SerializedViewState { get; set; }
        public string SerializedColorization { get; set; }
        public string SerializedViewpoints { get; set; }
        public string Serialized2dViewpoints { get; set; }
    }

    public class FederatedGrouping
    {
        public FederatedGrouping()
        {
            Properties = new List<string>();
        }


        public int Id { get; set; }

        public string Name { get; set; }

        public List<string> Properties { get; set; }

        public virtual bool AllowEditing { get; set; }
    }

    /// <summary>
    /// One model selected on a view, pinned to a VersionId and carrying its own filters alongside
    /// the view-wide ones.
    /// </summary>
    public class FederatedViewSelectedModel
    {
        public FederatedViewSelectedModel()
        {
            ModelFilters = new List<SavedFilter>();
        }

        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the model identifier.
        /// </summary>
        /// <value>The model identifier.</value>
        public int ModelId { get; set; }

        /// <summary>
        /// The name of the model as recorded on the view selection
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Gets or sets the active version identifier.
        /// </summary>
        /// <value>The active version identifier.</value>
        public int ActiveVersionId { get; set; }

        /// <summary>
        /// Gets or sets the version identifier.
        /// </summary>
        /// <value>The version identifier.</value>
        public int VersionId { get; set; }

        public virtual Datasource Datasource { get; set; }

        public List<SavedFilter> ModelFilters { get; set; }
    }

    /// <summary>
    /// Every field is a string, so the operator, the value and their types are parsed by the
    /// consumer.
    /// </summary>
    public class SavedFilter
    {

        public virtual string Operator { get; set; }

        public virtual string Property { get; set; }

        public virtual string Value { get; set; }

        public virtual string PropertyType { get; set; }

        public virtual string OperatorType { get; set; }
    }
}
