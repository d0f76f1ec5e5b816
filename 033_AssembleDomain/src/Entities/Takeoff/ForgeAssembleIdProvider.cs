using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities.Takeoff;

/// <summary>
/// Ids are read from the objectid and TypeId columns and cast to bigint, so comparisons are
/// numeric.
/// </summary>
public class ForgeAssembleIdProvider : IUniqueIdProvider
{
    //All data are now kepts in ModelVersion{id}.Data table keyped with SourceId (bigint/external id for the object), no provider will be able to change it.
    public string Id(string alias = "D", int modelVersionId = 0)
    {
        // All SQL numeric values are now stored in BigInt columns, regardless of if it is Forge (longs) or 360 (ints).
        return $"CAST({alias}.objectid as {SqlType})";
    }

    public string TypeId(string alias = "D")
    {
        return $"CAST({alias}.TypeId as {SqlType})";
    }

    public string SqlType => "bigint";

    public bool IsString => false;

    public string GeometryId(string alias = "G", int modelVersionId = 0)
    {
        // Geometry ids are not available from this provider. Any call throws.
        throw new NotSupportedException();
    }

    public string DataKey => "PK";
    public string TypeKey => "TypeId";
    public string GeometryForeignKey => "DataPK";
    public string InstanceColorsForeignKey => "DataPK";
    /// <summary>
    /// Ids pass through unchanged for every model version.
    /// </summary>
    public long TransformId(long incoming, int modelVersionId = 0) => incoming;

    public string InstanceColorsAdditionalJoin(int modelVersionId, string alias) =>
        $"inner join ModelVersion{modelVersionId}.Data D on D.SourceId = {alias}.SourceId";
}
