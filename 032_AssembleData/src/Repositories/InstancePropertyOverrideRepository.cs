/*
 * Stores InstancePropertyOverride rows with raw SQL through Dapper and keeps an in-memory copy of
 * the full list. GetAll and GetAllAsync fill that copy on first use, and Create, Update and Delete
 * write to the database and then clear it so the next read reloads. Create and Update can prepend
 * a lookup that turns a category name into its id, and both copy the saved id and category back
 * onto the passed object. Matching filters the cached list against a real property name.
 */
using Dapper;
using System.Data;
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Repositories
{
    public class InstancePropertyOverrideRepository : DatabaseRepository, IInstancePropertyOverrideRepository
    {
        /// <summary>
        /// The left outer join keeps overrides that have no category, so their CategoryName and
        /// CategoryId map as null.
        /// </summary>
        private const string SELECT_SQL = @"
                select 
                    ipo.Id,
                    ipo.PropertyName,
                    ipo.MatchingMode,
                    c.Name as CategoryName,
                    c.Id as CategoryId
                from InstancePropertyOverride ipo
                left outer join Category c
                    on ipo.CategoryId = c.Id
            ";

        private const string SET_CATEGORY_ID_BY_NAME = @"
            select @CategoryId = Id from Category where Name = @CategoryName
        ";
        
        /// <summary>
        /// scope_identity() gives the identity generated by this insert. The final select joins
        /// back to Category so the caller learns the category actually stored, as the
        /// NewCategoryName, NewCategoryId and NewId columns that ExecuteCreateOrUpdate reads.
        /// </summary>
        private const string CREATE_SQL = @"
            insert into InstancePropertyOverride
                (PropertyName, CategoryId, MatchingMode)
            values
                (@PropertyName, @CategoryId, @MatchingMode)

            declare @newId int
            select @newId = cast(scope_identity() as int)

            select 
                c.Name as NewCategoryName,
                c.Id as NewCategoryId,
                @newId as NewId
            from InstancePropertyOverride ipo
            left outer join Category c
                on ipo.CategoryId = c.Id
            where ipo.Id = @NewId
        ";

        private const string UPDATE_SQL = @"
            update InstancePropertyOverride
            set PropertyName = @PropertyName, MatchingMode = @MatchingMode, CategoryId = @CategoryId
            where Id = @Id

            select 
                c.Name as NewCategoryName,
                c.Id as NewCategoryId,
                @Id as NewId
            from InstancePropertyOverride ipo
            left outer join Category c
                on ipo.CategoryId = c.Id
            where ipo.Id = @Id
        ";
        
        private const string DELETE_SQL = @"
            delete from InstancePropertyOverride where Id = @Id
        ";

        /// <summary>
        /// Cached SELECT_SQL result; null means not loaded yet or cleared by a write.
        /// </summary>
        private List<InstancePropertyOverride> _instancePropertyOverrides = null;

        public InstancePropertyOverrideRepository(IDbConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// True only for a non-blank name with no id. For example, CategoryId 5 with any name gives
        /// false, so 5 is written as is and the name is ignored.
        /// </summary>
        private bool ShouldDeriveCategoryIdFromName(InstancePropertyOverride instancePropertyOverride)
        {
            return instancePropertyOverride.CategoryId == null &&
                   !string.IsNullOrWhiteSpace(instancePropertyOverride.CategoryName);
        }

        /// <summary>
        /// Copies the first returned row onto the object. First throws when the batch returns no
        /// row, as on Update when no override has the given Id.
        /// </summary>
        private void ExecuteCreateOrUpdate(InstancePropertyOverride instancePropertyOverride, string sql, object args)
        {
            var result = Connection.Query(sql, args).First();
            instancePropertyOverride.Id = result.NewId;
            instancePropertyOverride.CategoryId = result.NewCategoryId;
            instancePropertyOverride.CategoryName = result.NewCategoryName;
        }
        
        /// <summary>
        /// Async form of ExecuteCreateOrUpdate, with the same read-back and the same throw on an
        /// empty result.
        /// </summary>
        private async Task ExecuteCreateOrUpdateAsync(InstancePropertyOverride instancePropertyOverride, string sql, object args)
        {
            var result = (await Connection.QueryAsync(sql, args)).First();
            instancePropertyOverride.Id = result.NewId;
            instancePropertyOverride.CategoryId = result.NewCategoryId;
            instancePropertyOverride.CategoryName = result.NewCategoryName;
        }
        
        public void Create(InstancePropertyOverride instancePropertyOverride)
        {
            if (string.IsNullOrWhiteSpace(instancePropertyOverride.PropertyName))
            {
                throw new ArgumentException("InstancePropertyOverride.PropertyName must have a value");
            }

            // MatchingMode is sent as its int value. CategoryName is read by the SQL only when
            // SET_CATEGORY_ID_BY_NAME is prepended.
            var obj = new
            {
                instancePropertyOverride.PropertyName,
                instancePropertyOverride.CategoryId,
                instancePropertyOverride.CategoryName,
                MatchingMode = (int)instancePropertyOverride.MatchingMode
            };

            var sql = ShouldDeriveCategoryIdFromName(instancePropertyOverride)
                ? SET_CATEGORY_ID_BY_NAME + CREATE_SQL
                : CREATE_SQL;

            ExecuteCreateOrUpdate(instancePropertyOverride, sql, obj);
            // Cleared only after the write returns, so an exception above leaves the old list
            // cached.
            _instancePropertyOverrides = null;
        }

        public async Task CreateAsync(InstancePropertyOverride instancePropertyOverride)
        {
            if (string.IsNullOrWhiteSpace(instancePropertyOverride.PropertyName))
            {
                throw new ArgumentException("InstancePropertyOverride.PropertyName must have a value");
            }

            var obj = new
            {
                instancePropertyOverride.PropertyName,
                instancePropertyOverride.CategoryId,
                instancePropertyOverride.CategoryName,
                MatchingMode = (int)instancePropertyOverride.MatchingMode
            };

            var sql = ShouldDeriveCategoryIdFromName(instancePropertyOverride)
                ? SET_CATEGORY_ID_BY_NAME + CREATE_SQL
                : CREATE_SQL;

            await ExecuteCreateOrUpdateAsync(instancePropertyOverride, sql, obj);
            _instancePropertyOverrides = null;
        }

        public void Update(InstancePropertyOverride instancePropertyOverride)
        {
            if (string.IsNullOrWhiteSpace(instancePropertyOverride.PropertyName))
            {
                throw new ArgumentException("InstancePropertyOverride.PropertyName must have a value");
            }

            // Ids of zero or below count as unsaved and are rejected here.
            if (instancePropertyOverride.Id <= 0)
            {
                throw new ArgumentException("InstancePropertyOverride.Id must have an existing value.  If you are trying to create a new one send it to Create(...)");
            }

            var obj = new
            {
                instancePropertyOverride.Id,
                instancePropertyOverride.PropertyName,
                instancePropertyOverride.CategoryId,
                instancePropertyOverride.CategoryName,
                MatchingMode = (int)instancePropertyOverride.MatchingMode
            };

            var sql = ShouldDeriveCategoryIdFromName(instancePropertyOverride)
                ? SET_CATEGORY_ID_BY_NAME + UPDATE_SQL
                : UPDATE_SQL;

            ExecuteCreateOrUpdate(instancePropertyOverride, sql, obj);
            _instancePropertyOverrides = null;
        }

        public bool Delete(InstancePropertyOverride instancePropertyOverride)
        {
            Connection.Execute(DELETE_SQL, instancePropertyOverride);
            _instancePropertyOverrides = null;
            return true;
        }

        public async Task<bool> DeleteAsync(InstancePropertyOverride instancePropertyOverride)
        {
            await Connection.ExecuteAsync(DELETE_SQL, instancePropertyOverride);
            _instancePropertyOverrides = null;
            return true;
        }

        /// <summary>
        /// Returns the cached list itself, so all callers share one instance until the next write
        /// clears it.
        /// </summary>
        public IEnumerable<InstancePropertyOverride> GetAll()
        {
            if (_instancePropertyOverrides == null)
            {
                _instancePropertyOverrides = Connection.Query<InstancePropertyOverride>(SELECT_SQL).ToList();
            }

            return _instancePropertyOverrides;
        }

        public async Task<IEnumerable<InstancePropertyOverride>> GetAllAsync()
        {
            if (_instancePropertyOverrides == null)
            {
                // The sync and async loaders fill the same cache field.
                _instancePropertyOverrides = (await Connection.QueryAsync<InstancePropertyOverride>(SELECT_SQL)).ToList();
            }

            return _instancePropertyOverrides;
        }

        public IEnumerable<MatchedInstancePropertyOverride> Matching(string actualPropertyName)
        {
            // Each override's IsMatch decides the filter. Matches are wrapped together with the
            // actual name, and ToList runs the query once.
            return GetAll().Where(instancePropertyOverride => instancePropertyOverride.IsMatch(actualPropertyName)).Select(instancePropertyOverride => new MatchedInstancePropertyOverride(actualPropertyName, instancePropertyOverride)).ToList();
        }
    }
}
