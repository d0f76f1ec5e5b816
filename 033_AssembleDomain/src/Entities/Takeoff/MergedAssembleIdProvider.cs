/*
 * Supplies SQL fragments and key column names for merged models, whose ids are bigint PK columns.
 * When a model version id above zero is given, Id and GeometryId put the version number's digits
 * in front of the key as text and cast the result to bigint. TransformId reverses this by removing
 * that many leading digits.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using System;
    using System.Linq;

    using Assemble.Domain.Interfaces;

    public class MergedAssembleIdProvider : IUniqueIdProvider
    {
        public virtual string Id(string alias = "D", int modelVersionId = 0)
        {
            if (modelVersionId > 0)
            {
                // Example: version 12 and PK 345 give the text '12' + '345', which is cast to
                // 12345.
                return $"CAST('{modelVersionId}' + CAST({alias}.PK as varchar(200)) as {SqlType})";
            }

            return $"CAST({alias}.PK as {SqlType})";
        }

        public string TypeId(string alias = "D")
        {
            return $"CAST({alias}.TypePK as {SqlType})";
        }

        public virtual string GeometryId(string alias = "G", int modelVersionId = 0)
        {
            if (modelVersionId > 0)
            {
                return $"CAST('{modelVersionId}' + CAST({alias}.DataPK as varchar(200)) as {SqlType})";
            }

            return $"CAST({alias}.DataPK as {SqlType})";
        }

        public string SqlType => "bigint";

        public bool IsString => false;

        public string DataKey => "PK";

        public string TypeKey => "TypePK";

        public string GeometryForeignKey => "DataPK";

        public string InstanceColorsForeignKey => "DataPK";

        public virtual long TransformId(long incoming, int modelVersionId = 0)
        {
            if (modelVersionId > 0)
            {
                var charList = incoming.ToString().ToCharArray().ToList();
                var versionChars = modelVersionId.ToString().ToCharArray();
                // Example: incoming 12345 with version 12 removes two characters and returns 345.
                // With version 0 or below the value is returned unchanged.
                charList.RemoveRange(0, versionChars.Length);
                return Convert.ToInt64(new string(charList.ToArray()));
            }

            return incoming;
        }

        public string InstanceColorsAdditionalJoin(int modelVersionId, string alias)
        {
            // The join matches the version's Data table on both source id and source document id.
            return $"inner join ModelVersion{modelVersionId}.Data D on D.SourceId = {alias}.SourceId and D.SourceDocumentId = {alias}.SourceDocumentId";
        }
    }
}
