/*
 * Maintains the ProjectUnit link rows between a project and its units. One list of metric unit
 * names drives both the bulk insert of default units and the lookup of those units. Project links
 * can be removed in bulk, or read back with their Project row attached.
 */
using System.Data;
using Assemble.Data.Interfaces;
using Dapper;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories;

public class ProjectUnitRepository : DapperRepository<ProjectUnit>, IProjectUnitRepository
{
    private readonly IUnitRepository _unitRepository;
    /// <summary>
    /// This field shares the UnitRepository list. Insert and lookup therefore always use the same
    /// names.
    /// </summary>
    public readonly List<string> DefaultMetricProjectUnits = UnitRepository.MetricUnitsList;

    public ProjectUnitRepository(IDbConnection connection, IUnitRepository unitRepository) : base(connection)
    {
        _unitRepository = unitRepository;
    }

    public void InsertDefaultMetricProjectUnits(int projectId)
    {
        // With no column list, the selected ProjectId and UnitId fill the table's columns by
        // position. The statement does not check for existing rows, and names absent from Unit
        // insert nothing.
        string sql = @"
                INSERT INTO dbo.ProjectUnit
                SELECT 
	                @projectId as ProjectId
	                ,Id as UnitId
                FROM Unit u
                WHERE u.Name in @DefaultMetricProjectUnits";
        Connection.Execute(sql, new { projectId, DefaultMetricProjectUnits });
    }

    public void DeleteAll(int projectId)
    {
        string sql = "delete from dbo.ProjectUnit where ProjectId = @projectId";
        Connection.Execute(sql, new { projectId });
    }

    public IEnumerable<ProjectUnit> FindAllForProject(int projectId)
    {
        // The alias P refers to the joined Project in FindAll.
        return FindAll("WHERE P.Id = @projectId", new { projectId });
    }

    public List<Unit> GetDefaultMetricProjectUnits()
    {
        return _unitRepository.FindAllWhereIn(DefaultMetricProjectUnits).ToList();
    }

    private IEnumerable<ProjectUnit> FindAll(string whereClause, object sqlParams)
    {
        // The whereClause is appended verbatim, so callers pass fixed SQL and supply values as
        // parameters.
        string query = "SELECT PU.*, P.* FROM dbo.ProjectUnit PU INNER JOIN dbo.Project P ON P.Id = PU.ProjectId " + whereClause;

        return Connection.Query<ProjectUnit, Project, ProjectUnit>(query, (pu, p) =>
        {
            pu.Project = p;
            return pu;
        }, sqlParams);
    }
}
