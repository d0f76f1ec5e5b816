using Assemble.Domain.BusinessObjects;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Requirments for a node in TreeView
    /// </summary>
    public interface ITreeNodeGetInfo
    {
        /// <summary>
        /// Name of the Takeoff
        /// </summary>
        string AssembleName { get; }

        /// <summary>
        /// Type of the object: Group/Item/Level/Detail/ObjectTypeCode
        /// </summary>
        TakeoffType TakeoffType { get; }

        /// <summary>
        /// Id used by the Assemble Database
        /// </summary>
        object Id { get; set; }

        /// <summary>
        /// Assemble object version id
        /// </summary>
        int? VersionId { get; }

        /// <summary>
        /// Category name for this object
        /// </summary>
        string CategoryName { get; }

    }
}
