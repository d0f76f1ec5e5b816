/*
 * Holds the filter for an audit event query and turns it into a SQL where/order-by fragment plus a
 * parameter object whose member names match the fragment's @ names. It is filled from defaults,
 * from a single event type, or from an EventsRequestViewModel. For a request, ValidateRequest
 * parses and checks the stream type, limit, comma-separated types and users, and date bounds, and
 * throws EventsErrorException on bad input. After a batch is read, NextRequest moves
 * StreamPosition past the returned ids, so the same instance yields the following batch.
 */
using Assemble.Common.Services.Events;
using Assemble.Domain.BusinessObjects.AuditEvents;
using Newtonsoft.Json;
using Assemble.Domain.Exceptions;
using Assemble.Common.Services.Events;
using Assemble.Domain.Utility;
using Assemble.Public.Data;
using static Assemble.Public.Data.EventGroups;
using SortDirection = Assemble.Domain.Utility.SortDirection;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlTypes;
using System.Linq;

namespace Assemble.Domain.BusinessObjects.AuditEvents
{
    public class EventsFilter
    {
        /// <summary>
        /// The admin stream's where clause keeps only types below this value. ValidateRequest
        /// rejects parsed types above it unless the stream is assemble.
        /// </summary>
        private const int MaxAdminEventType = 999;

        public string StreamType { get; set; } = EventsApiStreamType.Admin;

        [Range(0, 2000, ErrorMessage = "Value must be between {0} and {1}")]
        public int Limit { get; set; } = 100;

        public UniqueEventIdentifier StreamPosition { get; set; } = new UniqueEventIdentifier { DbId = 0, EventId = 0 };

        public IList<EventType> EventTypes { get; set; } = new List<EventType>();

        /// <summary>
        /// Both dates default to the SQL datetime limits, so the EventTime bounds that are always
        /// emitted do not narrow results until set.
        /// </summary>
        [SqlDateRange]
        public DateTime CreatedAfter { get; set; } = SqlDateTime.MinValue.Value;

        [SqlDateRange]
        public DateTime CreatedBefore { get; set; } = SqlDateTime.MaxValue.Value;

        /// <summary>
        /// Used to filter model version events
        /// </summary>
        public IList<string> Users { get; set; } = new List<string>();

        public EventsFilter() { }

        public EventsFilter(EventType? eventType = null)
        {
            if (eventType != null)
            {
                EventTypes.Add((EventType)eventType);
            }
        }

        /// <summary>
        /// this() applies the defaults first, then ValidateRequest overwrites them from the
        /// request. A null identifier becomes position 0.
        /// </summary>
        public EventsFilter(EventsRequestViewModel viewModel, UniqueEventIdentifier identifier = null) : this()
        {
            identifier ??= new UniqueEventIdentifier { EventId = 0 };
            ValidateRequest(viewModel, identifier);
        }

        public EventGroup? EventGroup { get; set; } = null;

        /// <summary>
        /// ValidateRequest never sets this, so request-built filters stay Asc unless it is changed
        /// directly.
        /// </summary>
        public SortDirection SortDirection { get; set; } = SortDirection.Asc;

        /// <summary>
        /// A value of 0 or less adds no project clause.
        /// </summary>
        public int ProjectId { get; set; }


        #region Internal - Used by Repositories

        /// <summary>
        /// Used for the 'result' query string
        /// </summary>
        [JsonIgnore]
        public string Result { get; set; }

        /// <summary>
        /// Rebuilt on every read, so it reflects the current properties, including a StreamPosition
        /// moved by NextRequest.
        /// </summary>
        [JsonIgnore]
        public string SqlWhereClause { get => BuildSqlWhereClause(); }

        [JsonIgnore]
        public object SqlParametersObject
        {
            // Member names must match the @ names in SqlWhereClause. eventTypes and emails are
            // lists used by the "in" clauses.
            get =>
                new
                {
                    position = StreamPosition.EventId,
                    eventTypes = EventTypes,
                    emails = Users,
                    projectId = ProjectId,
                    createdAfter = CreatedAfter,
                    createdBefore = CreatedBefore,
                    result = Result
                };
        }

        /// <summary>
        /// Since the Sql scripts share common querying logic drop the alias, simple!
        /// </summary>
        private string BuildSqlWhereClause()
        {
            var clauses = new List<string>();

            // Ascending always adds a lower bound (Id >= 0 on a fresh filter). Descending adds an
            // upper bound only once the position is above 0, so the first descending query is not
            // capped.
            bool ascending = SortDirection == SortDirection.Asc;
            if (ascending)
            {
                clauses.Add("Id >= @position");
            }
            else if (StreamPosition.EventId > 0)
            {
                clauses.Add("Id <= @position");
            }

            // The assemble stream adds no type bound and the admin stream keeps types below 999.
            // Any other value adds nothing.
            switch (StreamType)
            {
                case EventsApiStreamType.Assemble:
                    break;
                case EventsApiStreamType.Admin:
                    clauses.Add($"EventType < {MaxAdminEventType}");
                    break;
            }

            if (EventTypes.Any())
            {
                clauses.Add("EventType in @eventTypes");
            }

            if (Users.Any())
            {
                clauses.Add("AccountEmail in @emails");
            }

            if (ProjectId > 0)
            {
                clauses.Add("ProjectId = @projectId");
            }

            // Always emitted, so clauses is never empty and the where branch below is always
            // taken.
            clauses.Add("EventTime >= @createdAfter");
            clauses.Add("EventTime <= @createdBefore");

            if (Result != null)
            {
                clauses.Add("ResultText = @result");
            }

            // For example, a fresh ascending admin filter gives "where Id >= @position and
            // EventType < 999 and EventTime >= @createdAfter and EventTime <= @createdBefore order
            // by {ALIAS_PLACEHOLDER}Id Asc".
            var whereClause = clauses.Any() ? @"
                where " + string.Join("\n\t\t\t\t and ", clauses) : string.Empty;

            // The enum member's name is written straight into the SQL as the direction keyword.
            // {ALIAS_PLACEHOLDER} is left in the text unreplaced.
            string direction = $" {SortDirection}";
            var orderByClause = "order by {ALIAS_PLACEHOLDER}Id" + direction;

            return whereClause + @"
                " + orderByClause;
        }
        #endregion

        protected void ValidateRequest(
            EventsRequestViewModel requestViewModel,
            UniqueEventIdentifier identifier)
        {
            if (requestViewModel.StreamType == null || !EventsApiStreamType.IsValid(requestViewModel.StreamType))
            {
                throw new EventsErrorException("Invalid StreamType specified. StreamType must be set to admin_logs.");
            }
            else
            {
                // Stores the canonical constant, so the switch in BuildSqlWhereClause matches
                // regardless of the request's letter case.
                StreamType = EventsApiStreamType.GetStreamType(requestViewModel.StreamType);
            }

            // The identifier instance itself is kept, so NextRequest later changes the caller's
            // object too.
            StreamPosition = identifier;

            // A null Limit keeps the default of 100. Otherwise the value must be between 1 and
            // 2000 inclusive.
            if (requestViewModel.Limit != null)
            {
                if (requestViewModel.Limit < 1 || requestViewModel.Limit > 2000)
                    throw new EventsErrorException("Invalid Limit specified. Valid values are between 1 and 2000.");

                Limit = (int)requestViewModel.Limit;
            }


            // Each comma-separated entry is parsed as an EventType name or number, ignoring case.
            // Blank entries are skipped and a repeated type is added once. One unparsable entry
            // fails the whole request.
            if (!string.IsNullOrWhiteSpace(requestViewModel.Types))
            {
                var eventTypes = requestViewModel.Types.Split(',');
                foreach (var type in eventTypes.Where(type => !string.IsNullOrWhiteSpace(type)))
                {
                    if (Enum.TryParse(type, true, out EventType eventType))
                    {
                        if ((int)eventType > MaxAdminEventType && StreamType != EventsApiStreamType.Assemble)
                        {
                            throw new EventsErrorException("Invalid event type filter specified");
                        }
                        if (!EventTypes.Contains(eventType))
                        {
                            EventTypes.Add(eventType);
                        }
                    }
                    else
                    {
                        throw new EventsErrorException("Invalid event type filter specified");
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(requestViewModel.Users))
            {
                // Spaces are removed and the text is lowercased before splitting, so entries that
                // differ only in case or spacing collapse to one. An entry counts as valid if it
                // contains "@".
                var emailAddresses = requestViewModel.Users.Replace(" ", string.Empty).ToLower().Split(',');
                foreach (var email in emailAddresses.Where(user => !string.IsNullOrWhiteSpace(user)))
                {
                    if (!email.Contains("@"))
                    {
                        throw new EventsErrorException("Invalid user email specified.");
                    }
                    else if (!Users.Contains(email))
                    {
                        Users.Add(email);
                    }
                }
            }

            // CreatedAfter is checked only against the SQL minimum, and CreatedBefore only against
            // the SQL maximum.
            if (requestViewModel.CreatedAfter != null)
            {
                if (requestViewModel.CreatedAfter < SqlDateTime.MinValue.Value)
                    throw new EventsErrorException("Invalid Created After date specified. Must be greater than " + SqlDateTime.MinValue);

                CreatedAfter = (DateTime)requestViewModel.CreatedAfter;
            }

            if (requestViewModel.CreatedBefore != null)
            {
                if (requestViewModel.CreatedBefore > SqlDateTime.MaxValue.Value)
                    throw new EventsErrorException("Invalid Created Before date specified. Must be less than " + SqlDateTime.MaxValue);

                CreatedBefore = (DateTime)requestViewModel.CreatedBefore;
            }
        }

        /// <summary>
        /// Continues from the highest id for ascending order and the lowest for descending. For
        /// example, ids 5, 9 and 7 give position 10 ascending and 4 descending. With no ids the
        /// filter is returned unchanged.
        /// </summary>
        public EventsFilter NextRequest(params int[] ids)
        {
            int lastEventId = 0;

            if (!ids.Any())
            {
                return this;
            }

            lastEventId = SortDirection == SortDirection.Asc ? ids.Max() : ids.Min();

            return NextRequest(lastEventId);
        }

        /// <summary>
        /// Steps one past lastEventId in the sort direction, so the inclusive &gt;= or &lt;= clause
        /// skips the last returned event. This mutates StreamPosition and returns this same
        /// instance.
        /// </summary>
        public EventsFilter NextRequest(int lastEventId)
        {
            if (SortDirection == SortDirection.Asc)
            {
                StreamPosition.EventId = lastEventId + 1;
            }
            else
            {
                StreamPosition.EventId = lastEventId - 1;
            }

            return this;
        }
    }
}
