using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Interfaces;
using Assemble.Public.Units;

namespace Assemble.Domain.Entities;

public class AssemblePropertyMetadata : PropertyMetadata
{
    public const string ExcelColumnNameSuffix = " (Assemble Property)";

    private readonly IProjectAssembleProperty _property;
    private readonly PersistenceDescriptorAttribute _descriptor;

    /// <summary>
    /// The persistence descriptor and units are read once at construction. Later changes to the
    /// property's units are not reflected.
    /// </summary>
    public AssemblePropertyMetadata(IProjectAssembleProperty property)
    {
        _property = property;
        _descriptor = ProjectAssembleProperty.GetPeristenceDescriptor(Property);
        Unit = property.Unit;
        SourceUnit = property.SourceUnit;
    }

    public IProjectAssembleProperty Property => _property;

    public int DisplayOrder => Property.DisplayOrder;

    public string DisplayGroup => Property.DisplayGroup;

    // The Column Name
    public override string PropertyName
    {
        // Setters here and below are no-ops. The values always come from the wrapped property, so
        // assigning them has no effect.
        get => Property.ColumnName; set { }
    }

    // The Column Name
    public override string ColumnName
    {
        get => Property.ColumnName; set { }
    }

    // The Data Type as it appears in the metadata file
    public override string DataType
    {
        get => Property.PersistenceDescriptor.MetadataPersistenceDataTypeName;
        set { }
    }

    /// The display name of the assemble property
    public override string Display
    {
        get => Property.Display;
        set { }
    }

    // The assigned Tree Id, if any
    public override int? DataTreeId
    {
        get => Property.DataTreeId; set { }
    }

    /// Is this property part of the assemble
    public override bool IsAssemble
    {
        // Always false, whatever the wrapped property holds.
        get => false; set { }
    }

    /// is this a custom property
    public override bool IsCustom
    {
        get => false; set { }
    }

    /// name of the table, the property is associated with
    public override string TableName
    {
        get => "Data";
        set { }
    }

    /// Id of the property, won't be shown in Excel, could be negative
    /// <Remarks>
    /// We can not share the same Id as that would clash with the user's assemble property (identified by id)
    /// The number added is arbitraty, take the biggest number of existing assemble properties & add 1 as a new minimum
    /// The ids are not used for updating of such properties, it's ment merely as a internal identification for the metadata
    /// </Remarks>
    public override int Id
    {
        // The offset keeps these ids apart from the user's property ids. For example, property 7
        // gives 1000007. Setting the id is ignored.
        get => Property.Id + 1000000; set { }
    }

    /// Source of the property
    public override PropertySource Source => Property.Source;

    /// excel Column display
    /// Row 1 of row of an Excel column
    public override string ExcelColumnDisplay => DisplayWithUnit + ExcelColumnNameSuffix;
}
