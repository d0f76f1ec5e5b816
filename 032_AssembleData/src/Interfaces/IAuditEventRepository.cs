using Assemble.Common.Core;
using Assemble.Domain.BusinessObjects.AuditEvents;
using Assemble.Domain.Entities;
using Assemble.Public.Data;
using Microsoft.AspNetCore.Http;
using MicroOrm.Dapper.Repositories;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AuditEvent = Assemble.Domain.Entities.AuditEvent;
using EventResult = Assemble.Domain.Entities.EventResult;

namespace Assemble.Data.Interfaces
{
    /// <summary>
    /// Writes audit events and reads them back for reporting.
    /// </summary>
    public interface IAuditEventRepository
    {
        /// <summary>
        /// Records an event. Every argument except the type is optional, and the return value tells
        /// whether it was stored; eventTime is presumably the current time when left out. Request
        /// headers can be passed so the request's context is captured with the event.
        /// </summary>
        bool CreateAudit(EventType type, object target = null, DateTime? eventTime = null,
            string source = null, EventResult result = null, AuditModules module = AuditModules.Unknown,
            int? projectId = null, string projectName = null, User? userContext = null, IHeaderDictionary requestHeaders = null);

        Task<bool> CreateAuditAsync(EventType type, object target = null, DateTime? eventTime = null,
            string source = null, EventResult result = null, AuditModules module = AuditModules.Unknown,
            int? projectId = null, string projectName = null, User? userContext = null, IHeaderDictionary requestHeaders = null);

        /// <summary>
        /// Returns enumerable results of the AuditEvents table limited to <paramref name="filter"/> criteria.
        /// </summary>
        IEnumerable<AuditEvent> GetEventsByEventsRequestFilter(EventsFilter filter);
        /// <summary>
        /// Async form of GetEventsByEventsRequestFilter.
        /// </summary>
        Task<IEnumerable<AuditEvent>> GetEventsByEventsRequestFilterAsync(EventsFilter filter);

        /// <summary>
        /// Returns an enumeration of all <see cref="AuditEvent"/>s by <paramref name="eventType"/>, limited to the top event for each project.
        /// By default only returns the latest event.entity for each project. The limit can be increased via the <paramref name="top"/> parameter
        /// </summary>
        /// <param name="top">The number of most recent <see cref="AuditEvent"/>s to return per project</param>
        IEnumerable<AuditEvent> GetTopAuditEventsForProject(EventType eventType, int projectId, int top = 1);
        /// <summary>
        /// Async form of GetTopAuditEventsForProject.
        /// </summary>
        Task<IEnumerable<AuditEvent>> GetTopAuditEventsForProjectAsync(EventType eventType, int projectId, int top = 1);

        /// <summary>
        /// Returns an enumeration of active project info. This info is encapsulated using a dynamic object.
        /// </summary>
        /// <remarks>
        /// Remaining and Percent Complete is only meaningful for project migrations. Attempting to calculate this 
        /// information for any other type will not result in errors, but the calculations are meaningless.<br/>
        /// ProjectMigrations where the DataMapping has not completed will always have null Remaining and Percent Complete values.
        /// </remarks>
        IEnumerable<object> GetActiveProjectInfo();
        /// <summary>
        /// Async form of GetActiveProjectInfo.
        /// </summary>
        Task<IEnumerable<object>> GetActiveProjectInfoAsync();
    }
}
