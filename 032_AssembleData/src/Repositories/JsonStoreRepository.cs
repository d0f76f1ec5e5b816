/*
 * Stores and retrieves JSON text per project in the JSONStore table through Dapper, composing each
 * SQL statement as text and binding only the object type as the @Type parameter. Save first calls
 * Exists, which filters with the same where clause that Load and Delete use and writes the id of
 * the matched row into options.Id; that id is what the following Update requires. Load maps each
 * returned row back into a JsonOptions. Every database call logs the failure and then rethrows the
 * original exception.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Assemble.Public.Logging;
using Assemble.Data.Interfaces;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Saves and loads a serialized JSON string to a table called JSONStore
    /// </summary>
    public class JsonStoreRepository : IJsonStoreRepository
    {
        private readonly IDbConnection _connection;
        /// <summary>
        /// Written literally into the insert text, so a missing RefId or Type is stored as SQL
        /// NULL.
        /// </summary>
        private const string NULLSTRING = "NULL";
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        public JsonStoreRepository(IDbConnection connection)
        {
            _connection = connection;
        }


        /// <summary>
        /// Insert a new JSON string in the database. If a row exists the row will be updated.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="options"></param>
        public void Save(int projectId, JsonOptions options)
        {
            //Insert or update
            if (Exists(projectId, options))
            {
                // Works only because Exists has just put the matched row's id into options.Id.
                Update(projectId, options);
            }
            else
            {
                var sb = new StringBuilder();

                var refId = NULLSTRING;
                var type = NULLSTRING;
                if (options.RefId != null) refId = $"{options.RefId}";
                // RefId is written into the SQL as a number, while Type stays a placeholder bound
                // from the anonymous object passed to Execute; for example, RefId 7 and Type
                // "Wall" give values (projectId,7,@Type,'...').
                if (!string.IsNullOrEmpty(options.Type)) type = "@Type";

                // Single quotes are doubled so the JSON stays inside one SQL string literal, so
                // a'b becomes 'a''b'. No column list is given, so the four values must match the
                // table's column order.
                sb.Append($"insert into JSONStore values ({projectId},{refId},{type},'{options.JSON.Replace("'", "''")}')");

                //Insert
                try
                {
                    int result = _connection.Execute(sb.ToString(), new { options.Type });
                }

                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error saving JSON: " + options.JSON);
                    throw;
                }
            }
        }


        /// <summary>
        /// Update an existing JSON string
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="options"></param>
        public void Update(int projectId, JsonOptions options)
        {
            // Throws when called directly without an Id; reached through Save, Exists has already
            // filled it in.
            if (options.Id == null)
            {
                throw new ArgumentException("JSONStore Update requires the object Id (row id).");
            }

            var sb = new StringBuilder();
            // The row is chosen by Id alone, and only its JSON column changes.
            sb.Append($"update JSONStore set JSON = '{options.JSON.Replace("'", "''")}' where Id = {options.Id.Value}");

            try
            {
                int result = _connection.Execute(sb.ToString());
            }

            catch (Exception ex)
            {
                Logger.LogError(ex, "Error updating JSON: " + options.JSON);
                throw;
            }
        }

        
        /// <summary>
        /// Delete entries
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="options"></param>
        public void Delete(int projectId, JsonOptions options)
        {
            var sb = new StringBuilder();
            // With no Id, RefId or Type set, this deletes every row of the project.
            sb.Append($"delete from JSONStore {BuildWhereClause(projectId, options)}");

            try
            {
                int result = _connection.Execute(sb.ToString(), new { options.Type });
            }

            catch (Exception ex)
            {
                Logger.LogError(ex, "Error deleting JSON");
                throw;
            }
        }


        /// <summary>
        /// Loads a JSON string.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="options"></param>
        /// <returns>An IEnumerable of JSON Options</returns>
        public IEnumerable<JsonOptions> Load(int projectId, JsonOptions options)
        {
            var list = new List<JsonOptions>();
            var sb = new StringBuilder();
            string whereClause = BuildWhereClause(projectId, options);

            sb.Append($"select Id, ReferenceId, ObjectType, JSON from JSONStore {whereClause}");

            try
            {
                // Rows come back as dynamic objects, so the property names used below must match
                // the selected column names.
                var result = _connection.Query(sb.ToString(), new { options.Type });
                foreach (var x in result)
                {
                    list.Add(new JsonOptions()
                    {
                        Id = x.Id,
                        RefId = x.ReferenceId,
                        Type = x.ObjectType,
                        JSON = x.JSON
                    });
                }

                return list;
            }

            catch (Exception ex)
            {
                Logger.LogError(ex, "Error updating JSON");
                throw;
            }
        }


        string BuildWhereClause(int projectId, JsonOptions options)
        {
            List<string> queries = new List<string>();
            
            if (options.Id != null)
                queries.Add($"Id = {options.Id.Value}");

            if (options.RefId != null)
                queries.Add($"ReferenceId = {options.RefId.Value}");

            if (!string.IsNullOrEmpty(options.Type))
                queries.Add("ObjectType = @Type");

            if (queries.Count > 0)
                return $"where ProjectId = {projectId} and {String.Join(" and ", queries)}";

            return $"where ProjectId = {projectId}";
        }


        /// <summary>
        /// When several rows match, top 1 picks one of them, and its id overwrites options.Id as a
        /// side effect. If options.Id is already set, it becomes one of the filters.
        /// </summary>
        bool Exists(int projectId, JsonOptions options)
        {
            var sb = new StringBuilder();
            var where = BuildWhereClause(projectId, options);
            sb.Append($"select top 1 Id from JSONStore {where}");

            try
            {
                var result = _connection.Query<int>(sb.ToString(), new { options.Type });
                if (result.Count() > 0)
                {
                    options.Id = result.First();
                    return true;
                }

                // When nothing matches, options.Id is left unchanged.
                return false;
            }

            catch (Exception ex)
            {
                Logger.LogError(ex , "Error checking if JSON exists");
                throw;
            }
        }
    }
}
