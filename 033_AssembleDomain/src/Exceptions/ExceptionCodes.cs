using System;

namespace Assemble.Domain.Exceptions
{
    /// <summary>
    /// Indicates a poorly-defined object within the specifed category.
    /// <para><seealso cref="Assemble.Common.Constants.WarningType"/></para>
    /// </summary>
    public enum DataTreeExceptionCode
    {
        /// <summary>
        /// Undefined is 0, so an unset code reads as Undefined rather than as a real cause.
        /// </summary>
        Undefined,
        /// <summary>
        /// The referenced <see cref="Assemble.Domain.Entities.DataTreeCode"/> within the takeoff
        /// is <b>not</b> the<br/>
        /// <see cref="Assemble.Domain.Entities.ModelVersion.DataTreeCode"/><br/>
        /// of the target model.
        /// </summary>
        ChangeProjectDataTree,
        /// <summary>
        /// Missing <see cref="Assemble.Domain.Entities.DataTreeCode.Id"/> being assigned to
        /// <see cref="Assemble.Domain.Entities.DataTreeCode.ParentId"/>. <b>Cannot</b> assign sentinel value,
        /// e.g. <c>0</c>, since that value is allocated to
        /// <see cref="Assemble.Domain.Entities.DataTreeCode.Id"/>.
        /// </summary>
        ParentNotFound,
        /// <summary>
        /// Recusion detected in data tree.
        /// </summary>
        Recursion,
        /// <summary>
        /// An existing name is being updated to an existing, non-duplicated value.
        /// </summary>
        DataTreeCodeNameConflict,
        /// <summary>
        /// Use this token as the <see cref="Exception.Message"/>.
        /// </summary>
        DuplicateDataTreeName,
        /// <summary>
        /// Cannot perform disparate semantic operations of updating <b>and</b> deleting.<br/>
        /// Must have <b>all</b> updates with <b>defined</b> <see cref="Assemble.Domain.Entities.DataTreeCode.Id"/>
        /// <b>OR</b> <b>undefined</b> <see cref="Assemble.Domain.Entities.DataTreeCode.Id"/>s.<br/>
        /// In practice, one can delete w/o any updates.
        /// </summary>
        InconsistentDeleteDataTreeCodes,
        /// <summary>
        /// ie data tree code column/attribute
        /// </summary>
        InsertionOfDuplicatesIntoTreeCodeColumn,
        /// <summary>
        /// Desired <see cref="Assemble.Domain.Entities.DataTreeCode.ParentId"/> matches
        /// <see cref="Assemble.Domain.Entities.DataTreeCode.Id"/> value.
        /// <para>Use this token as the <see cref="Exception.Message"/>.</para>
        /// </summary>
        SelfParent,
        /// <summary>
        /// Implicit value 9. Appending new codes after this one keeps the numbers of the earlier
        /// members unchanged.
        /// </summary>
        StringTruncationError,
        DuplicateName,
        ParentIsSelf,
        NotSameHierarchy,
        RecursionDetected,
        DuplicateCodeName,
        StringPropertyMaxSizeViolation
    }

    /// <summary>
    /// Cause for failed insert/update.
    /// <para><seealso cref="Assemble.Common.Constants.WarningType"/></para>
    /// </summary>
    public enum BucketObjectExceptionCode
    {
        /// <summary>
        /// Undefined is 0; BucketObjectSourceIdConflict is 1 and DuplicatedContent is 2.
        /// </summary>
        Undefined,
        /// <summary>
        /// <para>If <see cref="Assemble.Domain.Entities.BucketObjectPhysicalType.ModelVersionCategory"/> IS
        /// an <see cref="Assemble.Domain.Entities.AssembleObject"/>
        /// (i.e. <see cref="Assemble.Domain.Entities.AssembleObject.ModelCategoryId"/>
        /// is null, this means an item code), all 
        ///  <c>SourceIds</c> <b>must</b> be unique across <i>all</i> categories.</para>
        /// <list type="bullet">
        /// <item>Each generated assemble property per category must be unique across all categories</item>
        /// <item>Each source id in a given category must be unique to that category</item>
        /// </list>
        /// <para>If <see cref="Assemble.Domain.Entities.BucketObjectPhysicalType.ModelVersionCategory"/>
        /// <b>ISN'T</b> an <see cref="Assemble.Domain.Entities.AssembleObject"/> (i.e.
        /// <see cref="Assemble.Domain.Entities.ModelCategory.Code"/>
        /// is <b>not</b> null, this means a custom code), then SourceIds are <b>not</b> required to be unique across
        ///  the <i>whole</i> project, only within the particular category, so the uniqueness constraint is
        ///  conditional.</para>
        /// </summary>
        BucketObjectSourceIdConflict,
        /// <summary>
        /// <para>If <see cref="Assemble.Domain.Entities.BucketObjectPhysicalType.ModelVersionCategory"/> IS
        /// an <see cref="Assemble.Domain.Entities.AssembleObject"/> (i.e. <see cref="Assemble.Domain.Entities.AssembleObject.ModelCategoryId"/>
        /// is null, this means an item code),<br/> all <c>SourceIds</c> <b>must</b> be unique across <i>all</i> 
        /// categories.
        /// </para>
        /// <list type="bullet">
        /// <item>The various persistent identity codes are required to be unique across <b>all</b> items and each 
        ///  category that is not an item.</item>
        /// </list>
        /// <para>
        /// If <see cref="Assemble.Domain.Entities.BucketObjectPhysicalType.ModelVersionCategory"/> <b>ISN'T</b> an
        /// <see cref="Assemble.Domain.Entities.AssembleObject"/> (i.e. <see cref="Assemble.Domain.Entities.ModelCategory.Code"/>
        /// is <b>not</b> null, this means a custom code), then these codes are <b>not</b> required to be unique across the
        /// <i>whole</i> project, only within the particular category, so the uniqueness constraint is conditional.
        /// </para>
        /// </summary>
        DuplicatedContent,
        SourceIdExists,
        ObjectWithSourceIdAlreadyExists,
        UniquePropertyInsertionViolation
    }

    /// <summary>
    /// Cause for failed insert/update.
    /// <para><seealso cref="Assemble.Common.Constants.WarningType"/></para>
    /// </summary>
    public enum ModelVersionExceptionCode
    {
        /// <summary>
        /// GUID needs to be unique across all
        /// objects within a model version.
        /// </summary>
        GuidUniquenessViolation
    }

    /// <summary>
    /// <para><seealso cref="Assemble.Common.Constants.WarningType"/></para>
    /// </summary>
    public enum ModelVersionPropertyExceptionCode
    {
        /// <summary>
        /// Undefined is 0, so an unset property code never reads as a real cause.
        /// </summary>
        Undefined,
        /// <summary>
        /// All values must be non-null, cannot silently
        /// ignore and let update proceed, must raise
        /// except to terminate update.
        /// </summary>
        NullValue,
        /// <summary>
        /// Symptom that no
        /// <see cref="Assemble.Domain.BusinessObjects.SettingsForIndexing"/>
        /// has been configured in order to perform the desired operation.
        /// </summary>
        PropertyNotFound,
        /// <summary>
        /// Symptom that a conflicting
        /// <see cref="Assemble.Domain.BusinessObjects.SettingsForIndexing"/>
        /// has been configured.
        /// </summary>
        AddPropertyNotPossible,
        /// <summary>
        /// Implicit values 4 and 5; the documented codes that follow run from 6 to 10.
        /// </summary>
        DataTypeNotFound,
        UpdateBlocked,
        /// <summary>
        /// Indicates property name conflict during creation of a model version, update via either
        /// automapper or web application and not normal update of properties due to the update
        /// of tree codes.
        /// </summary>
        DuplicatedProperty,
        /// <summary>
        /// Unique <see cref="Assemble.Domain.Entities.Enumeration.Id"/> required
        /// per <see cref="Assemble.Domain.BusinessObjects.Categorization.Enumeration"/>.
        /// </summary>
        EnumValueUsed,
        /// <summary>
        /// As of 4.6.2022, once a property has been defined, its type cannot be changed.
        /// </summary>
        UpdateDataType,
        /// <summary>
        /// Assemble policy prevents defining a unique property
        /// whose type is incompatible with unique.
        /// <para>See constants below such as
        /// <see cref="Assemble.Domain.Entities.ColumnDefinitionType.Virtual"/>
        /// .</para>
        /// </summary>
        UniqueNotAllowed,
        /// <summary>
        /// Caused by attempt to add or alter a
        /// unique property, as is not permissible by SQL constraints.
        /// </summary>
        UniqueDuplication,
        /// <summary>
        /// Implicit values 11 and 12. Appending after MaxObjectSize keeps every earlier number
        /// unchanged.
        /// </summary>
        MaxPropertyCount,
        MaxObjectSize,
        InvalidUniqueProperty
    }

    /// <summary>
    /// <para><seealso cref="Assemble.Common.Constants.WarningType"/></para>
    /// </summary>
    public enum TreeCodeColumnExceptionCode
    {
        /// <summary>
        /// This enum has no Undefined member, so an unset code reads as NoColumnsProvided (0).
        /// DataTreeCodeNonExistent is 1.
        /// </summary>
        NoColumnsProvided, DataTreeCodeNonExistent,
        /// <summary>
        /// These take the implicit values 2 to 5 in the order written.
        /// </summary>
        ColumnsNonExistent, ColumnsAlreadyExistentOrInherited, ColumnsAlreadyAssociatedToChildren, ColumnsNotAssociated,
        /// <summary>
        /// Implicit value 6; new codes go after it to keep the existing numbers.
        /// </summary>
        ColumnsAssociatedByInheritance,
        CommonException,
        NotFoundException
    }
}
