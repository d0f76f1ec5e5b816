/*
 * Supplies SQL text fragments and key names that identify records by their SourceId and TypeId
 * columns, cast to bigint. The model version number is ignored except when building the instance
 * colors join.
 */
using Assemble.Domain.Interfaces;
using Assemble.Hub.Dto.Models;

namespace Assemble.Domain.Entities.Takeoff
{
    public class DefaultAssembleIdProvider : IUniqueIdProvider
    {
        /// <summary>
        /// Alias "X" gives "CAST(X.SourceId as bigint)".
        /// </summary>
        public string Id(string alias = "D", int modelVersionId = 0) => $@"CAST({alias}.SourceId as {SqlType})";
        public string TypeId(string alias = "D") => $@"CAST({alias}.TypeId as {SqlType})";
        public string GeometryId(string alias = "G", int modelVersionId = 0) => $@"CAST({alias}.SourceId as {SqlType})";

        public string SqlType => @"bigint";
        public bool IsString => false;
        public string DataKey => @"SourceId";
        public string TypeKey => @"TypeId";
        public string GeometryForeignKey => @"SourceId";
        public string InstanceColorsForeignKey => @"SourceId";
        /// <summary>
        /// Ids pass through unchanged, whatever the model version.
        /// </summary>
        public long TransformId(long incoming, int modelVersionId = 0) => incoming;

        /// <summary>
        /// Version 7 and alias "C" give "inner join ModelVersion7.Data D on D.SourceId =
        /// C.SourceId".
        /// </summary>
        public string InstanceColorsAdditionalJoin(int modelVersionId, string alias) => @$"inner join ModelVersion{modelVersionId}.Data D on D.SourceId = {alias}.SourceId";
    }
}
