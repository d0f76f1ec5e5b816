/*
 * Writes audit events to the AuditEvent table and reads them back with Dapper, using the one
 * injected connection for every call. On the write path, CreateAudit or CreateAuditAsync fills in
 * missing details: the source comes from the app-name claim, project info comes from an
 * IAuditProject target, and the result defaults to success. Helpers build the user and client
 * details, the target is converted to XML, and the row is inserted; any failure is logged and
 * returned as false. On the read path, a WHERE clause, from an EventsFilter or built here, is
 * appended to a shared SELECT with an optional TOP, and each row is split into the event and its
 * user, client and result parts. Each public member has a sync and an async form that share the
 * same SQL constants, and one extra query reports monthly project activity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Assemble.Common.Articles;
using Assemble.Common.Auditing;
using Assemble.Common.Core.Security;
using Assemble.Common.Dto.Auditing;
using Assemble.Common.Dto.Auditing.Interfaces;
using Assemble.Common.Extensions;
using Assemble.Common.Security;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects.AuditEvents;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Public.Data;
using Assemble.Public.Logging;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using AuditEvent = Assemble.Domain.Entities.AuditEvent;
using EventResult = Assemble.Domain.Entities.EventResult;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Has no state beyond the injected connection and request context, so every insert and query
    /// runs directly on the same connection, with no transaction opened here.
    /// </summary>
    public class AuditEventRepository : IAuditEventRepository
    {
        private readonly IDbConnection _connection;
        /// <summary>
        /// Table alias used in the FROM clause of AuditEventSelectSql; QueryAuditEvents puts it in
        /// place of the placeholder in caller WHERE clauses so filter columns can be qualified as
        /// "A.".
        /// </summary>
        private const string Alias = "A";
        private readonly IUserRequestContext _userRequestContext;

        /// <summary>
        /// Static and shared by all instances; used only to log warnings for audit failures and for
        /// user-context switches.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger Logger =
            LoggerFactoryWrapper.GetCurrentClassLogger();


        public AuditEventRepository(IDbConnection connection, IUserRequestContext userRequestContext)
        {
            _userRequestContext = userRequestContext;
            _connection = connection;
        }

        /// <summary>
        /// Returns true once the row is inserted and false if any step throws, so an audit failure
        /// never reaches the caller's work. Every argument except type is optional, and the body
        /// gives defaults for missing values.
        /// </summary>
        public bool CreateAudit(
            EventType type,
            object target = null,
            DateTime? eventTime = null,
            string source = null,
            EventResult result = null,
            AuditModules module = AuditModules.API,
            int? projectId = null,
            string projectName = null,
            User userContext = null,
            IHeaderDictionary requestHeaders = null)
        {
            try
            {
                var principal = _userRequestContext.User;

                // A blank or whitespace source is replaced by the caller's app-name claim from the
                // current principal, so an explicit source always takes precedence over the claim.
                if (string.IsNullOrWhiteSpace(source))
                {
                    //Get AppName from claim...
                    source = principal.GetClaim(AssembleClaimTypes.Oauth.AppName);
                }

                //try to get Project Info from target for certain non-project-specific requests
                if (!projectId.HasValue && projectName == null && target is IAuditProject)
                {
                    // Project details are taken from the target only when neither projectId nor
                    // projectName was passed; if either one was given, both are left as the caller
                    // passed them and the target is not consulted.
                    var projTarget = (IAuditProject)target;
                    projectId = projTarget.ProjectId;
                    projectName = projTarget.ProjectName;
                }

                //inserts
                var audit = new AuditEvent
                {
                    Recorded = DateTime.UtcNow,
                    User = GetAuditUserFromContext(principal, userContext, type),
                    ClientInfo = GetClientInfo(principal, requestHeaders),
                    EventType = type,
                    EventTime = eventTime.HasValue ? eventTime.Value : DateTime.UtcNow,
                    EventSource = source,
                    Module = module.ToString(),
                    Result = result ?? new EventResult
                    {
                        Result = AuditResult.Success,
                        ResultText = "Success"
                    },
                    Target = target.ConvertObjectToXml(!(target is BaseAuditingObject || target is Public.Data.PublicObject) ? type.ToString() : null),
                    ProjectId = projectId,
                    ProjectName = projectName

                };
                
                // Runs inside the try, so a database error is logged as a warning and turned into
                // a false return, like any failure while building the event.
                Insert(audit);
            }
            catch (Exception e)
            {
                //swallow any exceptions as audit event creation should not be critical to other activity
                Logger.LogWarning(e, $"Error creating audit event for type {type}. No audit record was written.");
                // The exception is not rethrown; callers learn of the failure only through this
                // false return and the log entry.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Async twin of CreateAudit with identical defaulting and error handling; only the insert
        /// is awaited. Changes to defaults should be made in both methods so the two paths keep
        /// writing the same rows.
        /// </summary>
        public async Task<bool> CreateAuditAsync(
            EventType type,
            object target = null,
            DateTime? eventTime = null,
            string source = null,
            EventResult result = null,
            AuditModules module = AuditModules.API,
            int? projectId = null,
            string projectName = null,
            User userContext = null,
            IHeaderDictionary requestHeaders = null)
        {
            try
            {
                // The principal is read from the request context on each call rather than stored,
                // so each audit reflects the user of the request in which it is created.
                var principal = _userRequestContext.User;

                if (string.IsNullOrWhiteSpace(source))
                {
                    //Get AppName from claim...
                    source = principal.GetClaim(AssembleClaimTypes.Oauth.AppName);
                }

                //try to get Project Info from target for certain non-project-specific requests
                if (!projectId.HasValue && projectName == null && target is IAuditProject)
                {
                    var projTarget = (IAuditProject)target;
                    projectId = projTarget.ProjectId;
                    projectName = projTarget.ProjectName;
                }

                //inserts
                var audit = new AuditEvent
                {
                    Recorded = DateTime.UtcNow,
                    User = GetAuditUserFromContext(principal, userContext, type),
                    ClientInfo = GetClientInfo(principal, requestHeaders),
                    EventType = type,
                    EventTime = eventTime.HasValue ? eventTime.Value : DateTime.UtcNow,
                    EventSource = source,
                    Module = module.ToString(),
                    Result = result ?? new EventResult
                    {
                        Result = AuditResult.Success,
                        ResultText = "Success"
                    },
                    Target = target.ConvertObjectToXml(!(target is BaseAuditingObject || target is Public.Data.PublicObject) ? type.ToString() : null),
                    ProjectId = projectId,
                    ProjectName = projectName

                };

                // The await sits inside the try, so a failing insert also ends in a logged warning
                // and a false result instead of a faulted task.
                await InsertAsync(audit);
            }
            catch (Exception e)
            {
                //swallow any exceptions as audit event creation should not be critical to other activity
                Logger.LogWarning(e, $"Error creating audit event for type {type}. No audit record was written.");
                // As in the sync version, the exception ends here, and the event type in the log
                // message is the only record of what was lost.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Header details take precedence over the principal. All three add-in headers must be
        /// non-blank; otherwise the client details are read from the principal, or an empty
        /// ClientInfo is created when there is no principal.
        /// </summary>
        private ClientInfo GetClientInfo(IPrincipal principal, IHeaderDictionary requestHeaders)
        {
            ClientInfo clientInfo = null;
            //see if client is in request header
            if (requestHeaders != null)
            {
                // A missing header gives empty StringValues, whose ToString is an empty string, so
                // absent headers fail the blank check below instead of throwing.
                var hostName = requestHeaders["AddInHostInfoName"].ToString();
                var hostFlavor = requestHeaders["AddInHostInfoFlavor"].ToString();
                var hostVersion = requestHeaders["AddInHostInfoVersion"].ToString();

                if (!string.IsNullOrWhiteSpace(hostName) && !string.IsNullOrWhiteSpace(hostFlavor) && !string.IsNullOrWhiteSpace(hostVersion))
                {
                    // Name joins host name and flavor with " : ", for example "H" and "F" give "H
                    // : F". Address is a fixed marker, not an IP address, for these clients.
                    clientInfo = new ClientInfo
                    {
                        Address = "From Add-In",
                        Name = hostName + " : " + hostFlavor,
                        Version = hostVersion
                    };
                }
            }

            //otherwise build from principal
            clientInfo ??= principal == null ? new ClientInfo() : principal.GetClientInfo();
            // Built only when requestHeaders is null or one of the three headers is blank, because
            // ??= keeps a ClientInfo already made from the headers.
            return clientInfo;
        }

        /// <summary>
        /// Starts from the principal's audit user, or an empty user when there is no principal, and
        /// replaces it completely with the explicit userContext when one is given.
        /// </summary>
        private AuditUserDto GetAuditUserFromContext(IPrincipal principal, User userContext, EventType type)
        {
            var auditUser = principal != null
                ? principal.GetAuditUserDto()
                : new AuditUserDto
                {
                    Email = "",
                    Name = ""
                };

            // userContext.Profile must not be null here, since its Id and AccountId are read; a
            // null Profile throws, and the caller's catch turns that into a false return.
            if (userContext != null)
            {
                //log a warning to see if we find out why user is being switched
                if (!string.IsNullOrEmpty(auditUser.Email) && !auditUser.Email.Equals(userContext.Email, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Logged only when the principal has a non-empty email that differs from the
                    // context email under a culture-aware, case-insensitive comparison, so "A@x"
                    // against "a@x" logs nothing.
                    Logger.LogWarning($"User context for audit event {type} changed from current user {auditUser.Email} to {userContext.Email}");
                }
                // The context user fully replaces the principal's user, so no field from the
                // principal survives, even when the context leaves one null.
                auditUser = new AuditUserDto
                {
                    Id = userContext.Profile.Id,
                    Email = userContext.Email,
                    Name = userContext.Name,
                    AccountId = userContext.Profile.AccountId
                };
            }
            return auditUser;
        }


        /// <summary>
        /// Flattens the event into the insert parameters: User, ClientInfo and Result are
        /// dereferenced, so all three must be set. EventName and EventGroup are not set by
        /// CreateAudit, so the entity's own values for them are written.
        /// </summary>
        private void Insert(AuditEvent audit)
        {
            // Each anonymous property feeds the @ parameter of the same name in
            // AuditEventInsertSql; the renamed ones, such as ProfileId and IpAddress, exist
            // because the nested objects' property names differ from the column names.
            _connection.Execute(AuditEventInsertSql, new
            {
                audit.Recorded,
                audit.EventType,
                audit.EventSource,
                audit.EventName,
                audit.EventTime,
                audit.EventGroup,
                audit.Module,
                audit.Target,

                audit.ProjectId,
                audit.ProjectName,

                ProfileId = audit.User.Id,
                audit.User.AccountId,
                AccountEmail = audit.User.Email,
                AccountName = audit.User.Name,

                IpAddress = audit.ClientInfo.Address,
                Client = audit.ClientInfo.Name,
                ClientVersion = audit.ClientInfo.Version,

                audit.Result.Result,
                audit.Result.ResultText
                
            });
            
        }
        
        /// <summary>
        /// Same parameter mapping as Insert, run through ExecuteAsync; the two lists must be kept
        /// identical to AuditEventInsertSql.
        /// </summary>
        private async Task InsertAsync(AuditEvent audit)
        {
            await _connection.ExecuteAsync(AuditEventInsertSql, new
            {
                audit.Recorded,
                audit.EventType,
                audit.EventSource,
                audit.EventName,
                audit.EventTime,
                audit.EventGroup,
                audit.Module,
                audit.Target,

                audit.ProjectId,
                audit.ProjectName,

                ProfileId = audit.User.Id,
                audit.User.AccountId,
                AccountEmail = audit.User.Email,
                AccountName = audit.User.Name,

                IpAddress = audit.ClientInfo.Address,
                Client = audit.ClientInfo.Name,
                ClientVersion = audit.ClientInfo.Version,

                audit.Result.Result,
                audit.Result.ResultText
                
            });
            
        }

        /// <summary>
        /// The filter supplies the WHERE text, its parameter object and an optional row limit; all
        /// three pass through unchanged, and a null Limit means no TOP.
        /// </summary>
        public IEnumerable<AuditEvent> GetEventsByEventsRequestFilter(EventsFilter filter)
        {
            return QueryAuditEvents(filter.SqlWhereClause, filter.SqlParametersObject, filter.Limit);
        }
        
        public async Task<IEnumerable<AuditEvent>> GetEventsByEventsRequestFilterAsync(EventsFilter filter)
        {
            return await QueryAuditEventsAsync(filter.SqlWhereClause, filter.SqlParametersObject, filter.Limit);
        }
        
        
        /// <summary>
        /// Builds the full query as the SELECT from AuditEventSelectSql, then the caller's WHERE
        /// text, which may also carry ORDER BY. whereClause must not be null, because Replace is
        /// called on it.
        /// </summary>
        private IEnumerable<AuditEvent> QueryAuditEvents(
            string whereClause,
            object parameters = null,
            int? topN = null)
        {
            // topN of 5 gives "TOP 5", and a null topN gives an empty string, so all matching rows
            // are returned.
            var top = topN.HasValue ? $"TOP {topN}" : string.Empty;
            // Only the exact "{ALIAS_PLACEHOLDER}" token is replaced, turning it into "A.", which
            // matches the alias after FROM in the SELECT.
            whereClause = whereClause.Replace("{ALIAS_PLACEHOLDER}", $"{Alias}.");

            // Passes the TOP text to Formatter together with the select text, whose SELECT keyword
            // is followed by a {0} slot.
            var sqlText = $"\r\n               {AuditEventSelectSql.Formatter(top)}" +
                          $"\r\n               {whereClause}";

            // Multi-maps each row into four objects. The split points are the aliased columns
            // ProfileId as Id, IpAddress as Address, and Result, so the event gets Id through
            // ProjectName and the other three get the remaining columns in order.
            return _connection.Query(
                                  sql: sqlText,
                                  map: (AuditEvent auditEvent,
                                          AuditUserDto auditUser,
                                          ClientInfo clientInfo,
                                          EventResult eventResult) =>
                                      {
                                          // The mapped parts are attached to the event, so callers
                                          // get one AuditEvent with User, ClientInfo and Result
                                          // filled in.
                                          auditEvent.User = auditUser;
                                          auditEvent.ClientInfo = clientInfo;
                                          auditEvent.Result = eventResult;
                                          return auditEvent;
                                      },
                                  param: parameters,
                                  splitOn: "Id,Address,Result"
                                 );
        }
        
        
        /// <summary>
        /// Async twin of QueryAuditEvents with the same TOP handling, alias replacement and split
        /// columns; changes to the select list must keep both in step with splitOn.
        /// </summary>
        private async Task<IEnumerable<AuditEvent>> QueryAuditEventsAsync(
            string whereClause,
            object parameters = null,
            int? topN = null)
        {
            var top = topN.HasValue ? $"TOP {topN}" : string.Empty;
            whereClause = whereClause.Replace("{ALIAS_PLACEHOLDER}", $"{Alias}.");

            var sqlText = $"\r\n               {AuditEventSelectSql.Formatter(top)}" +
                          $"\r\n               {whereClause}";

            return await _connection.QueryAsync(
                                        sql: sqlText,
                                        map: (AuditEvent auditEvent,
                                                AuditUserDto auditUser,
                                                ClientInfo clientInfo,
                                                EventResult eventResult) =>
                                            {
                                                // The same attachment as in the sync mapper, so both
                                                // paths return equally filled events.
                                                auditEvent.User = auditUser;
                                                auditEvent.ClientInfo = clientInfo;
                                                auditEvent.Result = eventResult;
                                                return auditEvent;
                                            },
                                        param: parameters,
                                        splitOn: "Id,Address,Result"
                                       );
        }

        /// <summary>
        /// Gets events by a certain type, for a certain project(ordered by most recent, descending - default top 1).
        /// </summary>
        /// <param name="projectId">Project to filter events for.</param>
        /// <param name="eventType">EventType to filter events by.</param>
        /// <param name="top">Top N events to return, returns most recent events for specified Project and EventType filters.</param>
        /// <returns>A collection of audit events.</returns>
        public IEnumerable<AuditEvent> GetTopAuditEventsForProject(EventType eventType, int projectId, int top = 1)
        {
            // The event type is written as its integer value, and both numbers are interpolated
            // into the text; ORDER BY EventTime desc together with TOP returns the most recent
            // matches.
            var whereClause =
                $"              \r\n                where EventType = {(int)eventType} " +
                $"\r\n\t                and [ProjectId] = {projectId} " +
                "\r\n                order by EventTime desc";

            // Passes no parameter object, because the values are already in the SQL text; the
            // default top of 1 yields "TOP 1".
            return QueryAuditEvents(whereClause, null, top);
        }

        /// <summary>
        /// Gets events by a certain type, for a certain project(ordered by most recent, descending - default top 1).
        /// </summary>
        /// <param name="projectId">Project to filter events for.</param>
        /// <param name="eventType">EventType to filter events by.</param>
        /// <param name="top">Top N events to return, returns most recent events for specified Project and EventType filters.</param>
        /// <returns>A collection of audit events.</returns>
        public async Task<IEnumerable<AuditEvent>> GetTopAuditEventsForProjectAsync(EventType eventType, int projectId, int top = 1)
        {
            // Builds the same WHERE and ORDER BY text as the sync version, so both return the same
            // rows for the same input.
            var whereClause =
                $"              \r\n                where EventType = {(int)eventType} " +
                $"\r\n\t                and [ProjectId] = {projectId} " +
                "\r\n                order by EventTime desc";

            return await QueryAuditEventsAsync(whereClause, null, top);
        }

        /// <summary>
        /// Uses Dapper's non-generic Query, so each row comes back as a dynamic object with the
        /// columns named in the final SELECT of GetActiveProjectInfoSql.
        /// </summary>
        public IEnumerable<Object> GetActiveProjectInfo()
        {
            return _connection.Query(GetActiveProjectInfoSql);
        }
        
        /// <summary>
        /// Async form of GetActiveProjectInfo, running the same report query.
        /// </summary>
        public async Task<IEnumerable<Object>> GetActiveProjectInfoAsync()
        {
            return await _connection.QueryAsync(GetActiveProjectInfoSql);
        }


        /// <summary>
        /// Column order matters: splitOn expects the event columns first, then the user block
        /// starting at the aliased Id, the client block at Address, and the result block at Result.
        /// The alias A after the table name is what the placeholder replacement refers to.
        /// </summary>
        private const string AuditEventSelectSql = @"
                SELECT {0}
	               [Id]
                  ,[Recorded]
                  ,[EventType]
	              ,[EventSource]
                  ,[EventName]
                  ,[EventTime]
                  ,[EventGroup]
                  ,[Module]
                  ,[Target] 
                  ,[ProjectId]
                  ,[ProjectName]  
	              -- user
                  ,[ProfileId] as [Id]
                  ,[AccountId]
                  ,[AccountName] as [Name]
                  ,[AccountEmail] as [Email]
	              -- client info
                  ,[IpAddress] as [Address]
                  ,[Client] as [Name]
                  ,[ClientVersion] as [Version]
	              -- result
	              ,[Result]
                  ,[ResultText]
                FROM [dbo].[AuditEvent] A";

        /// <summary>
        /// The column list and the VALUES list are matched by position, and each @ name must match
        /// a property of the anonymous object built in Insert and InsertAsync.
        /// </summary>
        private const string AuditEventInsertSql = @"
                INSERT INTO [dbo].[AuditEvent] ([Recorded],[EventType],[EventSource],[EventName],[EventTime],[EventGroup],[Module],[Target],[ProjectId],[ProjectName]
	                ,[ProfileId],[AccountId],[AccountName],[AccountEmail],[IpAddress],[Client],[ClientVersion],[Result],[ResultText])
                  VALUES (@recorded, @eventType, @eventSource, @eventName, @eventTime, @eventGroup, @module, @target, @projectId, @projectName,
	                @profileId, @accountId, @accountName, @accountEmail, @ipAddress, @client, @clientVersion, @result, @resultText)";

        /// <summary>
        /// Reports activity per project per month over the previous and current month: for month M,
        /// the start is the first day of M-1 and the end is the last day of M. Sample projects,
        /// sample project names and two email domains are excluded. IsActive is 1 when a project
        /// has more than 9 events in a month (10 or more) and a positive ProjectId. IsCurrentMonth
        /// compares only the month number, and rows are sorted with current-month rows first, then
        /// by ActionsCount.
        /// </summary>
        private const string GetActiveProjectInfoSql = @"
                        DECLARE @startdate DATE, @enddate DATE
	                    SET @startdate = DATEADD(DAY, 1, EOMONTH(DATEADD(MONTH, -2, GETDATE())))
	                    SET @enddate = EOMONTH(DATEADD(MONTH, 0, GETDATE()))

	                    ;WITH  projectInfo as (
							                    SELECT ProjectId
									                    ,a.ProjectName
									                    ,a.IsArchived
									                    ,CASE WHEN a.[Month] = DATEPART(MONTH, getdate()) THEN 1 ELSE 0 END as IsCurrentMonth
									                    ,a.[Year]
									                    ,a.[Month]
									                    ,CASE WHEN COUNT(a.ProjectId) > 9 AND ProjectId > 0 AND ProjectId IS NOT NULL 
										                    THEN 1 ELSE 0 
									                    END AS IsActive
									                    ,COUNT(a.ProjectId) as ActionsCount
							                    FROM (
									                    SELECT 	a.ProjectId
											                    ,p.Name as ProjectName
											                    ,p.IsArchived
											                    ,YEAR(EventTime) as [Year]
											                    ,MONTH(EventTime) as [Month]
									                    FROM EventsView a
									                    RIGHT JOIN Project p on p.Id = a.ProjectId
									                    WHERE CAST(EventTime as date) BETWEEN @startdate AND @enddate
                                                                    AND p.IsSample = 0
                                                                    AND a.AccountEmail NOT LIKE '%@maker.example'
                                                                    AND a.AccountEmail NOT LIKE '%@partner.example'
                                                                    AND ProjectId IS NOT NULL
                                                                    AND ProjectName NOT IN ('Advanced Sample Project','Basic Sample Project','Sample Project')
							                    ) a
							                    GROUP BY ProjectId
									                    ,ProjectName
									                    ,IsArchived
									                    ,[Year]
									                    ,[Month] 
						                    )
		                    SELECT ProjectId
			                       ,ProjectName
			                       ,IsArchived
			                       ,IsCurrentMonth
			                       ,Year as EventYear
			                       ,Month as EventMonth
			                       ,ActionsCount
			                       ,IsActive
		                    FROM projectInfo
		                    ORDER BY IsCurrentMonth desc, ActionsCount desc	
            ";



    }
}
