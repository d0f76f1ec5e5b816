using System;

namespace Assemble.Domain.Interfaces
{
    /// <summary>
    /// Builds id column SQL; alias and modelVersionId choose the table prefix and version.
    /// </summary>
    public interface IUniqueIdProvider
    {
        string Id(string alias = "D", int modelVersionId = 0);
        string TypeId(string alias = "D");
        string SqlType { get; }
        /// <summary>
        /// True when ids are strings instead of numbers.
        /// </summary>
        bool IsString { get; }

        /// <summary>
        /// Id Column Name for geometry table
        /// </summary>
        string GeometryId(string alias = "G", int modelVersionId = 0);

        /// <summary>
        /// Datakey for Document and Geometry tables
        /// </summary>
        string DataKey { get; }

        /// <summary>
        /// Type Column Name for Types table
        /// </summary>
        string TypeKey { get; }

        [Obsolete]
        string GeometryForeignKey { get; }

        [Obsolete]
        string InstanceColorsForeignKey { get; }

        /// <summary>
        /// Maps an incoming id to the stored id for a model version.
        /// </summary>
        long TransformId(long incoming, int modelVersionId = 0);

        [Obsolete]
        string InstanceColorsAdditionalJoin(int modelVersionId, string alias);
    }
}
