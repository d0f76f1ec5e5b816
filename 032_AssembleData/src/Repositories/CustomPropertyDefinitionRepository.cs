/*
 * Loads custom property definitions with their Category and DimensionType through one SQL query
 * that LEFT JOINs both tables. Dapper multi-mapping then splits each row into three objects and
 * attaches the two related ones to the definition. Public lookups pass a WHERE or ORDER BY clause
 * to a shared private helper, in sync and async forms. Query errors are logged and rethrown.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;

using Dapper;

using MicroOrm.Dapper.Repositories;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    public class CustomPropertyDefinitionRepository : DapperRepository<CustomPropertyDefinition>, ICustomPropertyDefinitionRepository
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        /// <summary>
        /// Dapper splits multi-mapped rows on columns named Id by default. The C.* and DT.*
        /// sections are therefore cut where each table's Id column starts.
        /// </summary>
        private string CpdQuery = 
            @"SELECT CPD.*, C.*, DT.*
                                      FROM CustomPropertyDefinition CPD
                                      LEFT JOIN Category C on C.Id = CPD.CategoryId
                                      LEFT JOIN DimensionType DT on DT.Id = CPD.DimensionTypeId";

        public CustomPropertyDefinitionRepository(IDbConnection connection)
            : base(connection)
        {
        }

        public IEnumerable<CustomPropertyDefinition> GetByCategory(Category category)
        {
            if (category == null)
            {
                throw new ArgumentNullException(nameof(category));
            }

            // The filter is on the joined C.Id, so definitions with no matching category are never
            // returned.
            return Get("WHERE C.Id = @categoryId", new { categoryId = category.Id });
        }

        public async Task<IEnumerable<CustomPropertyDefinition>> GetByCategoryAsync(Category category)
        {
            if (category == null)
            {
                throw new ArgumentNullException(nameof(category));
            }

            return await GetAsync("WHERE C.Id = @categoryId", new { categoryId = category.Id });
        }

        public IEnumerable<CustomPropertyDefinition> GetAll()
        {
            // Rows come back grouped by CategoryId; there is no filter.
            return Get("ORDER BY CategoryId");
        }

        public async Task<IEnumerable<CustomPropertyDefinition>> GetAllAsync()
        {
            return await GetAsync("ORDER BY CategoryId");
        }

        private IEnumerable<CustomPropertyDefinition> Get(string clause, object param = null)
        {
            try
            {
                return Connection.Query<CustomPropertyDefinition, Category, DimensionType, CustomPropertyDefinition>(
                    $"{CpdQuery} {clause}",
                    (cpd, c, dt) =>
                    {
                        // Because of the LEFT JOINs, c or dt is null when the definition has no
                        // matching category or dimension type.
                        cpd.Category = c;
                        cpd.DimensionType = dt;

                        return cpd;
                    },
                    param)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Exception thrown in GetByAll.");
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Async counterpart of Get, with the same clause, mapping and logging behaviour.
        /// </summary>
        private async Task<IEnumerable<CustomPropertyDefinition>> GetAsync(string clause, object param = null)
        {
            try
            {
                return (await Connection.QueryAsync<CustomPropertyDefinition, Category, DimensionType, CustomPropertyDefinition>(
                    $"{CpdQuery} {clause}",
                    (cpd, c, dt) =>
                    {
                        cpd.Category = c;
                        cpd.DimensionType = dt;

                        return cpd;
                    },
                    param))
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Exception thrown in GetByAll.");
                throw;
            }
        }
    }
}
