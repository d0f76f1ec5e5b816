/*
 * Reads BinaryResource rows by filtering on values inside their XML Metadata column, using SQL
 * Server's xml value() method on the first ProjectId, ModelId or ModelVersionId element,
 * optionally narrowed by Type. Each public finder passes its SQL and an anonymous parameter object
 * to the private Query or QueryAsync helper. The helper runs the SQL through Dapper as untyped
 * rows and maps each row with ConvertToBinaryResource, which parses the Metadata text into an
 * XmlDocument.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Dapper;
using MicroOrm.Dapper.Repositories;
using System.Data;
using System.Xml;

namespace Assemble.Data.Repositories;

public class BinaryResourceRepository : DapperRepository<BinaryResource>, IBinaryResourceRepository
{
    public BinaryResourceRepository(IDbConnection connection) : base(connection)
    {
    }

    public List<BinaryResource> GetByProject(int projectId)
    {
        // The path takes the first ProjectId under the root Metadata element; a row without one
        // yields NULL, which never equals the parameter, so that row is left out.
        return Query("SELECT * FROM BinaryResource WHERE Metadata.value('(/Metadata/ProjectId)[1]', 'int') = @projectId", new
        {
            projectId
        });
    }

    public List<BinaryResource> GetByModel(int modelId)
    {
        return Query("SELECT * FROM BinaryResource WHERE Metadata.value('(/Metadata/ModelId)[1]', 'int') = @modelId", new
        {
            modelId
        });
    }

    public List<BinaryResource> GetByModelVersion(int modelVersionId)
    {
        return Query("SELECT * FROM BinaryResource WHERE Metadata.value('(/Metadata/ModelVersionId)[1]', 'int') = @modelVersionId", new
        {
            modelVersionId
        });
    }

    /// <summary>
    /// Same filter as the single-argument overload, but both Type and ModelVersionId must match.
    /// </summary>
    public List<BinaryResource> GetByModelVersion(int modelVersionId, string type)
    {
        return Query("SELECT * FROM BinaryResource WHERE Type = @type AND  Metadata.value('(/Metadata/ModelVersionId)[1]', 'int') = @modelVersionId", new
        {
            type,
            modelVersionId
        });
    }

    public async Task<List<BinaryResource>> GetByModelVersionAsync(int modelVersionId, string type)
    {
        var r = await QueryAsync("SELECT * FROM BinaryResource WHERE Type = @type AND  Metadata.value('(/Metadata/ModelVersionId)[1]', 'int') = @modelVersionId", new
        {
            type,
            modelVersionId
        });

        return r;
    }

    private List<BinaryResource> Query(string sql, object parameters)
    {
        // Untyped Query gives dynamic rows, so Metadata arrives as text and can be parsed before
        // the entity is built; ToList materializes every row before returning.
        return Connection.Query(sql, parameters).Select(ConvertToBinaryResource).ToList();
    }
    private async Task<List<BinaryResource>> QueryAsync(string sql, object parameters)
    {
        var r = await Connection.QueryAsync(sql, parameters);

        return r.Select(ConvertToBinaryResource).ToList();
    }

    private BinaryResource ConvertToBinaryResource(dynamic record)
    {
        var md = new XmlDocument();
        // Malformed XML in any row makes LoadXml throw, which ends the whole query call rather
        // than skipping that row.
        md.LoadXml(record.Metadata);

        return new BinaryResource
        {
            Id = record.Id,
            ByteCount = record.ByteCount,
            Container = record.Container,
            Path = record.Path,
            Type = record.Type,
            Metadata = md
        };
    }


}
