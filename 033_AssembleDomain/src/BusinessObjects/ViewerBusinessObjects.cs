/*
 * Models federated views that combine several models. Each view has extra columns, filters,
 * grouping, sharing and colorization settings, and per-model selections. Several of these have a
 * string "Serialized" twin that converts to and from JSON with Newtonsoft, so the object graph can
 * be stored as text. Columns read from older JSON may lack a type; the SetType extension later
 * fills it in from a column catalog.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects
{
    public class Discipline
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsSelectable { get; set; }
    }

    public class EstimateAudit
    {
        public int Id { get; set; }
        public string EstimatedBy { get; set; }
        public DateTime EstimatedOn { get; set; }
        public int VersionId { get; set; }
        public string VersionName { get; set; }
        public string ModelName { get; set; }
    }

    /// <summary>
    /// A column identified by property name plus a type that is "string" or "numeric". Equality and
    /// hashing use both, so the same name with different types counts as two columns.
    /// </summary>
    [Serializable]
    public class FederatedColumn
    {
        public FederatedColumn()
        { }

        public FederatedColumn(string id, string type)
        {
            Id = id;
            Type = type;
        }

        public FederatedColumn(PropertyMetadata property)
        {
            Id = property.PropertyName;
            SetType(property);
        }

        public string Id { get; set; }

        public string Type { get; set; }

        public override string ToString()
        {
            return Id.GetColumnId(Type);
        }

        /// <summary>
        /// A column with a null or other type matches no property.
        /// </summary>
        public bool Matches(PropertyMetadata property)
        {
            return Id == property.PropertyName &&
                   (Type == "string" && property.IsString || Type == "numeric" && !property.IsString);
        }

        public void SetType(PropertyMetadata property)
        {
            // A missing property falls back to "string".
            Type = property == null || property.IsString ? "string" : "numeric";
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((FederatedColumn)obj);
        }

        protected bool Equals(FederatedColumn col)
        {
            return string.Equals(Id, col.Id) && string.Equals(Type, col.Type);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes Id and Type with the multiply-by-397 and XOR pattern; a null part
                // contributes 0, consistent with Equals treating nulls as equal.
                return ((Id != null ? Id.GetHashCode() : 0) * 397) ^ (Type != null ? Type.GetHashCode() : 0);
            }
        }
    }

    public static class FederatedColumnExtensions
    {
        /// <summary>
        /// Only columns with a blank Type are changed. An Id missing from the catalog leaves
        /// property null, so the column becomes "string".
        /// </summary>
        public static void SetType(this IEnumerable<FederatedColumn> columns, IModelVersionColumnCatalog columnCatalog)
        {
            foreach (var col in columns.Where(ac => string.IsNullOrWhiteSpace(ac.Type)))
            {
                columnCatalog.MetadataDictionary.TryGetValue(col.Id, out var property);
                col.SetType(property);
            }
        }
    }

    public class FederatedFilterGroup
    {
        public FederatedFilterGroup()
        {
            // Versions is not initialized and stays null until assigned.
            GlobalFilters = new List<FilterRule>();
        }

        public List<FilterRule> GlobalFilters { get; set; }
        public List<VersionFilterGroup> Versions { get; set; }
    }

    public class VersionFilterGroup
    {
        public VersionFilterGroup()
        {
            VersionFilters = new List<FilterRule>();
        }

        public int VersionId { get; set; }

        public List<FilterRule> VersionFilters { get; set; }
    }

    public class ViewVersionFilterGroup : VersionFilterGroup
    {
        public int ViewId { get; set; }
    }

    public class FederatedGrouping
    {
        /// <summary>
        /// Joins property names into one stored string; a separator this unusual is unlikely to
        /// appear inside a name.
        /// </summary>
        private const string FieldListSeparator = "@_FieldSeparator_@";

        public FederatedGrouping()
        {
            Properties = new List<string>();
        }

        public int Id { get; set; }

        public virtual string Name { get; set; }

        public virtual bool AllowEditing { get; set; }

        public IEnumerable<string> Properties { get; set; }

        public string SerializedProperties
        {
            get => Properties.StringJoin(FieldListSeparator);
            // A null or whitespace value gives an empty list, and empty segments are dropped. So
            // "Level@_FieldSeparator_@Category" yields two properties, and a separator alone
            // yields none.
            set => Properties = !string.IsNullOrWhiteSpace(value)
                ? value.Split(new[] { FieldListSeparator }, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
        }
    }

    public class FederatedView
    {
        /// <summary>
        /// Collections and sharing settings start non-null; Grouping and Colorization stay null
        /// until set.
        /// </summary>
        public FederatedView()
        {
            AdditionalColumns = new List<FederatedColumn>();
            VisibilityRules = new RuleSet();
            AdditionalFilters = new List<FilterRule>();
            SelectedModels = new List<FederatedViewSelectedModel>();
            SharingSettings = new ComponentsVisible();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public bool IsVisible { get; set; }

        public bool IsReadOnly { get; set; }

        public int ProjectId { get; set; }

        public int DisciplineId { get; set; }

        public string ProjectName { get; set; }

        public bool IsLegacy { get; set; }

        public bool IsProjectApproved { get; set; }

        public FederatedGrouping Grouping { get; set; }

        public string SerializedVisibilityRules
        {
            get { return JsonConvert.SerializeObject(VisibilityRules); }
            set { VisibilityRules = JsonConvert.DeserializeObject<RuleSet>(value); }
        }

        public RuleSet VisibilityRules { get; set; }

        public string SerializedAdditionalFilters
        {
            get { return JsonConvert.SerializeObject(AdditionalFilters); }
            set { AdditionalFilters = JsonConvert.DeserializeObject<List<FilterRule>>(value); }
        }

        public List<FilterRule> AdditionalFilters { get; set; }

        public string SerializedAdditionalColumns
        {
            get { return JsonConvert.SerializeObject(AdditionalColumns); }
            set
            {
                IEnumerable<FederatedColumn> columns;

                // Newer JSON holds column objects and is detected by the text {"Id":. Older JSON
                // is a plain array of names, which become columns with a null Type for SetType to
                // fill later. For example, ["Area","TakeoffQuantity"] yields one Area column.
                if (value.Contains("{\"Id\":"))
                {
                    columns = JsonConvert.DeserializeObject<List<FederatedColumn>>(value);
                }
                else
                {
                    var legacyColumns = JsonConvert.DeserializeObject<List<string>>(value);
                    columns = legacyColumns.Select(columnName => new FederatedColumn
                    {
                        Id = columnName,
                    });
                }

                // Any "takeoffquantity" column is dropped in either format, matched without regard
                // to case. ToList materializes the lazy Select.
                AdditionalColumns =
                    columns.Where(column => !string.Equals("takeoffquantity", column.Id,
                        StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
        }

        public List<FederatedColumn> AdditionalColumns { get; set; }

        public List<FederatedViewSelectedModel> SelectedModels { get; set; }

        public Guid? ThumbnailId { get; set; }

        public string SerializedViewState { get; set; }

        public string SerializedViewpoints { get; set; }

        public string Serialized2dViewpoints { get; set; }

        public int SharingPolicy { get; set; }

        public string SerializedSharingSettings
        {
            get { return JsonConvert.SerializeObject(SharingSettings); }
            set
            {
                // A null value resets to default settings instead of leaving SharingSettings null.
                SharingSettings = value == null
                    ? new ComponentsVisible()
                    : JsonConvert.DeserializeObject<ComponentsVisible>(value);
            }
        }

        public ComponentsVisible SharingSettings { get; set; }

        public virtual ColorizationSettings Colorization { get; set; }

        public virtual string SerializedColorization
        {
            // No colorization serializes to null rather than the JSON text "null", and a blank
            // value reads back as no colorization.
            get => Colorization != null ? JsonConvert.SerializeObject(Colorization) : null;
            set => Colorization = string.IsNullOrWhiteSpace(value)
                ? null
                : JsonConvert.DeserializeObject<ColorizationSettings>(value);
        }

        public string SharingDescription
        {
            get
            {
                if (SharingSettings == null)
                {
                    return "none";
                }

                var isGridVisible = SharingSettings.Grid != null;
                var isViewerVisible = SharingSettings.Viewer != null;

                // Both viewer and grid give "Viewer and Inventory", and viewer alone gives "Viewer
                // Only". A grid without a viewer falls through to "none".
                return isViewerVisible & isGridVisible
                    ? "Viewer and Inventory"
                    : isViewerVisible
                        ? "Viewer Only"
                        : "none";
            }
        }

        /// <summary>
        /// A null Viewer or Grid means that component is not shared; SharingDescription relies on
        /// this.
        /// </summary>
        public class ComponentsVisible
        {
            public bool PropertiesPanel { get; set; }
            public bool VisibilityRules { get; set; }
            public bool ModelTree { get; set; }
            public bool Estimate { get; set; }
            public bool ImportExport { get; set; }
            public bool LayoutChooser { get; set; }
            public bool ViewSelector { get; set; }
            public bool ShareButton { get; set; }
            public bool SelectionBar { get; set; }
            public bool ShowChanges { get; set; }
            public bool AlignmentPanel { get; set; }
            public ViewerSettings Viewer { get; set; }
            public GridSettings Grid { get; set; }
        }

        public class ViewerSettings
        {
            public bool ColorOverrides { get; set; }
            public bool PopoutButton { get; set; }
            public bool GeneralShortcuts { get; set; }
        }

        public class GridSettings
        {
            public bool GridGrouping { get; set; }
            public bool GridColumns { get; set; }
        }

        public class ColorizationSettings
        {
            public bool ColorsEnabled { get; set; }

            public string ColorsPropertyId { get; set; }
        }
    }

    public class FederatedViewSelectedModel
    {
        public int Id { get; set; }
        public int FederatedViewId { get; set; }
        public int ModelId { get; set; }

        public string ModelName { get; set; }

        public virtual Datasource Datasource { get; set; }

        public int ActiveVersionId { get; set; }
        public int VersionId { get; set; }

        public string SerializedModelFilters
        {
            // ModelFilters has no initializer, so it is null until set. Null serializes to null,
            // and a null value deserializes to an empty list.
            get { return ModelFilters != null ? JsonConvert.SerializeObject(ModelFilters) : null; }
            set
            {
                ModelFilters = value == null
                    ? new List<FilterRule>()
                    : JsonConvert.DeserializeObject<List<FilterRule>>(value);
            }
        }

        public List<FilterRule> ModelFilters { get; set; }
    }
}
