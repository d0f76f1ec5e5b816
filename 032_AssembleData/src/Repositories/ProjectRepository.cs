/*
 * Reads and writes projects and their related rows through Dapper, on top of a generic MicroOrm
 * repository for Project. Most operations come as a sync and async pair that share one SQL
 * constant and the same mapping lambda, so a change to one usually needs the same change in its
 * twin. Projects loaded through List or GetById get lazy unit and model lists; these run their own
 * query on first access, through GetUnits and GetModels, and GetModels delegates to the injected
 * model repository. Project deletes remove config settings, then models, then the project row in
 * one transaction. The unit type switch clears and refills ProjectUnit inside a TransactionScope
 * and then rereads the project.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Assemble.Data.Interfaces;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Projects;
using Dapper;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using Newtonsoft.Json;
using Assemble.Domain.Core;
using Category = Assemble.Domain.Entities.Category;
using Model = Assemble.Domain.Entities.Model;
using Project = Assemble.Domain.Entities.Project;
using ProjectConfigSetting = Assemble.Domain.Entities.ProjectConfigSetting;
using SharedViewsProject = Assemble.Domain.Entities.SharedViewsProject;

namespace Assemble.Data.Repositories
{
    #nullable disable
    
    /// <summary>
    /// Every query runs on the Connection held by the base repository. Insert and the plain Delete
    /// of the project row come from the base class, while GetById and GetByIdAsync are hidden with
    /// versions that add derived columns and lazy loaders.
    /// </summary>
    public class ProjectRepository : DapperRepository<Project>, IProjectRepository
    {
        /// <summary>
        /// Supplies model lists for projects and deletes a project's models as part of Delete,
        /// inside the same transaction.
        /// </summary>
        private readonly IModelRepository _modelRepository;
         /// <summary>
         /// Copies every global AssembleProperty row into the project's column catalog.
         /// SourceUnitId is the unit of the same dimension type whose Scale is 1 and Shift is 0, or
         /// NULL when the property has no unit. It must run before the group copy, whose step 3
         /// joins on this project's catalog rows.
         /// </summary>
         private const string CopyAssemblePropertiesIntoProjectSql = @"
            insert into AssemblePropertyColumnCatalog
                (Display, ColumnName, [Type], IsHidden, ProjectId, UnitId, SourceUnitId)
            select 
	            Display, ColumnName, [Type], IsHidden, @projectId as ProjectId, UnitId, case when UnitId IS NULL THEN NULL ELSE uForType.Id END as SourceUnitId
            from AssembleProperty
            left join Unit u on u.Id = UnitId
            left join Unit uForType on u.DimensionTypeId = uForType.DimensionTypeId and uForType.Scale = 1 and uForType.[Shift] = 0
        ";

        /// <summary>
        /// Step 1 copies each global group (ProjectId NULL) whose Display the project lacks, but
        /// the copy still points PreceedingGroupId at a global id. Step 2 repoints it: a global
        /// group 5 preceded by global group 3 "General" is copied as group 40, and 40 is then set
        /// to point at the project's own "General" group, or NULL if it has none. Step 2 relies on
        /// Display being unique within the project, because its subquery must return at most one
        /// id. Steps 3 and 4 rebuild property links and category links by matching Display and
        /// ColumnName. Without prior catalog rows, step 3 inserts nothing.
        /// </summary>
        private const string CopyAssemblePropertyGroupAndAssociationsIntoProjectSql = @"
            -- Step 1
            INSERT INTO AssemblePropertyGroup
            SELECT Display, @projectId, PreceedingGroupId
            FROM AssemblePropertyGroup
            WHERE Display NOT IN (SELECT Display FROM AssemblePropertyGroup WHERE ProjectId = @projectId)
	            AND ProjectId IS NULL
            
            -- Step 2
            ;WITH groups_cte (Id, PreceedingGroupId) as 
            (
	            SELECT pg1.Id, (SELECT Id FROM AssemblePropertyGroup WHERE Display = pg2.Display AND ProjectId = @projectId)
	            FROM AssemblePropertyGroup pg1
	            LEFT JOIN AssemblePropertyGroup pg2 on pg1.PreceedingGroupId = pg2.Id
	            WHERE pg1.ProjectId = @projectId
            )
            UPDATE AssemblePropertyGroup SET PreceedingGroupId = groups_cte.PreceedingGroupId
            FROM groups_cte
            WHERE groups_cte.Id = AssemblePropertyGroup.Id

            -- Step 3
            ;WITH assoc_cte (Display, ColumnName, DisplayOrder) as 
            (
	            select pg.Display, p.ColumnName, pga.DisplayOrder from AssemblePropertyGroup pg
	            INNER JOIN AssemblePropertyGroupAssociation pga on pg.Id = pga.PropertyGroupId
	            INNER JOIN AssembleProperty p on pga.PropertyId = p.Id
	            WHERE pg.ProjectId IS NULL
            )
            INSERT INTO AssemblePropertyGroupAssociation
            SELECT pg.Id, pcc.Id, assoc_cte.DisplayOrder FROM assoc_cte
            INNER JOIN AssemblePropertyGroup pg on assoc_cte.Display = pg.Display
            INNER JOIN AssemblePropertyColumnCatalog pcc on assoc_cte.ColumnName = pcc.ColumnName
            WHERE pg.ProjectId = @projectId and pcc.ProjectId = @projectId
            
            -- Step 4
            ;WITH globalgroups_cte (Id, Display) as 
            (
	            select pg.Id, pg.Display from AssemblePropertyGroup pg
	            WHERE pg.ProjectId IS NULL
            )
            INSERT INTO AssemblePropertyGroupCategory
            SELECT apg.Id, pgc.CategoryName
            FROM AssemblePropertyGroup apg
            INNER JOIN globalgroups_cte gg ON gg.Display = apg.Display
            INNER JOIN AssemblePropertyGroupCategory pgc ON gg.Id = pgc.PropertyGroupId
            WHERE apg.ProjectId = @projectId";

        /// <summary>
        /// Returns one row per unit of the project, with its DimensionType columns appended. It is
        /// read as dynamic rows by GetUnitsDictionary rather than by a multi-map.
        /// </summary>
        private const string ProjectUnits = @"
            select u.*, d.*
            from ProjectUnit pu
            inner join Unit as u  on u.Id = pu.UnitId		   
            inner join DimensionType as d on d.Id = u.DimensionTypeId
            where pu.ProjectId = @projectId
            order by u.DimensionTypeId";

        /// <summary>
        /// UnitType is 'Metric' when the project has any ProjectUnit row and 'Imperial' otherwise,
        /// which matches UpdateUnitType, the only place here that fills ProjectUnit.
        /// LastActivityTime is the newest ModelVersion DeltaTime. When that max is NULL it falls
        /// back to the newest model CreatedDate, and it stays NULL for a project with no models.
        /// </summary>
        private const string AllProjects = @"select p.*
            ,case when exists (select 1 from ProjectUnit where ProjectId = p.Id) then 'Metric' else 'Imperial' end as UnitType
			,(select count(*) from Model m where m.ProjectId = p.Id) as ModelCount
			,(select count(*) from FederatedView v where v.ProjectId = p.Id) as ViewCount
			,(select isnull(max(mv.DeltaTime), max(m.CreatedDate)) from Model m left join ModelVersion mv on mv.ModelId = m.Id where m.ProjectId = p.Id) as LastActivityTime
            from Project p";

        /// <summary>
        /// Same derived columns as AllProjects, limited to projects whose IsArchived equals the
        /// bound flag.
        /// </summary>
        private const string ProjectsByArchived = @"select p.*
            ,case when exists (select 1 from ProjectUnit where ProjectId = p.Id) then 'Metric' else 'Imperial' end as UnitType
			,(select count(*) from Model m where m.ProjectId = p.Id) as ModelCount
			,(select count(*) from FederatedView v where v.ProjectId = p.Id) as ViewCount
			,(select isnull(max(mv.DeltaTime), max(m.CreatedDate)) from Model m left join ModelVersion mv on mv.ModelId = m.Id where m.ProjectId = p.Id) as LastActivityTime
            from Project p  where p.IsArchived = @archived";

        /// <summary>
        /// The {0} placeholder is filled by string.Format with either the archive filter or
        /// nothing. The inner join yields one row per UserRole row linking the user to the project.
        /// </summary>
        private const string AuthenticatedProjects = @"select p.*
            ,case when exists (select 1 from ProjectUnit where ProjectId = p.Id) then 'Metric' else 'Imperial' end as UnitType
			,(select count(*) from Model m where m.ProjectId = p.Id) as ModelCount
			,(select count(*) from FederatedView v where v.ProjectId = p.Id) as ViewCount
			,(select isnull(max(mv.DeltaTime), max(m.CreatedDate)) from Model m left join ModelVersion mv on mv.ModelId = m.Id where m.ProjectId = p.Id) as LastActivityTime
            from Project p  inner join UserRole as r on r.ProjectId = p.Id
                inner join [User] as u on u.Id = r.UserId
                where u.Id = @userId {0}";

        /// <summary>
        /// Same derived columns as AllProjects for a single project, so GetById returns counts and
        /// UnitType that GetBasicByIdAsync does not.
        /// </summary>
        private const string ProjectById = @"select p.*
            ,case when exists (select 1 from ProjectUnit where ProjectId = p.Id) then 'Metric' else 'Imperial' end as UnitType
			,(select count(*) from Model m where m.ProjectId = p.Id) as ModelCount
			,(select count(*) from FederatedView v where v.ProjectId = p.Id) as ViewCount
			,(select isnull(max(mv.DeltaTime), max(m.CreatedDate)) from Model m left join ModelVersion mv on mv.ModelId = m.Id where m.ProjectId = p.Id) as LastActivityTime
            from Project p  where p.Id = @id";

        /// <summary>
        /// Three result sets: the project, its models by Id, and their Completed versions, newest
        /// first within each model. HasSourceColumnCatalog is 1 when the version's schema holds
        /// either catalog table, while the Lookup flag tests only the lookup table.
        /// </summary>
        private const string ModelsAndVersionsForProject = @"
                select * 
                from Project 
                where id = @projectId

                select * 
                from Model 
                where ProjectId = @projectId 
                order by Id

                select mv.*
                ,case when mv.GeometryResourceId IS NULL THEN 0  ELSE 1 END as HasGeometry
                ,CASE WHEN E.TABLE_NAME IS NULL AND EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalog 
                ,CASE WHEN EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalogLookup
                from ModelVersion mv
                inner join Model m
	                on m.Id = mv.ModelId
                left join information_schema.tables as E on e.table_schema = mv.SchemaName AND e.table_name = 'SourceColumnCatalog'
                LEFT JOIN INFORMATION_SCHEMA.TABLES as EL on EL.TABLE_SCHEMA = MV.SchemaName AND EL.TABLE_NAME = 'SourceColumnCatalogLookup'
                where m.ProjectId = @projectId
	                and mv.PublishStatus = 'Completed'
                order by m.Id, mv.Id desc
            ";

        /// <summary>
        /// HasVersions counts versions of any status, but the joined version is the highest Id with
        /// PublishStatus Completed. A model can therefore have HasVersions 1 and all version
        /// columns NULL.
        /// </summary>
        private const string ModelsForProject = @"select m.*, 
                    case when exists (select 1 from ModelVersion where ModelId = m.Id) then 1 else 0 end as HasVersions,
                    v.*, p.*
                from Model m 
                    inner join Project p on p.Id = m.ProjectId
                    left join ModelVersion v on v.Id = (select Max(Id) from ModelVersion where ModelId = m.id and PublishStatus = 'Completed')
                where p.Id = @id";

        /// <summary>
        /// The column order V, G, M, P must match the four types of the multi-map in GetViews,
        /// which splits each row at every Id column.
        /// </summary>
        private const string ViewsForProject = @"
            SELECT DISTINCT V.*, G.*, M.*, P.*               
            FROM dbo.TakeoffView as V
            INNER JOIN dbo.TakeoffGrouping as G on G.Id = V.TakeoffGroupingId
            INNER JOIN dbo.Model as M on M.Id = V.ModelId
            INNER JOIN dbo.Project as P on P.Id = M.ProjectId
            WHERE P.Id = @id";

        /// <summary>
        /// The first branch lists enabled non-administrators with their role on the project. The
        /// second pairs every enabled administrator with the project under a fixed role Id of 1 and
        /// the name substituted for {0}. Administrators are dropped from the first branch by the
        /// join condition, so each one appears once, whatever UserRole rows they have.
        /// </summary>
        private const string MembersForProject = @"SELECT U.*
            ,R.Id
            ,R.Name
            ,P.* 
            FROM dbo.[User] as U 
            INNER JOIN dbo.UserRole as UR on UR.UserId = U.Id AND U.IsAdministrator = 0
            INNER JOIN dbo.[Role] as R on R.Id = UR.RoleId
            INNER JOIN dbo.Project as P on P.Id = UR.ProjectId
            WHERE U.IsEnabled = 1 AND P.Id = @id
            UNION ALL 
            SELECT U.*
            ,1
            ,'{0}'
            ,P.* from dbo.[User] as U,
            dbo.Project as P  
            WHERE U.IsEnabled = 1 AND U.IsAdministrator = 1 AND P.Id = @id
            order by U.Id";

        /// <summary>
        /// Same as the first branch of MembersForProject for one user. An administrator, a disabled
        /// user or a non-member yields no row.
        /// </summary>
        private const string MemberForProject = @"
            SELECT U.*
            ,R.Id
            ,R.Name
            ,P.* 
            FROM dbo.[User] as U 
            INNER JOIN dbo.UserRole as UR on UR.UserId = U.Id AND U.IsAdministrator = 0
            INNER JOIN dbo.[Role] as R on R.Id = UR.RoleId
            INNER JOIN dbo.Project as P on P.Id = UR.ProjectId
            WHERE U.IsEnabled = 1 AND P.Id = @id AND U.Id = @userId";

        private const string UpdateProjectMembership = @"
            DECLARE @userRoleId int, @isNew bit
            IF EXISTS (SELECT Id FROM dbo.[UserRole] WHERE ProjectId = @id AND UserId = @userId)
            BEGIN
                SELECT @userRoleId = Id FROM dbo.[UserRole] WHERE ProjectId = @id AND UserId = @userId
                UPDATE dbo.[UserRole] SET RoleId = @roleId WHERE Id = @userRoleId
                SELECT @isNew = 0
            END
            ELSE 
            BEGIN
                INSERT INTO dbo.[UserRole] (ProjectId, UserId, RoleId) VALUES (@id, @userId, @roleId)
                SELECT @userRoleId = @@Identity, @isNew = 1
            END

            SELECT UR.*,
            @isNew as IsNew,
            U.*,
            R.Id,
            R.Name,
            P.*
            FROM dbo.[User] as U 
            INNER JOIN dbo.UserRole as UR on UR.UserId = U.Id AND U.IsAdministrator = 0
            INNER JOIN dbo.[Role] as R on R.Id = UR.RoleId
            INNER JOIN dbo.Project as P on P.Id = UR.ProjectId
            WHERE UR.Id = @userRoleId";

        /// <summary>
        /// Removes every role row the user has on the project, not just one.
        /// </summary>
        private const string DeleteMembershipSql = @"
            DELETE FROM dbo.UserRole 
            WHERE ProjectId = @id AND UserId = @userId";

        /// <summary>
        /// Removing all unit rows makes the project report as 'Imperial' in the project queries.
        /// </summary>
        private const string DeleteProjectUnits = "delete from dbo.ProjectUnit where ProjectId = @id";

        /// <summary>
        /// Uses the project's own assembly codes when it has any, and otherwise the global codes
        /// whose ProjectId is NULL. The two sets are never merged.
        /// </summary>
        private const string RevitCategoryIds = @"if exists (select 1 from dbo.AssemblyCode where ProjectId = @id)
            select distinct c.Id, c.Name, c.RevitCategoryId from dbo.Category c inner join dbo.AssemblyCode a on a.CategoryId = c.Id
            where a.ProjectId = @id
            else
            select distinct c.Id, c.Name, c.RevitCategoryId from dbo.Category c inner join dbo.AssemblyCode a on a.CategoryId = c.Id
            where a.ProjectId is null";

        /// <summary>
        /// Parameters are bound from the Project's properties. Derived columns such as UnitType,
        /// ModelCount and LastActivityTime are not stored here.
        /// </summary>
        private const string UpdateProjectSql = @"
            update dbo.Project 
            set Name = @Name, Description = @Description, JobCode = @JobCode, CardColorCode = @CardColorCode, IsArchived = @IsArchived, 
                AssemblyCodeLastUpdatedOn = @AssemblyCodeLastUpdatedOn, AssemblyCodeLastUpdatedBy = @AssemblyCodeLastUpdatedBy, ImageAttachmentId = @ImageAttachmentId,
                IsApproved = @IsApproved, SerializedUserAlignment = @serializedUserAlignment
            where Id = @Id";

        /// <summary>
        /// Opens the WITH clause with a projects CTE of the user's non-archived role projects. The
        /// trailing comma lets SharedProjectsCore append its CTEs to the same WITH.
        /// </summary>
        private const string AuthenticatedSharedProjectsPrefix = @"
             ;with projects
             as (
	            select p.Id
	            from Project as p
	            inner join UserRole as r on r.ProjectId = p.Id
	            inner join [User] as u on u.Id = r.UserId
	            where u.Id = @userId and p.IsArchived = 0
             ), ";

        /// <summary>
        /// Same projects CTE without the user filter: every non-archived project.
        /// </summary>
        private const string UnauthenticatedSharedProjectsPrefix = @"
             ;with projects
             as (
	            select p.Id
	            from Project as p
	            where p.IsArchived = 0
             ), ";

        private const string SharedProjectsCore = @"
            sharedProjects
            as
            (
	            select P.Id, Count(v.Id) as NumSharedViews 
	                from FederatedView v
	                    inner join projects p on v.ProjectId = p.Id
	                where v.SharingPolicy > 0
	                group by p.Id 
            ),
            lastActivity 
            as --project last activity   
            (
                select ProjectId as Id, max(EventTime) as LastActivity
                    from (
                        select EventTime, ProjectId
                            from EventsView
                            where ProjectId in (select Id from sharedProjects)
                                and EventName in ('OpenProject', 'OpenModelView', 'CreateModelVersion')
                                and ProfileId = (select ProfileId from [User] where Id = @userId)
                    ) as A
                    group by ProjectId
            ),
            allinfo as 
            (
	            select s.Id, s.NumSharedViews, l.LastActivity
	                from sharedProjects s
	                    left join lastActivity as l on l.Id = s.Id
            )

            select p.*, a.NumSharedViews, a.LastActivity 
                from allinfo a
                    inner join Project p on p.Id = a.Id";

        /// <summary>
        /// Inserts one ProjectUnit row for each Unit whose Name is in
        /// UnitRepository.MetricUnitsString, which is appended as the IN list.
        /// </summary>
        private string AddMetricUnitType =
            @"
            insert into dbo.ProjectUnit
            select @id, u.Id 
            from Unit u where u.Name in " + UnitRepository.MetricUnitsString;

        public ProjectRepository(IDbConnection connection, IModelRepository modelRepository)
                : base(connection)
        {
            _modelRepository = modelRepository;
        }

        /// <summary>
        /// Must run before CopyAssemblePropertyGroupAndAssociationsIntoProject, because that
        /// method's association step matches the project's catalog rows by ColumnName.
        /// </summary>
        public void CopyAssemblePropertiesIntoProject(int projectId)
        {
            Connection.Execute(CopyAssemblePropertiesIntoProjectSql, new { projectId });
        }

        /// <summary>
        /// Runs all four steps as one batch. Calling it when the project already has every global
        /// group still reruns steps 2 to 4.
        /// </summary>
        public void CopyAssemblePropertyGroupAndAssociationsIntoProject(int projectId)
        {
            Connection.Execute(CopyAssemblePropertyGroupAndAssociationsIntoProjectSql, new { projectId });
        }

        /// <summary>
        /// The active flag is inverted into archived: true adds the filter with archived = false,
        /// and so returns only live projects; false returns archived ones; null adds no filter.
        /// Unlike List and GetById, the projects returned here get no lazy loaders.
        /// </summary>
        public IEnumerable<Project> GetAuthenticatedProjects(int userId, bool? active = null)
        {
            string sql = string.Format(AuthenticatedProjects,
                active.HasValue ? "and p.IsArchived = @archived" : string.Empty);

            return Connection.Query<Project>(sql, new {
                    archived = active == null ? null : !active,
                    userId = userId }, buffered: true);
        }

        /// <summary>
        /// Same SQL and parameter mapping as the sync overload.
        /// </summary>
        public async Task<IEnumerable<Project>> GetAuthenticatedProjectsAsync(int userId, bool? active = null)
        {
            string sql = string.Format(AuthenticatedProjects,
                active.HasValue ? "and p.IsArchived = @archived" : string.Empty);

            var result = await Connection.QueryAsync<Project>(sql, new { 
                archived = active == null ? null : !active,
                    userId = userId });
            return result;
        }

        /// <summary>
        /// Without a user, a non-null active queries by archive state. Null falls through to List,
        /// which also attaches lazy unit and model loaders. Inside this branch active is never
        /// null, so archived is always !active.
        /// </summary>
        public IEnumerable<Project> GetAuthenticatedProjects(bool? active = null)
        {
            if (active != null)
            {
                var parameters = new
                {
                    archived = active == null ? null : !active,
                };

                return Connection.Query<Project>(ProjectsByArchived, parameters, buffered: true);
            }
            else
            {
                return List(); // Default query is all projects
            }
        }

        /// <summary>
        /// Mirrors the sync overload. The null case goes through ListAsync, so those projects also
        /// carry lazy loaders.
        /// </summary>
        public async Task<IEnumerable<Project>> GetAuthenticatedProjectsAsync(bool? active = null)
        {
            IEnumerable<Project> resultset;
            if (active != null)
            {
                var parameters = new
                {
                    archived = active == null ? null : !active,
                };

                resultset = await Connection.QueryAsync<Project>(ProjectsByArchived, parameters);
            }
            else
            {
                // Default query is all projects
                resultset = await ListAsync();
            }

            return resultset;
        }

        /// <summary>
        /// Limited to the user's non-archived role projects that have at least one shared view.
        /// </summary>
        public IEnumerable<SharedViewsProject> GetAuthenticatedSharedViewsProjects(int userId)
        {
            string SharedProjectsSql = AuthenticatedSharedProjectsPrefix + SharedProjectsCore;

            var result = Connection.Query<SharedViewsProject>(SharedProjectsSql, new {
                    userId = userId
            }, buffered: true);
            return result;
        }

        /// <summary>
        /// Covers every non-archived project with a shared view. userId still sets which user's
        /// events fill LastActivity.
        /// </summary>
        public IEnumerable<SharedViewsProject> GetAllSharedViewsProjects(int userId)
        {
            string SharedProjectsSql = UnauthenticatedSharedProjectsPrefix + SharedProjectsCore;

            var result = Connection.Query<SharedViewsProject>(SharedProjectsSql, new {
                    userId = userId
            }, buffered: true);
            return result;
        }

        /// <summary>
        /// ToList materialises the rows so each project can get lazy loaders. Each Lazy captures
        /// the project and this repository, and runs GetUnits or GetModels on the same Connection
        /// on first Value access. Touching the units of n projects therefore costs n further
        /// queries.
        /// </summary>
        public IList<Project> List () 
        {
            var projects = Connection.Query<Project>(AllProjects).ToList();
            
            projects.ForEach (p => 
            {
                p.LazyProjectUnits = new Lazy<IList<ProjectUnit>> (() => GetUnits (p));
                p.LazyModels = new Lazy<IList<Model>> (() => GetModels (p));
            });

            return projects;
        }

        /// <summary>
        /// Awaits the query with ConfigureAwait(false), then attaches the same lazy loaders as
        /// List.
        /// </summary>
        public async Task<IList<Project>> ListAsync (System.Threading.CancellationToken cancellationToken = default)
        {
            var resultset = await Connection.QueryAsync<Project>(AllProjects).ConfigureAwait(false);

            var projects = resultset.ToList();

            projects.ForEach (p => 
            {
                p.LazyProjectUnits = new Lazy<IList<ProjectUnit>> (() => GetUnits (p));
                p.LazyModels = new Lazy<IList<Model>> (() => GetModels (p));
            });

            return projects;
        }

        /// <summary>
        /// Hides the base GetById so the project comes back with the derived columns from
        /// ProjectById. Loaders are attached only when a row exists, and a missing id returns null.
        /// </summary>
        public new Project GetById<TId> (TId id)
        {
            var project = Connection.QueryFirstOrDefault<Project> (ProjectById, new { id });

            if (project != null) {
                project.LazyProjectUnits = new Lazy<IList<ProjectUnit>> (() => GetUnits (project));
                project.LazyModels = new Lazy<IList<Model>> (() => GetModels (project));
            }

            return project;
        }

        /// <summary>
        /// The cancellation token reaches the query through CommandDefinition, with buffering kept
        /// on.
        /// </summary>
        public new async Task<Project> GetByIdAsync<TId> (TId id, System.Threading.CancellationToken cancellation = default)
        {
            
            var project
                = await Connection.QueryFirstOrDefaultAsync<Project> (new CommandDefinition(ProjectById, new { id }, flags:CommandFlags.Buffered, cancellationToken:cancellation));

            if (project != null) {
                project.LazyProjectUnits = new Lazy<IList<ProjectUnit>> (() => GetUnits (project));
                project.LazyModels = new Lazy<IList<Model>> (() => GetModels (project));
            }

            return project;
        }

        /// <summary>
        /// Reads only the Project table: no UnitType, counts or LastActivityTime, and no lazy
        /// loaders.
        /// </summary>
        public async Task<Project> GetBasicByIdAsync<TId> (TId id, System.Threading.CancellationToken cancellation = default)
        {
            var project
                = await Connection.QueryFirstOrDefaultAsync<Project> (
                new CommandDefinition("SELECT * FROM Project WHERE Id = @id", 
                new {id}, flags:CommandFlags.Buffered, cancellationToken:cancellation)).ConfigureAwait (false);

            return project;
        }

        /// <summary>
        /// An Id of 0 marks a new project, which goes to the base Insert. Any other Id updates in
        /// place through UpdateProject, which always reports true.
        /// </summary>
        public bool InsertOrUpdate (Project project) 
        {
            if (project.Id != 0) {
                // Update
                return UpdateProject (project);
            }
            // Insert
            return Insert (project);
        }

        /// <summary>
        /// Builds a map from PropertyValue to colour for one property. Indexer assignment means a
        /// repeated value overwrites the earlier one. The dictionary uses the default
        /// case-sensitive string comparer, matching the case-sensitive collation used when colours
        /// are saved.
        /// </summary>
        public ColorMap GetColorMap<TId> (TId projectId, string propertyName)
        {
            ColorMap result = new ColorMap() {
                    PropertyName = propertyName,
                    ValuesMap = new Dictionary<string, Public.Data.Projects.RgbColor>()
            };

            foreach (dynamic row in Connection.Query(@"select PropertyValue, R, G, B from dbo.Colorization                     
                        where ProjectId = @projectId and PropertyName = @propertyName", new {projectId, propertyName}, buffered: true))
            {
                result.ValuesMap[row.PropertyValue] = GetDbColor(row);
            }

            return result;
        }

        /// <summary>
        /// Same mapping as GetColorMap, with the rows read through QueryAsync.
        /// </summary>
        public async Task<ColorMap> GetColorMapAsync<TId> (TId projectId, string propertyName)
        {
            ColorMap result = new ColorMap() {
                    PropertyName = propertyName,
                    ValuesMap = new Dictionary<string, Public.Data.Projects.RgbColor>()
            };

            IEnumerable<dynamic> resultset = await Connection.QueryAsync(@"select PropertyValue, R, G, B from dbo.Colorization                     
                        where ProjectId = @projectId and PropertyName = @propertyName", new {projectId, propertyName});
            var rows = resultset;
            foreach (dynamic row in rows)
            {
                result.ValuesMap[row.PropertyValue] = GetDbColor(row);
            }

            return result;
        }

        /// <summary>
        /// Returns null unless R, G and B are all non-null. A stored entry with any null component
        /// reads back as a null colour, just as UpdateProjectColors stores a null colour as three
        /// nulls.
        /// </summary>
        private static RgbColor GetDbColor(dynamic rgb)
        {
            return ((rgb.R != null) && ((rgb.G != null) && (rgb.B != null))) ? new RgbColor() {
                R = rgb.R,
                    G = rgb.G,
                    B = rgb.B
            } : null;
        }

        /// <summary>
        /// Removes every value's colour for the property, so a later GetColorMap for it returns an
        /// empty map.
        /// </summary>
        public void DeleteColorMap<TId> (TId projectId, string propertyName)
        {
            Connection.Execute(@"
                DELETE FROM dbo.Colorization
                WHERE ProjectId = @projectId AND PropertyName = @propertyName", new {
                projectId,
                    propertyName
            });
        }

        public async Task DeleteColorMapAsync<TId> (TId projectId, string propertyName)
        {
            await Connection.ExecuteAsync(@"
                DELETE FROM dbo.Colorization
                WHERE ProjectId = @projectId AND PropertyName = @propertyName", new {
                projectId,
                    propertyName
            });
        }
        
        /// <summary>
        /// Model loading is left wholly to the model repository.
        /// </summary>
        public IEnumerable<Model> GetModels(int projectId)
        {
            return _modelRepository.FindAllByProjectId(projectId);
        }
        
        public async Task<IEnumerable<Model>> GetModelsAsync(int projectId)
        {
            var models = await _modelRepository.FindAllByProjectIdAsync(projectId);

            return models;
        }

        /// <summary>
        /// A call with only a projectId binds to the overload without the token, because C# prefers
        /// the candidate that needs no omitted optional argument.
        /// </summary>
        public async Task<IEnumerable<Model>> GetModelsAsync(int projectId, System.Threading.CancellationToken cancellationToken = default)
        {
            var models = await _modelRepository.FindAllByProjectIdAsync(projectId, cancellationToken).ConfigureAwait (false);

            return models;
        }

        /// <summary>
        /// Backs the LazyModels loaders. The null check turns a missing project into
        /// ArgumentNullException before any query.
        /// </summary>
        public IList<Model> GetModels (Project project) 
        {
            if (project == null) {
                throw new ArgumentNullException ("project");
            }

            return GetModels(project.Id).ToList();
        }

        /// <summary>
        /// Dapper splits each row at every Id column into view, grouping, model and project. The
        /// captured project variable keeps the first Project instance, so every model is linked to
        /// one shared object. Buffered results mean the mapping finishes before the method returns.
        /// </summary>
        public IEnumerable<TakeoffView> GetViews<TId> (TId id) 
        {
            Project project = null;

            return Connection.Query<TakeoffView, TakeoffGrouping, Model, Project, TakeoffView> (ViewsForProject, (v, g, m, p) => {
                project = project == null ? p : project;
                m.Project = project;
                v.Model = m;
                v.Grouping = g; 
                
                return v;
            }, new { id }, splitOn: "Id", buffered: true);
        }

        /// <summary>
        /// Same splitting and shared-project capture as GetViews, over QueryAsync.
        /// </summary>
        public async Task<IEnumerable<TakeoffView>> GetViewsAsync<TId> (TId id) 
        {
            Project project = null;

            var resultSet = await Connection.QueryAsync<TakeoffView, TakeoffGrouping, Model, Project, TakeoffView> (ViewsForProject, (v, g, m, p) => {
                project = project == null ? p : project;
                m.Project = project;
                v.Model = m;
                v.Grouping = g; 
                
                return v;
            }, new { id }, splitOn: "Id");
            return resultSet;
        }

        /// <summary>
        /// Formats "Administrator" into the second SQL branch as the role name for administrators.
        /// ProjectId and ProjectName come from the first project row, which is the same project for
        /// every row because of the Id filter.
        /// </summary>
        public IEnumerable<UserRole> GetMembers<TId> (TId id) 
        {
            Project project = null;
            return Connection.Query<User, Role, Project, UserRole> (string.Format(MembersForProject, "Administrator"), (u, r, p) => {
                project = project == null ? p : project;
                return new UserRole {User = u, ProjectId = project.Id, ProjectName = project.Name, Role = r};
            }, new { id }, splitOn: "Id", buffered: true);
        }

        /// <summary>
        /// Same query and mapping as GetMembers, awaited.
        /// </summary>
        public async Task<IEnumerable<UserRole>> GetMembersAsync<TId> (TId id) 
        {
            Project project = null;
            var resultSet = await Connection.QueryAsync<User, Role, Project, UserRole> (string.Format(MembersForProject, "Administrator"), (u, r, p) => {
                project = project == null ? p : project;
                return new UserRole {User = u, ProjectId = project.Id, ProjectName = project.Name, Role = r};
            }, new { id }, splitOn: "Id");

            return resultSet;
        }

        /// <summary>
        /// Both ids share the type parameter TId. The result is null when the user is not an
        /// enabled, non-administrator member of the project.
        /// </summary>
        public UserRole GetMember<TId> (TId id, TId userId) 
        {
            return Connection.Query<User, Role, Project, UserRole> (MemberForProject, (u, r, p) => {
                return new UserRole {User = u, ProjectId = p.Id, ProjectName = p.Name, Role = r};
            }, new { id, userId }, splitOn: "Id", buffered: true).FirstOrDefault ();
        }

        /// <summary>
        /// Awaited twin of GetMember, with the same null result for administrators and non-members.
        /// </summary>
        public async Task<UserRole> GetMemberAsync<TId> (TId id, TId userId) 
        {
            var resultSet = await Connection.QueryAsync<User, Role, Project, UserRole> (MemberForProject, (u, r, p) => {
                return new UserRole {User = u, ProjectId = p.Id, ProjectName = p.Name, Role = r};
            }, new { id, userId }, splitOn: "Id");
            UserRole result = resultSet.FirstOrDefault ();

            return result;
        }

        /// <summary>
        /// One round trip both writes and reads back the membership. The returned UserRole carries
        /// IsNew, telling an insert from a role change. For an administrator it returns null,
        /// although the role row has been saved.
        /// </summary>
        public UserRole UpdateMembership<TId> (TId id, TId userId, TId roleId) 
        {
            return Connection.Query<UserRole, User, Role, Project, UserRole> (UpdateProjectMembership, (ur, u, r, p) => {
                ur.User = u;
                ur.ProjectId = p.Id;
                ur.ProjectName = p.Name;
                ur.Role = r;

                return ur;
            }, new { id = id, userId = userId, roleId = roleId }, splitOn: "Id", buffered: true).FirstOrDefault ();
        }

        /// <summary>
        /// Same upsert and mapping as UpdateMembership, awaited.
        /// </summary>
        public async Task<UserRole> UpdateMembershipAsync<TId> (TId id, TId userId, TId roleId) 
        {
            var resultSet = await Connection.QueryAsync<UserRole, User, Role, Project, UserRole> (UpdateProjectMembership, (ur, u, r, p) => {
                ur.User = u;
                ur.ProjectId = p.Id;
                ur.ProjectName = p.Name;
                ur.Role = r;

                return ur;
            }, new { id = id, userId = userId, roleId = roleId }, splitOn: "Id");
            UserRole result = resultSet.FirstOrDefault ();

            return result;
        }

        /// <summary>
        /// True when at least one role row was removed, and false when the user had no membership
        /// on the project.
        /// </summary>
        public bool DeleteMembership<TId> (TId id, TId userId) 
        {
            int result = Connection.Execute (DeleteMembershipSql, new { id = id, userId = userId });

            return result > 0;
        }

        public async Task<bool> DeleteMembershipAsync<TId> (TId id, TId userId) 
        {
            int result = await Connection.ExecuteAsync (DeleteMembershipSql, new { id = id, userId = userId });

            return result > 0;
        }

        /// <summary>
        /// Backs the LazyProjectUnits loaders. Each ProjectUnit gets its Unit with its
        /// DimensionType, plus a back reference to the project passed in. An imperial project has
        /// no ProjectUnit rows and yields an empty list.
        /// </summary>
        public IList<ProjectUnit> GetUnits (Project project) 
        {
            if (project == null) {
                throw new ArgumentNullException ("project");
            }

            string sql =
            @"            
                select pu.*, u.*, d.*
                from ProjectUnit pu
                inner join Unit as u  on u.Id = pu.UnitId		   
                inner join DimensionType as d on d.Id = u.DimensionTypeId
                where pu.ProjectId = @projectId
                order by u.DimensionTypeId";

            return Connection.Query<ProjectUnit, Unit, DimensionType, ProjectUnit> (sql, (pu, u, dt) => {
                u.DimensionType = dt;
                pu.Unit = u;
                pu.Project = project;
                return pu;
            }, new { projectId = project.Id }, splitOn: "Id", buffered: true).ToList();
        }

        /// <summary>
        /// Returns true whether or not a row matched the Id, so a missing project is not reported.
        /// </summary>
        public bool UpdateProject(Project project)
        {
            if (project == null) {
                throw new ArgumentNullException ("project");
            }

            Connection.Execute(UpdateProjectSql, project);

            return true;
        }

        public async Task<bool> UpdateProjectAsync(Project project)
        {
            if (project == null) {
                throw new ArgumentNullException ("project");
            }

            await Connection.ExecuteAsync(UpdateProjectSql, project);

            return true;
        }

        /// <summary>
        /// Passing a list makes Dapper run the MERGE once per map entry, and an empty map runs
        /// nothing. The case-sensitive collation keeps "Red" and "red" as separate rows. Values
        /// absent from the map are left untouched, so replacing a whole map needs DeleteColorMap
        /// first. The projectId argument, not any field of colorMap, decides the target project,
        /// and the same colorMap instance is returned.
        /// </summary>
        public ColorMap UpdateProjectColors (int projectId, ColorMap colorMap)
        {
            var parameterList = new List<dynamic>();
            foreach(var item in colorMap.ValuesMap)
            {
                parameterList.Add(new {
                    projectId,
                    propertyName = colorMap.PropertyName,
                    propertyValue = item.Key,
                    R = item.Value?.R,
                    G = item.Value?.G,
                    B = item.Value?.B
                });
            }
            Connection.Execute (@"merge Colorization as target 
                                using (select @projectId, @propertyName, @propertyValue, @R, @G, @B) as source(ProjectId, PropertyName, PropertyValue, R, G, B)
                                on (target.ProjectId = @projectId and target.PropertyName = @propertyName and target.PropertyValue = @propertyValue COLLATE SQL_Latin1_General_CP1_CS_AS)
                                when matched then
                                    update set R = @R, G = @G, B = @B
                                when not matched then
                                    insert (ProjectId, PropertyName, PropertyValue, R, G, B) values (@projectId, @propertyName, @propertyValue, @R, @G, @B);", parameterList);

            return colorMap;
        }

        /// <summary>
        /// Same per-entry MERGE as UpdateProjectColors, awaited.
        /// </summary>
        public async Task<ColorMap> UpdateProjectColorsAsync (int projectId, ColorMap colorMap)
        {
            var parameterList = new List<dynamic>();
            foreach(var item in colorMap.ValuesMap)
            {
                parameterList.Add(new {
                    projectId,
                    propertyName = colorMap.PropertyName,
                    propertyValue = item.Key,
                    R = item.Value?.R,
                    G = item.Value?.G,
                    B = item.Value?.B
                });
            }
            await Connection.ExecuteAsync (@"merge Colorization as target 
                                using (select @projectId, @propertyName, @propertyValue, @R, @G, @B) as source(ProjectId, PropertyName, PropertyValue, R, G, B)
                                on (target.ProjectId = @projectId and target.PropertyName = @propertyName and target.PropertyValue = @propertyValue COLLATE SQL_Latin1_General_CP1_CS_AS)
                                when matched then
                                    update set R = @R, G = @G, B = @B
                                when not matched then
                                    insert (ProjectId, PropertyName, PropertyValue, R, G, B) values (@projectId, @propertyName, @propertyValue, @R, @G, @B);", parameterList);

            return colorMap;
        }

        /// <summary>
        /// Clears the project's units, then adds the metric list only for Metric; any other
        /// unitType leaves none, which reads as 'Imperial'. Complete marks the scope to commit on
        /// dispose, and an exception before it rolls both statements back. GetById runs after the
        /// scope ends, so it sees the new unit rows.
        /// </summary>
        public Project UpdateUnitType<TId>(TId id, DimensionUnitTypes unitType)
        {
            using (var ts = new TransactionScope())
            {
                Connection.Execute(DeleteProjectUnits, new { id = id });
                
                if (unitType == DimensionUnitTypes.Metric)
                {
                    Connection.Execute(AddMetricUnitType, new { id = id });
                }

                ts.Complete();
            }

            return GetById(id);
        }

        /// <summary>
        /// TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow execution
        /// across the awaits. Without it, the scope cannot be used safely around awaited calls.
        /// </summary>
        public async Task<Project> UpdateUnitTypeAsync<TId>(TId id, DimensionUnitTypes unitType)
        {
            using (var ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                await Connection.ExecuteAsync(DeleteProjectUnits, new { id = id });

                if (unitType == DimensionUnitTypes.Metric)
                {
                    await Connection.ExecuteAsync(AddMetricUnitType, new { id = id });
                }

                ts.Complete();
            }

            return await GetByIdAsync(id);
        }
        
        /// <summary>
        /// Returns distinct categories that have a RevitCategoryId, from project codes or else
        /// global codes, as RevitCategoryIds decides.
        /// </summary>
        public IEnumerable<Category> FindRevitIdMappedCodes<TId>(TId id)
        {
            return Connection.Query<Category>(RevitCategoryIds, new { id = id }, buffered: true);
        }

        /// <summary>
        /// The id here is a DataTreeId, not a project id. Codes flagged IsOrphan are excluded.
        /// </summary>
        public IEnumerable<Category> FindRevitIdMappedDataTreeCodes<TId>(TId id)
        {
            string sql = @"
                select distinct c.Id, c.Name, c.RevitCategoryId 
			    from dbo.Category c 
			    inner join dbo.DataTreeCode d on d.CategoryId = c.Id
                where d.DataTreeId = @id and d.IsOrphan = 0";
                
            return Connection.Query<Category>(sql, new { id = id }, buffered: true);
        }

        public async Task<IEnumerable<Category>> FindRevitIdMappedDataTreeCodesAsync<TId>(TId id)
        {
            string sql = @"
                select distinct c.Id, c.Name, c.RevitCategoryId 
			    from dbo.Category c 
			    inner join dbo.DataTreeCode d on d.CategoryId = c.Id
                where d.DataTreeId = @id and d.IsOrphan = 0";
                
            var resultset = await Connection.QueryAsync<Category>(sql, new { id = id });
            return resultset;
        }

        /// <summary>
        /// Keys each of the project's units by DimensionTypeId, so the map holds one unit per
        /// dimension type.
        /// </summary>
        public Dictionary<int, Unit> GetUnitsDictionary<TId>(TId id) 
        {
            return GetUnitsDictionary(Connection, id);
        }

        public async Task<Dictionary<int, Unit>> GetUnitsDictionaryAsync<TId>(TId id)
        {
            return await GetUnitsDictionaryAsync(Connection, id);
        }

        /// <summary>
        /// Static, so callers can pass any connection. ToDictionary throws ArgumentException if the
        /// project has two units of the same dimension type. For example, units with
        /// DimensionTypeId 1 and 2 give keys 1 and 2, and each Unit carries a DimensionType holding
        /// that id and the row's Description.
        /// </summary>
        public static Dictionary<int, Unit> GetUnitsDictionary<TId>(IDbConnection connection, TId id)
        {
            var rows = connection.Query<dynamic>(ProjectUnits, new { projectId = id }, buffered: true);

            // Get all units in metric/imperial dimension
            return rows.ToDictionary<dynamic, int, Unit>(row => row.DimensionTypeId, row => new Unit {
                Id = row.Id, Name = row.Name, Abbreviation = row.Abbreviation, Scale = row.Scale, Shift = row.Shift, System =
                row.System, Symbol = row.Symbol, DimensionTypeId = row.DimensionTypeId, DimensionType = new DimensionType {
                    Id = row.DimensionTypeId,
                    Description = row.Description
                }
            });
        }

        /// <summary>
        /// Same row-to-Unit mapping as the static sync overload, over QueryAsync.
        /// </summary>
        private async Task<Dictionary<int, Unit>> GetUnitsDictionaryAsync<TId>(IDbConnection connection, TId id)
        {
            var rows = await connection.QueryAsync<dynamic>(ProjectUnits, new { projectId = id });
            
            // Get all units in metric/imperial dimension
            return rows.ToDictionary<dynamic, int, Unit>(row => row.DimensionTypeId, row => new Unit {
                Id = row.Id, Name = row.Name, Abbreviation = row.Abbreviation, Scale = row.Scale, Shift = row.Shift, System =
                row.System, Symbol = row.Symbol, DimensionTypeId = row.DimensionTypeId, DimensionType = new DimensionType {
                    Id = row.DimensionTypeId,
                    Description = row.Description
                }
            });
        }
        /// <summary>
        /// Deletes config settings, then models, then the project row, so rows that refer to the
        /// project go first. With a caller's transaction, committing is left to the caller.
        /// Otherwise the method opens its own transaction and commits after all three; an exception
        /// disposes it uncommitted.
        /// </summary>
        public override bool Delete(Project project, IDbTransaction transaction = null)
        {
            if(transaction != null)
            {   // Overloaded behavior of using raw dapper requires knowledge of what is happening in different layer
                DeleteConfigSettingByProjectId(project.Id, transaction);
                _modelRepository.DeleteByProjectId(project.Id, transaction);
                return base.Delete(project, transaction);
            }
            else
            {
                using (transaction = Connection.BeginTransaction())
                {
                    DeleteConfigSettingByProjectId(project.Id, transaction);
                    _modelRepository.DeleteByProjectId(project.Id, transaction);
                    var result = base.Delete(project, transaction);
                    transaction.Commit();
                    return result;
                }

            }
        }
        
        /// <summary>
        /// Same order and transaction handling as Delete, each step awaited in turn.
        /// </summary>
        public override async Task<bool> DeleteAsync(Project project, IDbTransaction transaction = null)
        {
            if(transaction != null)
            {   // Overloaded behavior of using raw dapper requires knowledge of what is happening in different layer
                await DeleteConfigSettingByProjectIdAsync(project.Id, transaction).ConfigureAwait (false);
                await _modelRepository.DeleteByProjectIdAsync(project.Id, transaction).ConfigureAwait (false);
                return await base.DeleteAsync(project, transaction).ConfigureAwait (false);
            }
            else
            {
                using (transaction = Connection.BeginTransaction())
                {
                    await DeleteConfigSettingByProjectIdAsync(project.Id, transaction).ConfigureAwait (false);
                    await _modelRepository.DeleteByProjectIdAsync(project.Id, transaction).ConfigureAwait (false);
                    var result = await base.DeleteAsync(project, transaction).ConfigureAwait (false);
                    transaction.Commit();
                    return result;
                }

            }
        }

        /// <summary>
        /// Each array needs at least seven entries, in order: source id, document id, name,
        /// thumbnail, urn, source document id and version id. A shorter one throws
        /// IndexOutOfRangeException before anything is inserted. The insert has no column list, so
        /// it relies on the table's column order, and it runs once per array.
        /// </summary>
        public void AddBimDocumentAttachments(int projectid, List<string[]> attachments)
        {  
           var parameterList = new List<object>();

           for (int i = 0; i < attachments.Count; i++)
           {
               //project_id, source_id, bim_doc_id, bim_doc_name, bim_doc_thumbnail,bim_doc_urn, source_document_id, version_id 
                 parameterList.Add(new {
                     projectid,
                     sourceId = attachments[i][0],
                     bimDocId = attachments[i][1],
                     bimDocName = attachments[i][2],
                     bimDocThumbnail = attachments[i][3],
                     bimDocUrn = attachments[i][4],
                     sourceDocumentId = attachments[i][5],
                     versionId = attachments[i][6]
                 }); 

           }

           try 
           {
               Connection.Execute("insert into ProjectDocuments values (@projectid, @sourceId, @bimDocId, @bimDocName, @bimDocThumbnail, @bimDocUrn, @sourceDocumentId, @versionId);", parameterList);
           }
           catch (Exception)
           {
               throw;
           }  
        }

       /// <summary>
       /// A non-negative instanceId removes only that source's row for the urn. A negative one,
       /// such as -1, removes every row with that urn in the project.
       /// </summary>
       public void DetachBimDocument(int projectId, int instanceId , string urn)
        {
            var strSql = "";

            if (instanceId >= 0)
            {
                strSql = "delete from ProjectDocuments where project_id = @projectId and source_id = @instanceId and bim_doc_urn = @urn";
            }
            else
            {
                strSql = "delete from ProjectDocuments where project_id = @projectId and bim_doc_urn = @urn";
            }

           try 
           {
               Connection.Execute(strSql, new { projectId, instanceId, urn });
           }
           catch (Exception)
           {
               throw;
           }  
        }
       /// <summary>
       /// An empty instances list returns all of the project's attachments, and a non-empty one
       /// becomes a Dapper list expansion for the IN clause. Each row becomes eight strings in
       /// column order, one more than AddBimDocumentAttachments takes, since project_id comes
       /// first. NULL columns become empty strings through interpolation.
       /// </summary>
       public List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances)
       {
           var strSql = "select project_id, source_id, bim_doc_id, bim_doc_name, bim_doc_thumbnail, bim_doc_urn, source_document_id, version_id from ProjectDocuments";
           if (instances.Count > 0)
           {
               strSql = $"{strSql} where project_id = {projectid} and source_id in @instances";
           }
           else
           {
               strSql = $"{strSql} where project_id = {projectid}";
           }
           try 
           {
                var rows = Connection.Query(strSql.ToString(), new { instances });
                
                var attachments = new List<string[]>();
                foreach (var item in rows)
                {
                    attachments.Add(new string[]{
                            $"{item.project_id}",
                            $"{item.source_id}",
                            $"{item.bim_doc_id}",
                            $"{item.bim_doc_name}",
                            $"{item.bim_doc_thumbnail}",
                            $"{item.bim_doc_urn}",
                            $"{item.source_document_id}",
                            $"{item.version_id}"
                     });
                }

                return attachments;
           }
           catch (Exception)
           {
               throw;
           }  
       }

        /// <summary>
        /// Null when no setting has that Id.
        /// </summary>
        public ProjectConfigSetting GetConfigSettingById(int settingId)
        {
            string sql = "select * from dbo.ProjectConfigSetting where Id = @settingId";
            return Connection.QuerySingleOrDefault<ProjectConfigSetting>(sql, new { settingId = settingId });
        }

        public async Task<ProjectConfigSetting> GetConfigSettingByIdAsync(int settingId)
        {
            string sql = "select * from dbo.ProjectConfigSetting where Id = @settingId";
            var result = await Connection.QuerySingleOrDefaultAsync<ProjectConfigSetting>(sql, new { settingId = settingId });
            return result;
        }

        /// <summary>
        /// Includes project-level and model-level settings alike.
        /// </summary>
        public IEnumerable<ProjectConfigSetting> GetConfigSettings(int projectId)
        {
            string sql = "select * from dbo.ProjectConfigSetting where ProjectId = @projectId";
            return Connection.Query<ProjectConfigSetting>(sql, new { projectId = projectId });
        }

        public async Task<IEnumerable<ProjectConfigSetting>> GetConfigSettingsAsync(int projectId)
        {
            string sql = "select * from dbo.ProjectConfigSetting where ProjectId = @projectId";
            var result = await Connection.QueryAsync<ProjectConfigSetting>(sql, new { projectId = projectId });
            return result;
        }

        /// <summary>
        /// Only the project-level setting, where ModelId is NULL. QuerySingleOrDefault throws if
        /// more than one such row of the type exists.
        /// </summary>
        public ProjectConfigSetting GetConfigSettingByType(int projectId, string type)
        {
            string sql = "select * from dbo.ProjectConfigSetting where ProjectId = @projectId and SettingType = @settingType and ModelId is null";
            var result = Connection.QuerySingleOrDefault<ProjectConfigSetting>(sql, new { projectId = projectId, settingType = type });
            return result;
        }

        public ProjectConfigSetting GetConfigSettingByType(int projectId, int modelId, string type)
        {
            string sql = "select * from dbo.ProjectConfigSetting where ProjectId = @projectId and ModelId = @modelId and SettingType = @settingType";
            var result = Connection.QuerySingleOrDefault<ProjectConfigSetting>(sql, new { projectId = projectId, modelId = modelId, settingType = type });
            return result;
        }
        
        public async Task<ProjectConfigSetting> GetConfigSettingByTypeAsync(int projectId, int modelId, string type)
        {
            string sql = "select * from dbo.ProjectConfigSetting where ProjectId = @projectId and ModelId = @modelId and SettingType = @settingType";
            var result = await Connection.QuerySingleOrDefaultAsync<ProjectConfigSetting>(sql, new { projectId = projectId, modelId = modelId, settingType = type });
            return result;
        }

        /// <summary>
        /// Unlike GetConfigSettingByType, ModelId is not filtered, so project and model settings of
        /// the type come back together.
        /// </summary>
        public IEnumerable<ProjectConfigSetting> GetAllConfigSettingByType(int projectId, string type)
        {
            string sql = "select * from dbo.ProjectConfigSetting where ProjectId = @projectId and SettingType = @settingType";
            var result = Connection.Query<ProjectConfigSetting>(sql, new { projectId = projectId, settingType = type });
            return result;
        }

        /// <summary>
        /// Deserialises every ColumnPersistence setting of the project, at both project and model
        /// level, and passes the array to the ColumnPersistence constructor. With no settings it
        /// passes an empty array.
        /// </summary>
        public ColumnPersistence GetProjectColumnPersistence(int projectId)
        {
            var settings = GetAllConfigSettingByType(projectId, "ColumnPersistence").ToList();

            return new ColumnPersistence(settings.Select(GetColumnPersistenceSettings).ToArray());
        }

        /// <summary>
        /// A null setting yields an empty ColumnPersistence. Malformed JSON is written to the
        /// console and rethrown, so one bad row fails the whole GetProjectColumnPersistence call.
        /// </summary>
        private static ColumnPersistence GetColumnPersistenceSettings(ProjectConfigSetting setting)
        {
            if (setting == null)
            {
                return new ColumnPersistence();
            }

            try
            {
                return JsonConvert.DeserializeObject<ColumnPersistence>(setting.JsonSetting);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// output inserted.* returns the stored row, including its generated Id, with values bound
        /// from the setting's properties.
        /// </summary>
        public ProjectConfigSetting CreateConfigSetting(ProjectConfigSetting setting)
        {
            string sql = @"
                insert into dbo.ProjectConfigSetting (ProjectId, ModelId, SettingType, JsonSetting)
                output inserted.*
                values (@projectId, @modelId, @settingType, @jsonSetting)";

            var result = Connection.QuerySingleOrDefault<ProjectConfigSetting>(sql, setting);
            return result;
        }

        /// <summary>
        /// Same insert as CreateConfigSetting, returning the stored row through
        /// QuerySingleOrDefaultAsync.
        /// </summary>
        public async Task<ProjectConfigSetting> CreateConfigSettingAsync(ProjectConfigSetting setting)
        {
            string sql = @"
                insert into dbo.ProjectConfigSetting (ProjectId, ModelId, SettingType, JsonSetting)
                output inserted.*
                values (@projectId, @modelId, @settingType, @jsonSetting)";

            var result = await Connection.QuerySingleOrDefaultAsync<ProjectConfigSetting>(sql, setting);
            return result;
        }

        /// <summary>
        /// Finds the row by project, type and model, not by Id. In SQL, ModelId = NULL never
        /// matches, so a null ModelId switches to "is null". For example, ModelId 7 updates the
        /// model-level row, and null updates the project-level one. The result is null when nothing
        /// matched and throws when more than one row was updated.
        /// </summary>
        public ProjectConfigSetting UpdateConfigSetting(ProjectConfigSetting setting)
        {
            string whereClause = "and ModelId = @modelId";

            if (setting.ModelId == null)
            {
                whereClause = "and ModelId is null";
            }

            string sql = @"
                update dbo.ProjectConfigSetting 
	                set JsonSetting = @jsonSetting
                output inserted.*
                where ProjectId = @projectId " + whereClause + " and SettingType = @settingType";

            return Connection.QuerySingleOrDefault<ProjectConfigSetting>(sql, setting);
        }

        /// <summary>
        /// Same model-or-null choice and output row as UpdateConfigSetting.
        /// </summary>
        public async Task<ProjectConfigSetting> UpdateConfigSettingAsync(ProjectConfigSetting setting)
        {
            string whereClause = "and ModelId = @modelId";

            if (setting.ModelId == null)
            {
                whereClause = "and ModelId is null";
            }

            string sql = @"
                update dbo.ProjectConfigSetting 
	                set JsonSetting = @jsonSetting
                output inserted.*
                where ProjectId = @projectId " + whereClause + " and SettingType = @settingType";

            return await Connection.QuerySingleOrDefaultAsync<ProjectConfigSetting>(sql, setting);
        }

        /// <summary>
        /// Deleting an Id that does not exist does nothing and raises no error.
        /// </summary>
        public void DeleteConfigSetting(int settingId)
        {
            string sql = "delete from dbo.ProjectConfigSetting where Id = @settingId";
            Connection.Execute(sql, new { settingId });
        }

        public async Task DeleteConfigSettingAsync(int settingId)
        {
            string sql = "delete from dbo.ProjectConfigSetting where Id = @settingId";
            await Connection.ExecuteAsync(sql, new { settingId });
        }

        /// <summary>
        /// Used only by Delete. The transaction argument keeps this step inside the project-delete
        /// transaction.
        /// </summary>
        private void DeleteConfigSettingByProjectId(int projectId, IDbTransaction transaction = null)
        {
            string sql = "delete from dbo.ProjectConfigSetting where ProjectId = @projectId";
            Connection.Execute(sql, new { projectId }, transaction);
        }

        /// <summary>
        /// Async twin used by DeleteAsync, run on the same transaction as the model and project
        /// deletes.
        /// </summary>
        private async Task DeleteConfigSettingByProjectIdAsync(int projectId, IDbTransaction transaction = null)
        {
            string sql = "delete from dbo.ProjectConfigSetting where ProjectId = @projectId";
            await Connection.ExecuteAsync(sql, new { projectId }, transaction);
        }
    }
}
