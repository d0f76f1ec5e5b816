/*
 * Extends the Dapper repository for project units with per-project lookup, per-project delete, and
 * default metric unit seeding.
 */
using System.Collections.Generic;

using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Interfaces;

public interface IProjectUnitRepository : IDapperRepository<ProjectUnit>
{
	IEnumerable<ProjectUnit> FindAllForProject(int projectId);
	List<Unit> GetDefaultMetricProjectUnits();
	void InsertDefaultMetricProjectUnits(int projectId);
	void DeleteAll(int projectId);
}
