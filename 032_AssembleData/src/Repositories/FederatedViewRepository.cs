/*
 * Stores and loads federated views with Dapper over one shared IDbConnection. Most reads run
 * multi-result SQL: the first result maps each view row and splits at the "id" column into a
 * FederatedGrouping, and the second result is a list of selected models attached to views by view
 * id. Views returned by the GetView and project-view reads pass through GetInsightView, which
 * turns legacy filters into visibility rules and writes the converted view back through Update, so
 * these reads can also write. Create and Update run inside a TransactionScope and end by
 * rebuilding the view's instance-set links from GUID conditions. Sharing methods merge SharedView
 * rows and load a shared view by its token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using Microsoft.Extensions.Logging;
using static Assemble.Common.Extensions.StringExtensionsCore;
using Rule = Assemble.Domain.BusinessObjects.Rule;
using Constraint = Assemble.Domain.BusinessObjects.Constraint;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Most operations come as a synchronous and an async pair that run the same SQL constants in
    /// the same order, so a change to one usually has to be made to its twin.
    /// </summary>
    public class FederatedViewRepository : IFederatedViewRepository
    {
        /// <summary>
        /// Every query and command in the class runs on this connection, which is supplied by the
        /// caller and is never opened, closed or disposed here.
        /// </summary>
        private readonly IDbConnection _connection;

        private static readonly ILogger Logger = Public.Logging.LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Static, so one cached value is shared by every repository instance. A value of 0 means
        /// "not loaded yet"; GetDefaultDisciplineId fills it on first use.
        /// </summary>
        private static int _defaultDisciplineId = 0;

        private const string GetUseApprovalWorkflowSql = @"
            declare @useApprovalWorkFlow bit
            set @useApprovalWorkFlow = 0 --false by default
            if exists (select * from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow')
            select @useApprovalWorkFlow = 
                    case when LOWER(Value) = 'true' then 1 else 0 end
                    from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow'";
        
        /// <summary>
        /// Returns two result sets for one view id. The first joins the view to its project;
        /// IsProjectApproved is forced to 1 when the approval workflow is off, otherwise it copies
        /// p.IsApproved. The grouping columns come last so the split at "id" can map them, and the
        /// left join keeps views that have no grouping. The second set lists the selected models
        /// with their model details.
        /// </summary>
        private const string GetViewSql = @"
            declare @useApprovalWorkFlow bit
            set @useApprovalWorkFlow = 0 --false by default
            if exists (select * from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow')
            select @useApprovalWorkFlow = 
                    case when LOWER(Value) = 'true' then 1 else 0 end
                    from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow'
            select fv.*, p.Name ProjectName
            ,case when @useApprovalWorkflow = 0 then 1 else p.IsApproved end as IsProjectApproved 
            ,tg.Id, tg.Name, tg.Properties SerializedProperties
            from FederatedView fv
			inner join Project p
				on fv.ProjectId = p.Id
			left outer join TakeoffGrouping tg
				on fv.TakeoffGroupingId = tg.id
            where fv.Id = @id

            select sm.Id, sm.SerializedModelFilters, m.Name ModelName, m.Id ModelId, m.Datasource, m.ActiveVersionId 
            from FederatedViewSelectedModel sm 
            inner join Model m
              on m.Id = sm.ModelId
            where sm.FederatedViewId = @id";

        /// <summary>
        /// Same shape as GetViewSql but for every view in a project. The model result also returns
        /// FederatedViewId so the reader can hand each model to its own view in memory.
        /// </summary>
        private const string GetViewsByProjectSql = @"
            declare @useApprovalWorkFlow bit
            set @useApprovalWorkFlow = 0 --false by default
            if exists (select * from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow')
            select @useApprovalWorkFlow = 
                    case when LOWER(Value) = 'true' then 1 else 0 end
                    from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow'
            select fv.*, p.Name ProjectName
            ,case when @useApprovalWorkflow = 0 then 1 else p.IsApproved end as IsProjectApproved
            ,tg.Id, tg.Name, tg.Properties SerializedProperties            
            from FederatedView fv
			inner join Project p
				on fv.ProjectId = p.Id
			left outer join TakeoffGrouping tg
				on fv.TakeoffGroupingId = tg.id
            where p.Id = @projectId

            select sm.Id, sm.SerializedModelFilters, sm.FederatedViewId,  m.Name ModelName, m.Id ModelId, m.Datasource, m.ActiveVersionId 
            from FederatedViewSelectedModel sm 
            inner join Model m
              on m.Id = sm.ModelId
			inner join FederatedView fv
			  on sm.FederatedViewId = fv.Id
            where fv.ProjectId = @projectId";

        /// <summary>
        /// Like GetViewsByProjectSql, but both result sets keep only views whose SharingPolicy is
        /// greater than 0.
        /// </summary>
        private const string GetSharedViewsByProjectSql = @"
            declare @useApprovalWorkFlow bit
            set @useApprovalWorkFlow = 0 --false by default
            if exists (select * from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow')
            select @useApprovalWorkFlow = 
                    case when LOWER(Value) = 'true' then 1 else 0 end
                    from ConfigurationSetting where SettingKey = 'UseApprovalWorkflow'
            select fv.*, p.Name ProjectName
            ,case when @useApprovalWorkflow = 0 then 1 else p.IsApproved end as IsProjectApproved 
            ,tg.Id, tg.Name, tg.Properties SerializedProperties
            from FederatedView fv
			inner join Project p
				on fv.ProjectId = p.Id
			left outer join TakeoffGrouping tg
				on fv.TakeoffGroupingId = tg.id
            where fv.SharingPolicy > 0 and p.Id = @projectId 

            select sm.Id, sm.SerializedModelFilters, sm.FederatedViewId,  m.Name ModelName, m.Id ModelId, m.Datasource, m.ActiveVersionId 
            from FederatedViewSelectedModel sm 
            inner join Model m
              on m.Id = sm.ModelId
			inner join FederatedView fv
			  on sm.FederatedViewId = fv.Id
            where fv.SharingPolicy > 0 and fv.ProjectId = @projectId";

        /// <summary>
        /// SerializedAdditionalFilters is always stored as '[]' and SharingPolicy is not in the
        /// column list. The trailing select returns the new identity cast to int, which Create
        /// reads with Query&lt;int&gt;().Single().
        /// </summary>
        private const string InsertViewSql = @"
            insert into FederatedView 
                (Name, [Description], IsReadOnly, IsVisible, ProjectId, DisciplineId, TakeoffGroupingId, SerializedVisibilityRules, SerializedAdditionalColumns, SerializedAdditionalFilters, ThumbnailId, SerializedViewState, SerializedColorization, SerializedViewpoints, Serialized2dViewpoints)
            values 
                (@Name, @Description, @IsReadOnly, @IsVisible, @ProjectId, @DisciplineId, @TakeoffGroupingId, @SerializedVisibilityRules, @SerializedAdditionalColumns, '[]', @ThumbnailId, @SerializedViewState, @SerializedColorization, @SerializedViewpoints, @Serialized2dViewpoints)
            
			select cast(scope_identity() as int)
            ";

        /// <summary>
        /// The model link is always inserted with an empty '[]' filter list, so filters on the
        /// object passed in are not stored. The new identity is returned the same way as in
        /// InsertViewSql.
        /// </summary>
        private const string InsertModelSql = @"
			insert into FederatedViewSelectedModel
				(FederatedViewId, ModelId, SerializedModelFilters)
			values
				(@FederatedViewId, @ModelId, '[]')

			select cast(scope_identity() as int)
		";

        /// <summary>
        /// Rewrites every editable column of the view and resets SerializedAdditionalFilters to
        /// '[]'. ProjectId is not in the set list, so this statement cannot move a view to another
        /// project.
        /// </summary>
        private const string UpdateViewSql = @"
			update FederatedView 
			set 
				Name = @Name, 
				[Description] = @Description, 
				IsReadOnly = @IsReadOnly, 
				IsVisible = @IsVisible, 
                DisciplineId = @DisciplineId,
				TakeoffGroupingId = @TakeoffGroupingId, 
				SerializedVisibilityRules = @SerializedVisibilityRules,
				SerializedAdditionalFilters = '[]',
				SerializedAdditionalColumns = @SerializedAdditionalColumns,
                ThumbnailId = @ThumbnailId,
                SharingPolicy = @SharingPolicy,
                SerializedSharingSettings  = @SerializedSharingSettings,
                SerializedViewState = @SerializedViewState,
                SerializedColorization = @SerializedColorization,
                SerializedViewpoints = @SerializedViewpoints,
                Serialized2dViewpoints = @Serialized2dViewpoints
			where Id = @Id
		";

        private const string UpdateModelSql = @"
			update FederatedViewSelectedModel
			set
				SerializedModelFilters = '[]',                
			where ModelId = @modelId 
				and FederatedViewId = @federatedViewId
		";

        /// <summary>
        /// Gives one row for each pair of a requested view and a requested version whose model is
        /// selected in that view. The filters come from the selected-model row. Dapper expands both
        /// list parameters into "in (...)" lists.
        /// </summary>
        private const string GetVersionFiltersSql = @"
			select 
				mv.Id as VersionId, 
				v.FederatedViewId as ViewId,
				v.SerializedModelFilters as SerializedFilters
            from FederatedViewSelectedModel v
            inner join ModelVersion mv on mv.ModelId = v.ModelId
            where v.FederatedViewId in @viewIds and mv.Id in @versionIds";

		/// <summary>
		/// Legacy counterpart of GetVersionFiltersSql that reads from TakeoffView, where a view is
		/// tied directly to one ModelId and carries its own SerializedFilters.
		/// </summary>
		private const string GetVersionFiltersLegacySql = @"
			select 
				mv.Id as VersionId, 
				v.Id as ViewId,
				v.SerializedFilters as SerializedFilters
            from TakeoffView v
            inner join ModelVersion mv on mv.ModelId = v.ModelId
            where v.Id in @viewIds and mv.Id in @versionIds";

        /// <summary>
        /// {0} is filled by Update with a comma-separated list of integer model ids, for example
        /// "1,3"; the view id stays a bound parameter.
        /// </summary>
        private const string DeleteModelSql = @"
			delete from FederatedViewSelectedModel
			where ModelId in ({0})
				and FederatedViewId = @federatedViewId
		";

        private const string DeleteViewSql = @"
			delete from FederatedView where id = @Id";

        /// <summary>
        /// Changes only the two sharing columns and leaves the rest of the view row untouched.
        /// </summary>
        private const string UpdateSharingSql = @"            
            update FederatedView set SharingPolicy = @sharingPolicy, SerializedSharingSettings = @sharingSettings where Id = @id";

        /// <summary>
        /// {0} becomes a row list such as "(3),(7)". A share that already exists for the same view,
        /// user and client has its SharedDate refreshed; any other view gets a new SharedView row.
        /// OUTPUT returns the affected rows as the first result set, and the second set loads the
        /// views with their groupings for attaching to the shares.
        /// </summary>
        private const string CreateSharedViewsSql = @"
merge into dbo.SharedView as Target
    using (
	VALUES {0}
  ) 
   as Source(FederatedViewId)
  on 
  Target.FederatedViewId = Source.FederatedViewId
	and Target.SharedByUserId = @userId
	and Target.ClientId = @clientId
  when MATCHED  then
	update set SharedDate = getutcdate()
  when NOT MATCHED then 
  insert  (FederatedViewId, ClientId, SharedByUserName, SharedByUserId) 
  values(source.FederatedViewId, @clientId, @userName, @userId)
  OUTPUT $action, inserted.*;

select fv.*, p.Name ProjectName, tg.Id, tg.Name, tg.Properties SerializedProperties
    from FederatedView fv
	inner join Project p
		on fv.ProjectId = p.Id
	left outer join TakeoffGrouping tg
		on fv.TakeoffGroupingId = tg.id
    where fv.Id in @viewIds";

        /// <summary>
        /// First result: the share row for the token, joined to its view and project, with p.Id
        /// exposed as ProjectId. Second result: the selected models of that view, reached through
        /// the same token.
        /// </summary>
        private const string GetSharedViewSql = @"
select sv.*, fv.*, p.Name as ProjectName, p.Id as ProjectId from dbo.[SharedView] sv 
inner join dbo.[FederatedView] fv on sv.FederatedViewId = fv.Id 
inner join Project p on fv.ProjectId = p.Id	
where sv.ShareToken = @token

select sm.Id, sm.SerializedModelFilters, sm.FederatedViewId,  m.Name ModelName, m.Id ModelId, m.Datasource, m.ActiveVersionId 
from FederatedViewSelectedModel sm 
inner join Model m
    on m.Id = sm.ModelId
inner join FederatedView fv on sm.FederatedViewId = fv.Id
inner join SharedView sv on sv.FederatedViewId = fv.Id
where sv.ShareToken = @token";

        /// <summary>
        /// One view can have several share tokens, one for each SharedView row.
        /// </summary>
        private const string GetSharedViewTokensSql = "select ShareToken from SharedView where FederatedViewId = @id";

        /// <summary>
        /// Category names that get special handling in ConvertFilterToRule when they appear in an
        /// excluding CategoryName filter. The match is exact and case-sensitive.
        /// </summary>
        private readonly List<string> _ignoreProperties = new List<string> { "Detail Items", "Furniture", "Parts", "Rooms", "Spaces" };

        /// <summary>
        /// Looks up the discipline named 'Other'. GetDefaultDisciplineId calls First on the result,
        /// which throws when no such row exists.
        /// </summary>
        private string _defaultDisciplineQuery = "select Id from Discipline where Name = 'Other'";

        public FederatedViewRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The stored procedure migrates the legacy view and returns rows whose first Id is the new
        /// federated view. First() throws when it returns nothing. The view is then reloaded
        /// through GetView, so filter conversion can also run here.
        /// </summary>
        public FederatedView Import(TakeoffView takeoffView)
        {
            var viewParms = new { Id = takeoffView.Id, WriteToDatabase = true, UpgradeToXyz = true };
            return GetView(_connection.Query<dynamic>("MigrateTakeoffViewToFederatedView", viewParms, commandType: CommandType.StoredProcedure).First().Id);
        }
        public async Task<FederatedView> ImportAsync(TakeoffView takeoffView)
        {
            var viewParms = new { Id = takeoffView.Id, WriteToDatabase = true, UpgradeToXyz = true };
            var results = await _connection.QueryAsync<dynamic>("MigrateTakeoffViewToFederatedView", viewParms, commandType: CommandType.StoredProcedure);
            return await GetViewAsync(results.First().Id);
        }

        /// <summary>
        /// Loads the stored view and then applies the legacy filter conversion. Returns null for an
        /// unknown id, because GetInsightView passes null through.
        /// </summary>
        public FederatedView GetView(int id)
        {
            return GetInsightView(GetOriginalView(id));
        }

        public async Task<FederatedView> GetViewAsync(int id)
        {
            var originalView = await GetOriginalViewAsync(id);
            return await GetInsightViewAsync(originalView);
        }

        /// <summary>
        /// Loads the view exactly as stored, with no conversion. Update calls it to read the
        /// current row. Returns null when the id is not found, and in that case the second result
        /// set is never read.
        /// </summary>
        public FederatedView GetOriginalView(int id)
        {
            using (var multi = _connection.QueryMultiple(GetViewSql, new { id }))
            {
                // The split at "id" starts the second object at the grouping's Id column, so
                // tg.Id, Name and SerializedProperties fill the FederatedGrouping and the lambda
                // attaches it to the view.
                var view = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id").SingleOrDefault();

                if (view != null)
                {
                    view.SelectedModels = multi.Read<FederatedViewSelectedModel>().ToList();
                } 
                return view;
            }
        }

        public async Task<FederatedView> GetOriginalViewAsync(int id)
        {
            using (var multi = await _connection.QueryMultipleAsync(GetViewSql, new { id }))
            {
                var view = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id").SingleOrDefault();

                if (view != null)
                {
                    view.SelectedModels = (await multi.ReadAsync<FederatedViewSelectedModel>()).ToList();
                }
                return view;
            }
        }

        /// <summary>
        /// Iterator method: no SQL runs until the caller enumerates, and the grid reader stays open
        /// until enumeration ends or the enumerator is disposed. Both result sets are read before
        /// the loop starts.
        /// </summary>
        public IEnumerable<FederatedView> GetProjectViews(int projectId)
        {
            using (var multi = _connection.QueryMultiple(GetViewsByProjectSql, new { projectId }))
            {
                var views = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id");

                var models = multi.Read<FederatedViewSelectedModel>().ToList();
                foreach (var view in views)
                {
                    // Hands out models by FederatedViewId. A view with no selected models gets an
                    // empty list, not null.
                    view.SelectedModels = models.Where(m => m.FederatedViewId == view.Id).ToList();
                    yield return GetInsightView(view);
                }
            }
        }

        /// <summary>
        /// Unlike the synchronous version, this one materialises every converted view into a list
        /// before returning, so the reader is disposed when the task completes.
        /// </summary>
        public async Task<IEnumerable<FederatedView>> GetProjectViewsAsync(int projectId)
        {
            using (var multi = await _connection.QueryMultipleAsync(GetViewsByProjectSql, new { projectId }))
            {
                var views = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id");

                var models = (await multi.ReadAsync<FederatedViewSelectedModel>()).ToList();
                var result = new List<FederatedView>();
                foreach (var view in views)
                {
                    view.SelectedModels = models.Where(m => m.FederatedViewId == view.Id).ToList();
                    result.Add(await GetInsightViewAsync(view));
                }
                return result;
            }
        }

        /// <summary>
        /// Iterator like GetProjectViews, limited to views with a SharingPolicy greater than 0.
        /// </summary>
        public IEnumerable<FederatedView> GetProjectShareableViews(int projectId)
        {
            using (var multi = _connection.QueryMultiple(GetSharedViewsByProjectSql, new { projectId }))
            {
                var views = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id");

                var models = multi.Read<FederatedViewSelectedModel>();
                foreach (var view in views)
                {
                    view.SelectedModels = models.Where(m => m.FederatedViewId == view.Id).ToList();
                    yield return GetInsightView(view);
                }
            }
        }

        /// <summary>
        /// Async counterpart that returns a fully built list of shareable views, each passed
        /// through GetInsightViewAsync.
        /// </summary>
        public async Task<IEnumerable<FederatedView>> GetProjectShareableViewsAsync(int projectId)
        {
            using (var multi = await _connection.QueryMultipleAsync(GetSharedViewsByProjectSql, new { projectId }))
            {
                var views = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id");

                var models = await multi.ReadAsync<FederatedViewSelectedModel>();
                var result = new List<FederatedView>();
                foreach (var view in views)
                {
                    view.SelectedModels = models.Where(m => m.FederatedViewId == view.Id).ToList();
                    result.Add(await GetInsightViewAsync(view));
                }
                return result;
            }
        }

        /// <summary>
        /// Builds the VALUES row list from the ids. For example, ids [3, 7] give "(3),(7)", and the
        /// merge shares both views. Each returned SharedView gets its FederatedView matched by id,
        /// or null when no view row matched.
        /// </summary>
        public IEnumerable<SharedView> CreateSharedViews(User user, int projectId, IEnumerable<int> viewIds, string clientId = null)
        {
            var idTable = string.Join(",", viewIds.Select(x => $"({x})"));
            var query = StringExtensionsCore.Formatter(CreateSharedViewsSql, idTable);

            using (var multi = _connection.QueryMultiple(query, new { clientId, userName = user.Name, userId = user.Id, viewIds }))
            {
                var sharedViews = multi.Read<SharedView>();
                var federatedViews = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id");

                // The share rows are collected before the reader is closed.
                var result = new List<SharedView>();
                foreach (var view in sharedViews)
                {
                    // Each share is matched to its view by FederatedViewId from the second result
                    // set.
                    view.FederatedView = federatedViews.FirstOrDefault(f => f.Id == view.FederatedViewId);
                    result.Add(view);
                }
                return result;
            }
        }
        /// <summary>
        /// Async counterpart of CreateSharedViews that uses the same merge SQL and attaches views
        /// the same way.
        /// </summary>
        public async Task<IEnumerable<SharedView>> CreateSharedViewsAsync(User user, int projectId, IEnumerable<int> viewIds, string clientId = null)
        {
            var idTable = string.Join(",", viewIds.Select(x => $"({x})"));
            var query = StringExtensionsCore.Formatter(CreateSharedViewsSql, idTable);

            using (var multi = await _connection.QueryMultipleAsync(query, new { clientId, userName = user.Name, userId = user.Id, viewIds }))
            {
                var sharedViews = await multi.ReadAsync<SharedView>();
                var federatedViews = multi.Read<FederatedView, FederatedGrouping, FederatedView>((v, g) =>
                {
                    v.Grouping = g;
                    return v;
                }, "id");

                var result = new List<SharedView>();
                foreach (var view in sharedViews)
                {
                    view.FederatedView = federatedViews.FirstOrDefault(f => f.Id == view.FederatedViewId);
                    result.Add(view);
                }
                return result;
            }
        }

        /// <summary>
        /// Conversion runs only when the view has no visibility rules and still carries legacy
        /// filters, either at view level or on any selected model. Conversion mutates the same
        /// instance, and Update then persists it. A view that already has rules, or has no filters
        /// at all, is returned unchanged and nothing is written.
        /// </summary>
        public FederatedView GetInsightView(FederatedView view)
        {
            if (view == null)
            {
                return view;
            }
            var newView = view;
            if (view.VisibilityRules == null ||
                    !view.VisibilityRules.Rules.Any())
            {
                if (view.AdditionalFilters.Any() || view.SelectedModels.Any(model => model.ModelFilters.Any()))
                {
                    newView = ConvertFiltersToRules(view);
                    // Saving right away means later loads find rules and skip conversion. Update
                    // also clears stored additional filters to '[]'.
                    Update(newView);
                }
            }
            return newView;
        }

        /// <summary>
        /// Async twin of GetInsightView with the same conditions. It persists through UpdateAsync.
        /// </summary>
        public async Task<FederatedView> GetInsightViewAsync(FederatedView view)
        {
            if (view == null)
            {
                return view;
            }
            var newView = view;
            if (view.VisibilityRules == null ||
                    !view.VisibilityRules.Rules.Any())
            {
                if (view.AdditionalFilters.Any() || view.SelectedModels.Any(model => model.ModelFilters.Any()))
                {
                    newView = ConvertFiltersToRules(view);
                    await UpdateAsync(newView);
                }
            }
            return newView;
        }

        /// <summary>
        /// Mutates the given view in place and returns that same instance. Legacy filters are
        /// cleared and the generated rules are appended to VisibilityRules, which is created when missing.
        /// </summary>
        private FederatedView ConvertFiltersToRules(FederatedView view)
        {
            // Logs the view and project before converting, and logs each serialized filter list
            // below, so the original filters stay on record after they are cleared.
            Logger.LogInformation("ConvertFiltersToRules for view " + view.Id + ": \"" + view.Name + "\" on project " + view.ProjectId + ": \"" + view.ProjectName + "\"");
            // rules collects per-model rules, viewRules holds view-level filters before they are
            // copied to each model, and mergeDisabled holds rules that bypass the constraint
            // folding below.
            var rules = new RuleSet();
            var viewRules = new RuleSet();
            var mergeDisabled = new RuleSet();
            if (view.AdditionalFilters.Any())
            {
                Logger.LogInformation("ConvertFiltersToRules for view " + view.Id + ": AdditionalFilters = " + view.SerializedAdditionalFilters);
                foreach (var filter in view.AdditionalFilters.Select(filter => ConvertFilterToRule(filter)))
                {
                    CombineNewRule(viewRules, filter);
                }
                // Clearing the legacy filters on the object keeps later loads from converting the
                // same view again.
                view.AdditionalFilters.Clear();
            }
            // Merge-disabled view-level rules are moved out before the per-model copy, so they
            // stay single global rules. For example, an "isnot Rooms" CategoryName filter has no
            // target and ends up here.
            mergeDisabled.Rules.AddRange(viewRules.Rules.FindAll(r => r.MergeDisabled));
            viewRules.Rules.RemoveAll(mergeDisabled.Rules.Contains);

            // With exactly one selected model, excluding filters for the ignored categories on
            // that model become global (TargetId null) and therefore merge-disabled.
            var convertDefaultRulesToGlobal = view.SelectedModels.Count == 1;
            foreach (var selectedModel in view.SelectedModels)
            {
                Logger.LogInformation("ConvertFiltersToRules for view " + view.Id + ": SelectedModel " + selectedModel.Id + ": ModelId " + selectedModel.ModelId + ": ModelFilters = " + selectedModel.SerializedModelFilters);
                var currentModelId = selectedModel.ModelId;
                foreach (var rule in viewRules.Rules)
                {
                    // Each remaining view-level rule is copied once for each model with its own
                    // condition list, so merging conditions into one model's rule does not change
                    // another's.
                    var modelRule = new Rule { TargetId = currentModelId, IsExcluded = rule.IsExcluded, Property = rule.Property, PropertyType = rule.PropertyType, Conditions = new List<Condition>(rule.Conditions) };
                    CombineNewRule(rules, modelRule);
                }
                foreach (var rule in selectedModel.ModelFilters.Select(filter => ConvertFilterToRule(filter, currentModelId, convertDefaultRulesToGlobal)))
                {
                    // Only rules that ConvertFilterToRule left without a target go to
                    // mergeDisabled; every other model filter joins the per-model rules.
                    CombineNewRule(rule.TargetId == null ? mergeDisabled : rules, rule);
                }
                selectedModel.ModelFilters.Clear();
            }

            // Collects the distinct properties of non-excluded rules in their first-seen order.
            var properties = new List<string>();
            foreach (var rule in rules.Rules.Where(rule => !rule.IsExcluded && !properties.Contains(rule.Property)))
            {
                properties.Add(rule.Property);
            }
            // With two or more distinct properties, one rule becomes primary and every other
            // non-excluded rule is folded into it as a Constraint. For example, CategoryName Is
            // Walls and Level Is L1 on one model leave one CategoryName rule with a Level
            // constraint. The First call always finds a match, because at least two non-excluded
            // rules exist at this point.
            if (properties.Count > 1)
            {
                // The primary rule is the first non-excluded CategoryName rule. When no included
                // rule uses CategoryName, it is simply the first non-excluded rule.
                var primaryRule = rules.Rules.First(rule => !rule.IsExcluded && (rule.Property == "CategoryName" || !properties.Contains("CategoryName")));
                var removeRules = rules.Rules.Where(rule => !rule.IsExcluded && !rule.Equals(primaryRule)).ToList();
                foreach (var rule in removeRules)
                {
                    // Removing from rules.Rules inside this loop works because removeRules was
                    // copied into a separate list first.
                    primaryRule.Constraints.Add(new Constraint(rule.Property, rule.PropertyType, rule.IsExcluded, rule.Conditions.ToArray()));
                    rules.Rules.Remove(rule);
                }
            }
            // Every merge-disabled rule gets one more condition, Is "Parts", added to its list.
            foreach (var rule in mergeDisabled.Rules)
            {
                rule.Conditions.Add(new Condition(Operator.Is, "Parts"));
            }
            // VisibilityRules is created when missing. Merge-disabled rules are placed ahead of
            // the other converted rules.
            view.VisibilityRules ??= new RuleSet();
            view.VisibilityRules.Rules.AddRange(mergeDisabled.Rules);
            view.VisibilityRules.Rules.AddRange(rules.Rules);
            return view;
        }

        /// <summary>
        /// Rules that match on target, merge flag, exclusion, property and property type are
        /// combined. The new conditions are appended to the first such rule; otherwise the rule is
        /// added as-is. For example, two "CategoryName is Walls" and "CategoryName is Doors"
        /// filters on one model give one rule with two conditions. The same ruleset is returned.
        /// </summary>
        private RuleSet CombineNewRule(RuleSet ruleset, Rule rule)
        {
            var primaryRule = ruleset.Rules.Find(r =>
                                    r.TargetId == rule.TargetId &&
                                    r.MergeDisabled == rule.MergeDisabled &&
                                    r.IsExcluded == rule.IsExcluded &&
                                    r.Property == rule.Property &&
                                    r.PropertyType == rule.PropertyType);
            if (primaryRule != null)
            {
                primaryRule.Conditions.AddRange(rule.Conditions);
            }
            else
            {
                ruleset.Rules.Add(rule);
            }
            return ruleset;
        }

        private Rule ConvertFilterToRule(FilterRule filter, int? targetId = null, bool convertDefaultRulesToGlobal = false)
        {
            // Example: Property CategoryName, Operator "isnot", Value "Rooms", no Type. This gives
            // IsExcluded true, PropertyType String, Operator.Is and value "Rooms", so
            // isIgnoreProperty below is true.
            var rule = new Rule(filter.Property, GetPropertyTypeFromFilter(filter))
            {
                TargetId = targetId,
                MergeDisabled = false,
                IsExcluded = GetIsExcludedFromFilter(filter),
                Property = filter.Property,
                PropertyType = GetPropertyTypeFromFilter(filter),
                Conditions = new List<Condition> {
                    new Condition(GetOperatorFromFilter(filter), GetValueFromFilter(filter), GetPrecisionFromFilter(filter))
                }
            };
            // The check uses the raw filter value, before the quote-entity replacement in
            // GetValueFromFilter.
            var isIgnoreProperty = rule.IsExcluded && rule.Property == "CategoryName" && _ignoreProperties.Contains(filter.Value);
            // When called from the single-model path, an ignored-category exclusion drops its
            // model target and becomes global.
            if (convertDefaultRulesToGlobal && isIgnoreProperty)
            {
                rule.TargetId = null;
            }
            // Any ignored-category exclusion without a target is marked MergeDisabled. This covers
            // view-level filters and filters made global above.
            if (rule.TargetId == null && isIgnoreProperty)
            {
                rule.MergeDisabled = true;
            }
            return rule;
        }

        /// <summary>
        /// Negation is carried by IsExcluded rather than by the operator; each negative operator
        /// maps to a positive Operator in GetOperatorFromFilter. Operator must be non-null, because
        /// ToLower is called on it directly here and in the other helpers.
        /// </summary>
        private bool GetIsExcludedFromFilter(FilterRule filter)
        {
            switch (filter.Operator.ToLower())
            {
                case "isnot":
                case "notlike":
                case "notequals":
                case "isnotblank":
                    return true;
                default:
                    return false;
            }
        }

        private PropertyType GetPropertyTypeFromFilter(FilterRule filter)
        {
            // An explicit Type wins: "string" in any case gives String, and any other non-empty
            // type gives Numeric.
            if (!String.IsNullOrEmpty(filter.Type))
            {
                if (filter.Type.ToLower() == "string")
                {
                    return PropertyType.String;
                }
                return PropertyType.Numeric;
            }
            // Without a type, the equality, blank and comparison operators imply Numeric. "is",
            // "isnot", "like", "notlike" and unknown operators imply String.
            switch (filter.Operator.ToLower())
            {
                case "equals":
                case "notequals":
                case "isnotblank":
                case "isblank":
                case "greaterthan":
                case "lessthan":
                case "greaterthanorequal":
                case "lessthanorequal":
                    return PropertyType.Numeric;
                default:
                    return PropertyType.String;
            }
        }

        private Operator GetOperatorFromFilter(FilterRule filter)
        {
            // "like" and "notlike" map to Contains, and each comparison maps to its own operator.
            // Every other value, including unrecognised ones, falls through to Is.
            switch (filter.Operator.ToLower())
            {
                case "like":
                case "notlike":
                    return Operator.Contains;
                case "greaterthan":
                    return Operator.GreaterThanStrict;
                case "lessthan":
                    return Operator.LessThanStrict;
                case "greaterthanorequal":
                    return Operator.GreaterThanOrEqual;
                case "lessthanorequal":
                    return Operator.LessThanOrEqual;
                case "is":
                case "equals":
                case "isnotblank":
                case "isnot":
                case "notequals":
                default:
                    return Operator.Is;
            }
        }

        private string GetValueFromFilter(FilterRule filter)
        {
            // Blank tests ignore the stored value and use the "(blank)" marker, so "isnotblank"
            // becomes an excluded Is "(blank)" rule.
            switch (filter.Operator.ToLower())
            {
                case "isblank":
                case "isnotblank":
                    return "(blank)";
            }

            // A null value stays null. Otherwise each &quot; entity becomes a literal double
            // quote; for example, 12&quot; becomes 12".
            return filter.Value == null ? filter.Value : filter.Value.Replace("&quot;", "\"");
        }

        private int? GetPrecisionFromFilter(FilterRule filter)
        {
            // Precision has a minimum of 2: 0 becomes 2, 4 stays 4, and null stays null.
            return filter.Precision == null ? null : (int?)(Math.Max((int)filter.Precision, 2));
        }

        /// <summary>
        /// Creates the view row and its model links in one transaction, writing the new ids back
        /// into the passed objects. If any step throws, Complete is never reached and the scope
        /// rolls the inserts back. VisibilityRules must be non-null, because UpdateInstanceSets
        /// reads it.
        /// </summary>
        public FederatedView Create(FederatedView view)
        {
            // A DisciplineId of 0 means none was chosen, so the cached 'Other' discipline is used.
            // The lookup runs before the transaction opens.
            if (view.DisciplineId == 0)
            {
               view.DisciplineId = GetDefaultDisciplineId();
            }
            using (var transaction = new TransactionScope())
            {
                // New views are always stored as not read-only and visible, whatever the object
                // holds.
                var viewParms = new { view.Name, view.Description, view.ProjectId, view.DisciplineId, IsReadOnly = false, IsVisible = true, TakeoffGroupingId = view.Grouping?.Id, view.SerializedAdditionalColumns, view.SerializedVisibilityRules, view.ThumbnailId, view.SerializedViewState, view.SerializedColorization, view.SerializedViewpoints, view.Serialized2dViewpoints };
                view.Id = _connection.Query<int>(InsertViewSql, viewParms).Single();
                foreach (var selectedModel in view.SelectedModels)
                {
                    // Each model link needs the new view id, which exists only after the view
                    // insert.
                    selectedModel.FederatedViewId = view.Id;
                    selectedModel.Id = _connection.Query<int>(InsertModelSql, selectedModel).Single();
                }
                UpdateInstanceSets(view);
                transaction.Complete();
            }
            return view;
        }

        /// <summary>
        /// Async twin of Create. The AsyncFlowOption lets the ambient transaction follow the
        /// awaits, so every awaited command still joins the scope.
        /// </summary>
        public async Task<FederatedView> CreateAsync(FederatedView view)
        {
            if (view.DisciplineId == 0)
            {
                view.DisciplineId = await GetDefaultDisciplineIdAsync();
            }
            using (var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                var viewParms = new { view.Name, view.Description, view.ProjectId, view.DisciplineId, IsReadOnly = false, IsVisible = true, TakeoffGroupingId = view.Grouping?.Id, view.SerializedAdditionalColumns, view.SerializedVisibilityRules, view.ThumbnailId, view.SerializedViewState, view.SerializedColorization, view.SerializedViewpoints, view.Serialized2dViewpoints };
                view.Id = (await _connection.QueryAsync<int>(InsertViewSql, viewParms)).Single();
                foreach (var selectedModel in view.SelectedModels)
                {
                    selectedModel.FederatedViewId = view.Id;
                    selectedModel.Id = (await _connection.QueryAsync<int>(InsertModelSql, selectedModel)).Single();
                }
                await UpdateInstanceSetsAsync(view);
                transaction.Complete();
            }
            return view;
        }

        /// <summary>
        /// The first call queries the 'Other' discipline and caches its id in the static field;
        /// later calls return the cache.
        /// </summary>
        private int GetDefaultDisciplineId()
        {
            if (_defaultDisciplineId == 0)
            {
                _defaultDisciplineId = _connection.Query<int>(_defaultDisciplineQuery).First();
            }
            return _defaultDisciplineId;
        }

        private async Task<int> GetDefaultDisciplineIdAsync()
        {
            if (_defaultDisciplineId == 0)
            {
                var results = await _connection.QueryAsync<int>(_defaultDisciplineQuery);
                _defaultDisciplineId = results.First();
            }
            return _defaultDisciplineId;
        }

        /// <summary>
        /// Writes the view's fields, adds missing model links, removes dropped ones and rebuilds
        /// instance sets, all in one transaction. The stored row must exist, because its IsReadOnly
        /// and IsVisible flags are read from it. These two flags can therefore never be changed
        /// through this method.
        /// </summary>
        public virtual void Update(FederatedView view)
        {
            if (view.DisciplineId == 0)
            {
                view.DisciplineId = GetDefaultDisciplineId();
            }
            using (var transaction = new TransactionScope())
            {
                // Reading the stored view first gives the old model list that the removal step
                // below compares against.
                var original = GetOriginalView(view.Id);
                _connection.Execute(UpdateViewSql, new { view.Id, view.Name, view.Description, view.DisciplineId, original.IsReadOnly, original.IsVisible, TakeoffGroupingId = view.Grouping?.Id, view.SerializedAdditionalColumns, view.SerializedVisibilityRules, view.ThumbnailId, view.SharingPolicy, view.SerializedSharingSettings, view.SerializedViewState, view.SerializedColorization, view.SerializedViewpoints, view.Serialized2dViewpoints });

                // Only links that are not in the table yet are inserted. Existing links, including
                // their stored filters, are left as they are.
                foreach (var model in view.SelectedModels)
                {
                    model.FederatedViewId = view.Id;
                    // The model object itself is the parameter source, so its FederatedViewId and
                    // ModelId fill @federatedViewId and @modelId.
                    var existingModel = _connection.Query("select * from FederatedViewSelectedModel where FederatedViewId = @federatedViewId and ModelId = @modelId", model).FirstOrDefault();
                    if (existingModel == null)
                    {
                        model.Id = _connection.Query<int>(InsertModelSql, model).Single();
                    }
                }
                // Finds stored models that are absent from the new list. For example, stored
                // {1,2,3} and new {2,4}: 4 is inserted above and "1,3" is deleted here.
                var removeModels = original.SelectedModels.Where(oldModel => view.SelectedModels.All(newModel => oldModel.ModelId != newModel.ModelId)).Select(oldModel => oldModel.ModelId.ToString()).ToArray();
                if (removeModels.Length > 0)
                {
                    var modelIdsString = string.Join(",", removeModels);
                    _connection.Execute(StringExtensionsCore.Formatter(DeleteModelSql, modelIdsString), new { federatedViewId = view.Id });
                }

                UpdateInstanceSets(view);
                transaction.Complete();
            }
        }

        /// <summary>
        /// Async twin of Update with the same steps and the same order. The transaction flows
        /// across awaits.
        /// </summary>
        public virtual async Task UpdateAsync(FederatedView view)
        {
            if (view.DisciplineId == 0)
            {
                view.DisciplineId = await GetDefaultDisciplineIdAsync();
            }
            using (var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                var original = await GetOriginalViewAsync(view.Id);
                await _connection.ExecuteAsync(UpdateViewSql, new { view.Id, view.Name, view.Description, view.DisciplineId, original.IsReadOnly, original.IsVisible, TakeoffGroupingId = view.Grouping?.Id, view.SerializedAdditionalColumns, view.SerializedVisibilityRules, view.ThumbnailId, view.SharingPolicy, view.SerializedSharingSettings, view.SerializedViewState, view.SerializedColorization, view.SerializedViewpoints, view.Serialized2dViewpoints });

                foreach (var model in view.SelectedModels)
                {
                    model.FederatedViewId = view.Id;
                    var result = await _connection.QueryAsync("select * from FederatedViewSelectedModel where FederatedViewId = @federatedViewId and ModelId = @modelId", model);
                    var existingModel = result.FirstOrDefault();
                    if (existingModel == null)
                    {
                        model.Id = (await _connection.QueryAsync<int>(InsertModelSql, model)).Single();
                    }
                }
                var removeModels = original.SelectedModels.Where(oldModel => view.SelectedModels.All(newModel => oldModel.ModelId != newModel.ModelId)).Select(oldModel => oldModel.ModelId.ToString()).ToArray();
                if (removeModels.Length > 0)
                {
                    var modelIdsString = string.Join(",", removeModels);
                    await _connection.ExecuteAsync(StringExtensionsCore.Formatter(DeleteModelSql, modelIdsString), new { federatedViewId = view.Id });
                }

                await UpdateInstanceSetsAsync(view);
                transaction.Complete();
            }
        }

        /// <summary>
        /// Rebuilds the view's links to instance sets. Old links are always deleted first. When any
        /// instance rule has GUID-reference conditions, links are inserted for the matching
        /// InstanceSet rows in the same batch. With no GUIDs, the view ends up with no links.
        /// </summary>
        private void UpdateInstanceSets(FederatedView view)
        {
            var instanceSetsSql = @"
DELETE FROM dbo.FederatedViewInstanceSet WHERE FederatedViewId = @viewId
";
            var guids = view.VisibilityRules.InstanceRules.SelectMany(r => r.Conditions.Where(c => c.IsGuidReference()).Select(v => v.Value)).ToArray();
            if (guids.Any())
            {
                instanceSetsSql += @"INSERT INTO dbo.FederatedViewInstanceSet (FederatedViewId, InstanceSetId) 
                      SELECT @viewId, Id
                      FROM dbo.InstanceSet WHERE [Guid] in @guids";
            }
            // Dapper expands @guids into an "in" list. GUIDs with no matching InstanceSet row add
            // no link.
            _connection.Execute(instanceSetsSql, new { viewId = view.Id, guids });
        }

        /// <summary>
        /// Async twin of UpdateInstanceSets with the same delete-then-insert batch.
        /// </summary>
        private async Task UpdateInstanceSetsAsync(FederatedView view)
        {
            var instanceSetsSql = @"
DELETE FROM dbo.FederatedViewInstanceSet WHERE FederatedViewId = @viewId
";
            var guids = view.VisibilityRules.InstanceRules.SelectMany(r => r.Conditions.Where(c => c.IsGuidReference()).Select(v => v.Value)).ToArray();
            if (guids.Any())
            {
                instanceSetsSql += @"INSERT INTO dbo.FederatedViewInstanceSet (FederatedViewId, InstanceSetId) 
                      SELECT @viewId, Id
                      FROM dbo.InstanceSet WHERE [Guid] in @guids";
            }
            await _connection.ExecuteAsync(instanceSetsSql, new { viewId = view.Id, guids });
        }

        /// <summary>
        /// Positive ids are federated views and negative ids are legacy TakeoffView ids; zero is
        /// dropped. For example, [5, -12, 0] queries view 5 and legacy view 12. Legacy results are
        /// negated back to -12, so callers see the ids they passed. This is an iterator, so the
        /// queries run only on enumeration.
        /// </summary>
        public IEnumerable<ViewVersionFilterGroup> GetVersionFilters(IEnumerable<int> viewIds, IEnumerable<int> versionIds)
        {
            var versionIdList = versionIds.ToList();
            var ids = viewIds.ToList();
            var viewIdList = ids.Where(id => id > 0).ToList();
            var takeoffViewIds = ids.Where(id => id < 0).Select(Math.Abs).ToList();

            if (viewIdList.Count > 0)
            {
                foreach (var result in _connection.Query<dynamic>(GetVersionFiltersSql, new { viewIds = viewIdList, versionIds = versionIdList }))
                {
                    yield return new ViewVersionFilterGroup
                    {
                        VersionId = result.VersionId,
                        ViewId = result.ViewId,
                        VersionFilters = result.SerializedFilters == null ? new List<FilterRule>() : Newtonsoft.Json.JsonConvert.DeserializeObject<List<FilterRule>>(result.SerializedFilters)
                    };
                }
            }

            if (takeoffViewIds.Count > 0) {
                foreach (var result in _connection.Query<dynamic>(GetVersionFiltersLegacySql, new { viewIds = takeoffViewIds, versionIds = versionIdList }))
                {
                    yield return new ViewVersionFilterGroup
                    {
                        VersionId = result.VersionId,
                        ViewId = -(result.ViewId),
                        VersionFilters = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FilterRule>>(result.SerializedFilters)
                    };
                }
            }
        }

        /// <summary>
        /// Only the object's Id is used to find the row to delete.
        /// </summary>
        public void Delete(FederatedView view)
        {
            _connection.Execute(DeleteViewSql, view);
        }

        public void Delete(int id)
        {
            _connection.Execute(DeleteViewSql, new { Id = id });
        }

        public async Task DeleteAsync(int id)
        {
            await _connection.ExecuteAsync(DeleteViewSql, new { Id = id });
        }

        /// <summary>
        /// Stores the policy number as-is and the settings as JSON. SharingPolicy above 0 is what
        /// the shareable-view queries select on.
        /// </summary>
        public void SetSharing(int id, int sharingPolicy, FederatedView.ComponentsVisible sharingSettings)
        {
            _connection.Execute(UpdateSharingSql, new { id, sharingPolicy, sharingSettings = sharingSettings.ToJson() });
        }

        public async Task SetSharingAsync(int id, int sharingPolicy, FederatedView.ComponentsVisible sharingSettings)
        {
            await _connection.ExecuteAsync(UpdateSharingSql, new { id, sharingPolicy, sharingSettings = sharingSettings.ToJson() });
        }

        /// <summary>
        /// Returns null for an unknown token, in which case the models result is not read.
        /// Otherwise the view's selected models are attached without filter conversion.
        /// </summary>
        public SharedView GetSharedView(Guid token)
        {
            using (var multi = _connection.QueryMultiple(GetSharedViewSql, new { token }))
            {
                // The split at "id" separates the SharedView columns from the FederatedView
                // columns, and the lambda attaches the view to the share.
                var view = multi.Read<SharedView, FederatedView, SharedView>((s, f) =>
                {
                    s.FederatedView = f;
                    return s;
                }, "id").FirstOrDefault();

                if (view != null)
                {
                    var models = multi.Read<FederatedViewSelectedModel>().ToList();
                    view.FederatedView.SelectedModels = models;
                }
                return view;
            }
        }
        /// <summary>
        /// Async twin of GetSharedView. It awaits only the query; both result sets are read with
        /// the synchronous grid methods.
        /// </summary>
        public async Task<SharedView> GetSharedViewAsync(Guid token)
        {
            using (var multi = await _connection.QueryMultipleAsync(GetSharedViewSql, new { token }))
            {
                var view = multi.Read<SharedView, FederatedView, SharedView>((s, f) =>
                {
                    s.FederatedView = f;
                    return s;
                }, "id").FirstOrDefault();

                if (view != null)
                {
                    var models = multi.Read<FederatedViewSelectedModel>().ToList();
                    view.FederatedView.SelectedModels = models;
                }
                return view;
            }
        }

        /// <summary>
        /// Returns every share token recorded for the view, or an empty sequence when the view has
        /// never been shared.
        /// </summary>
        public IEnumerable<Guid> GetSharedViewTokens(int id)
        {
            var result = _connection.Query<Guid>(GetSharedViewTokensSql, new { id });
            return result;
        }

        public async Task<IEnumerable<Guid>> GetSharedViewTokensAsync(int id)
        {
            var result = await _connection.QueryAsync<Guid>(GetSharedViewTokensSql, new { id });
            return result;
        }
    }
}
