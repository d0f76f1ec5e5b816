/*
 * Reads and writes users, their project roles and their preferences in SQL Server through Dapper,
 * all on one IDbConnection held by the repository. User reads run one joined query and fold the
 * repeated rows of each user into a single User with its Roles list. User writes bulk-copy the
 * users into the session temp table #tempUser and MERGE that into the User table; each role is
 * then merged one at a time with the user's new Id. Role and preference methods are single
 * parameterised statements, mostly MERGE upserts. Most operations come as a synchronous and an
 * async pair that use the same SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Assemble.Data.Core.SqlServer;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Repositories
{
    public class UserRepository : IUserRepository
    {
        /// <summary>
        /// Every statement runs on this connection, and the repository never disposes it. The
        /// temp-table write path needs it kept open across several calls, because a #temp table
        /// lasts only as long as its session.
        /// </summary>
        private readonly IDbConnection _connection;
        /// <summary>
        /// Each repository gets its own bulk inserter; it loads #tempUser from the DataTable built
        /// by CreateLocalTable.
        /// </summary>
        private readonly SqlBulkInserter _inserter = new SqlBulkInserter();
        /// <summary>
        /// Overwritten on every temp-table load, so it only holds the reader for the latest batch.
        /// </summary>
        private IDataReader _dataTableReader;

        /// <summary>
        /// Drops any #tempUser left earlier in the same session before creating it again, so each
        /// load starts from an empty table. Without the drop, the second write on a connection
        /// would fail because the table already exists.
        /// </summary>
        private const string UserTempTableSQL = @"
            IF object_id('tempdb..#tempUser') is NOT NULL
	            Drop Table #tempUser;
            CREATE TABLE #tempUser (Id int, IsAdministrator bit, IsEnabled bit, HasSeenGuide bit, 
            ProfileId int, ReceiveNotifications bit, AppRole int, IsDeleted bit)";

        /// <summary>
        /// Matches on Id. The insert branch leaves Id out, so a new row's Id comes from the table
        /// itself, and a temp row with Id 0 never matches. OUTPUT inserted.* returns one row for
        /// each updated or inserted user, which is where callers read the stored Id.
        /// </summary>
        private const string MergeUserSql = @"
                
                MERGE INTO [dbo].[User] as T
                USING #tempUser as S
                ON T.Id = S.Id
                WHEN MATCHED THEN 
	                UPDATE SET
		                T.IsAdministrator = S.IsAdministrator,
		                T.IsEnabled = S.IsEnabled,
		                T.HasSeenGuide = S.HasSeenGuide,
		                T.ProfileId = S.ProfileId,
		                T.ReceiveNotifications = S.ReceiveNotifications,
		                T.AppRole = S.AppRole,
		                T.IsDeleted = S.IsDeleted
                WHEN NOT MATCHED THEN
	                INSERT (IsAdministrator, IsEnabled, HasSeenGuide, ProfileId, ReceiveNotifications, AppRole, IsDeleted)
	                VALUES (S.IsAdministrator, S.IsEnabled, S.HasSeenGuide, S.ProfileId, S.ReceiveNotifications, S.AppRole, S.IsDeleted)
                OUTPUT inserted.*;";

        /// <summary>
        /// Holds the same join that QueryUsersChildrenHydrated builds inline for users.
        /// </summary>
        private const string SelectUsersSql = @"
            SELECT U.*, UR.*, P.Name as ProjectName, R.*
            FROM [dbo].[User] as U 
            LEFT JOIN [dbo].[UserRole] as UR on U.Id = UR.UserId
            LEFT JOIN [dbo].[Role] R on R.Id = UR.RoleId
            LEFT JOIN [dbo].[Project] P on P.Id = UR.ProjectId";

        /// <summary>
        /// Holds the same join that QueryUserRolesChildrenHydrated builds inline for roles.
        /// </summary>
        private const string SelectUserRolesSql = @"
            SELECT UR.*, P.Name as ProjectName, R.*, U.*
            FROM [dbo].[UserRole] as UR
            LEFT JOIN [dbo].[Role] R on R.Id = UR.RoleId
            LEFT JOIN [dbo].[Project] P on P.Id = UR.ProjectId
			LEFT JOIN [dbo].[User] U on U.Id = UR.UserId";

        private const string MergeUserRoleSql = @"
            MERGE INTO [dbo].[UserRole] as Target
            USING (
		            SELECT TOP 1 @id, @userId, R.Id, @projectId 
		            FROM [dbo].[Role] R WHERE R.Name = @roleName
	            ) as Source
	            (Id, UserId, RoleId, ProjectId)
            ON Target.UserId = Source.UserId AND Target.ProjectId = Source.ProjectId
            WHEN MATCHED THEN 
	            UPDATE SET
		            Target.RoleId = Source.RoleId
            WHEN NOT MATCHED THEN
	            INSERT (UserId, RoleId, ProjectId)
	            VALUES (Source.UserId, Source.RoleId, Source.ProjectId)
            OUTPUT inserted.Id;";

        public UserRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        #region User Methods

        /* Find Users */
        public User FindById(int id)
        {
            // The filter keeps every joined role row of the user, so the returned User carries all
            // its roles; when nothing matches, the result is null.
            return QueryUsersChildrenHydrated("WHERE U.Id = @id", new { id }).FirstOrDefault();
        }

        public async Task<User> FindByIdAsync(int id)
        {
            var users = await QueryUsersChildrenHydratedAsync("WHERE U.Id = @id", new { id });
            return users.FirstOrDefault();
        }

        public User FindByProfileId(int profileId)
        {
            // Without ORDER BY, if several users share a profile id, whichever row comes first is
            // returned.
            return QueryUsersChildrenHydrated("WHERE U.ProfileId = @profileId", new { profileId }).FirstOrDefault();
        }

        public async Task<User> FindByProfileIdAsync(int profileId)
        {
            var users = await QueryUsersChildrenHydratedAsync("WHERE U.ProfileId = @profileId", new { profileId });
            return users.FirstOrDefault();
        }

        public async Task<IEnumerable<User>> FindByProfileIdsAsync(IEnumerable<int> profileIds)
        {
            // The ids are joined straight into the SQL text rather than passed as a parameter. An
            // empty sequence would produce "in ()", which SQL Server rejects, so it returns no users.
            var ids = profileIds.ToList();
            if (!ids.Any())
            {
                return Enumerable.Empty<User>();
            }
            var users = await QueryUsersChildrenHydratedAsync($"WHERE U.ProfileId in ({string.Join(",", ids)})", null);

            return users;
        }

        public IEnumerable<User> FindAll(bool enabledOnly = false)
        {
            // An empty clause leaves the join unfiltered, which returns every user.
            var whereClause = enabledOnly
                ? "WHERE U.IsEnabled = 1"
                : String.Empty;

            return QueryUsersChildrenHydrated(whereClause);
        }

        public async Task<IEnumerable<User>> FindAllAsync(bool enabledOnly = false)
        {
            var whereClause = enabledOnly
                ? "WHERE U.IsEnabled = 1"
                : String.Empty;

            return await QueryUsersChildrenHydratedAsync(whereClause);
        }

        public bool IsLastAdministrator(int userId)
        {
            // Excludes the given user and counts the other enabled administrators. For example,
            // with enabled admins 1 and 2, asking about 1 finds user 2 and returns false. With
            // only admin 1, it returns true, and it also returns true for a non-admin when no
            // admin is enabled.
            var whereClause = @"
                WHERE U.IsAdministrator = 1
                    AND U.IsEnabled = 1
                    AND U.Id != @userId";

            return !QueryUsersChildrenHydrated(whereClause, new { userId }).Any();
        }

        public async Task<bool> IsLastAdministratorAsync(int userId)
        {
            var whereClause = @"
                WHERE U.IsAdministrator = 1
                    AND U.IsEnabled = 1
                    AND U.Id != @userId";

            var results = await QueryUsersChildrenHydratedAsync(whereClause, new { userId });
            return !results.Any();
        }

        public IEnumerable<User> FindAllByProjectId(int projectId)
        {
            // The filter applies to joined rows. An administrator matches on every row and keeps
            // all their roles. Any other user keeps only the role rows for this project, so their
            // Roles list holds just that project's entry.
            var whereClause = "WHERE U.IsEnabled = 1 AND (U.IsAdministrator = 1 OR UR.ProjectId = @projectId)";
            return QueryUsersChildrenHydrated(whereClause, new { projectId });
        }

        public async Task<IEnumerable<User>> FindAllByProjectIdAsync(int projectId)
        {
            var whereClause = "WHERE U.IsEnabled = 1 AND (U.IsAdministrator = 1 OR UR.ProjectId = @projectId)";
            return await QueryUsersChildrenHydratedAsync(whereClause, new { projectId });
        }

        public bool InsertOrUpdate(User user)
        {
            // The user row has to be stored first, because a new user has no database Id until the
            // MERGE outputs one.
            var usrRes = Merge(user);

            if (usrRes == null)
            {
                return false;
            }

            // Copies the stored Id back onto the user and each of its roles, so MergeUserRoleSql
            // links each role to the right user.
            user.Id = usrRes.Id;
            foreach (var userRole in user.Roles)
            {
                userRole.UserId = user.Id;
            }
            // Roles are merged but never removed here, so a role dropped from user.Roles stays in
            // the database.
            Merge(user.Roles.ToList());

            return true;
        }

        public async Task<bool> InsertOrUpdateAsync(User user)
        {
            var usrRes = await MergeAsync(user).ConfigureAwait(false);

            if (usrRes == null)
            {
                return false;
            }

            user.Id = usrRes.Id;
            foreach (var userRole in user.Roles)
            {
                userRole.UserId = user.Id;
            }
            await MergeAsync(user.Roles.ToList()).ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Loads one user into #tempUser and takes the single row the MERGE outputs. That row is
        /// null only when the MERGE returns nothing.
        /// </summary>
        private User Merge(User user)
        {
            var users = new List<User> { user };

            UpdateTempTable(users);

            var results = _connection.QueryFirstOrDefault<User>(MergeUserSql, null, null, null, null);

            return results;
        }

        private async Task<User> MergeAsync(User user)
        {
            var users = new List<User> { user };

            await UpdateTempTableAsync(users);

            var results = await _connection.QueryFirstOrDefaultAsync<User>(MergeUserSql, null, null, null, null).ConfigureAwait(false);

            return results;
        }

        /// <summary>
        /// Merges the whole batch with one temp-table load and one MERGE, returning the output
        /// rows. Roles are not written here.
        /// </summary>
        public async Task<IEnumerable<User>> MergeBatchAsync(IEnumerable<User> users)
        {
            var results = new List<User>();

            await UpdateTempTableAsync(users.ToList());

            results = (List<User>)await _connection.QueryAsync<User>(MergeUserSql, null, null, null, null);

            return results;
        }

        private async Task<Boolean> UpdateTempTableAsync(List<User> users)
        {
            // Steps run in this order: build the reader, recreate the empty temp table, then bulk
            // insert into it on the same underlying connection.
            _dataTableReader = CreateLocalTable(users).CreateDataReader();
            await _connection.ExecuteAsync(UserTempTableSQL, null, null, null, null);
            // The cast requires the connection to be an AssembleSqlConnection; any other
            // IDbConnection throws InvalidCastException here.
            await _inserter.InsertAsync(((AssembleSqlConnection)_connection).Underlying, "dbo", "#tempUser", _dataTableReader, null, default);

            return true;
        }

        private void UpdateTempTable(List<User> users)
        {
            _dataTableReader = CreateLocalTable(users).CreateDataReader();
            _connection.Execute(UserTempTableSQL, null, null, null, null);
            // Blocks on the async bulk insert, because the inserter offers only an async method.
            _inserter.InsertAsync(((AssembleSqlConnection)_connection).Underlying, "dbo", "#tempUser", _dataTableReader, null, default).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Its columns use the same names and order as #tempUser, and the user's Id is copied too,
        /// so existing users match in the MERGE.
        /// </summary>
        private DataTable CreateLocalTable(List<User> users)
        {

            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("Id", typeof(int)));
            dt.Columns.Add(new DataColumn("IsAdministrator", typeof(bool)));
            dt.Columns.Add(new DataColumn("IsEnabled", typeof(bool)));
            dt.Columns.Add(new DataColumn("HasSeenGuide", typeof(bool)));
            dt.Columns.Add(new DataColumn("ProfileId", typeof(int)));
            dt.Columns.Add(new DataColumn("ReceiveNotifications", typeof(bool)));
            dt.Columns.Add(new DataColumn("AppRole", typeof(int)));
            dt.Columns.Add(new DataColumn("IsDeleted", typeof(bool)));

            foreach (User user in users)
            {
                DataRow dr = dt.NewRow();
                dr["Id"] = user.Id;
                dr["IsAdministrator"] = user.IsAdministrator;
                dr["IsEnabled"] = user.IsEnabled;
                dr["HasSeenGuide"] = user.HasSeenGuide;
                dr["ProfileId"] = user.ProfileId;
                dr["ReceiveNotifications"] = user.ReceiveNotifications;
                dr["AppRole"] = user.AppRole;
                dr["IsDeleted"] = user.IsDeleted;
                dt.Rows.Add(dr);
            }

            return dt;
        }

        private IEnumerable<User> QueryUsersChildrenHydrated(string whereClause = "", object parameters = null)
        {

            // Dapper splits each row into objects at columns named Id, so U.* becomes the User,
            // UR.* plus ProjectName becomes the UserRole, and R.* becomes the Role.
            var sql = $@"
                
            SELECT U.*, UR.*, P.Name as ProjectName, R.*
            FROM [dbo].[User] as U 
            LEFT JOIN [dbo].[UserRole] as UR on U.Id = UR.UserId
            LEFT JOIN [dbo].[Role] R on R.Id = UR.RoleId
            LEFT JOIN [dbo].[Project] P on P.Id = UR.ProjectId 
                {whereClause}";

            // Created fresh on each call, so User instances are never shared across queries.
            var userDictionary = new Dictionary<int, User>();
            return _connection.Query<User, UserRole, Role, User>(
                    sql,
                    (u, ur, r) =>
                    {
                        User user;

                        // The first row for a user creates its entry; later rows for the same Id
                        // append to that same instance's Roles. For example, a user with two roles
                        // arrives as two rows and ends up as one User with two roles.
                        if (!userDictionary.TryGetValue(u.Id, out user))
                        {
                            user = u;
                            user.Roles = new List<UserRole>();
                            userDictionary.Add(user.Id, user);
                        }

                        // With no role, the LEFT JOIN yields null UR columns and Dapper gives null
                        // here, so Roles stays empty rather than holding a blank entry.
                        if (ur != null)
                        {
                            ur.Role = r;
                            user.Roles.Add(ur);
                        }

                        return user;

                    },
                    parameters)
                .Distinct();
        }

        private async Task<IEnumerable<User>> QueryUsersChildrenHydratedAsync(string whereClause = "", object parameters = null)
        {

            var sql = $@"
                
            SELECT U.*, UR.*, P.Name as ProjectName, R.*
            FROM [dbo].[User] as U 
            LEFT JOIN [dbo].[UserRole] as UR on U.Id = UR.UserId
            LEFT JOIN [dbo].[Role] R on R.Id = UR.RoleId
            LEFT JOIN [dbo].[Project] P on P.Id = UR.ProjectId 
                {whereClause}";

            var userDictionary = new Dictionary<int, User>();
            var results = await _connection.QueryAsync<User, UserRole, Role, User>(
                    sql,
                    (u, ur, r) =>
                    {
                        User user;

                        // Follows the same fold as the synchronous version: one User per Id, with
                        // one Roles entry per non-null role row.
                        if (!userDictionary.TryGetValue(u.Id, out user))
                        {
                            user = u;
                            user.Roles = new List<UserRole>();
                            userDictionary.Add(user.Id, user);
                        }

                        if (ur != null)
                        {
                            ur.Role = r;
                            user.Roles.Add(ur);
                        }

                        return user;

                    },
                    parameters);

            return results.Distinct();
        }

        #endregion

        #region User Role Methods

        /* Find UserRoles */
        public UserRole FindUserRoleById(int id)
        {
            // Each UserRole row comes back as its own object, so no folding is needed; when the Id
            // matches nothing, the result is null.
            return QueryUserRolesChildrenHydrated("WHERE UR.Id = @id", new { id }).FirstOrDefault();
        }

        public async Task<UserRole> FindUserRoleByIdAsync(int id)
        {
            var userRoles = await QueryUserRolesChildrenHydratedAsync("WHERE UR.Id = @id", new { id });
            return userRoles.FirstOrDefault();
        }

        public Role FindRoleById(int id)
        {
            var sql = "SELECT * FROM [dbo].[Role] WHERE Id = @id";
            return _connection.QueryFirstOrDefault<Role>(sql, new { id });
        }

        public async Task<Role> FindRoleByIdAsync(int id)
        {
            var sql = "SELECT * FROM [dbo].[Role] WHERE Id = @id";
            return await _connection.QueryFirstOrDefaultAsync<Role>(sql, new { id });
        }

        public bool InsertOrUpdate(UserRole userRole)
        {
            return Merge(new List<UserRole> { userRole });
        }

        public async Task<bool> InsertOrUpdateAsync(UserRole userRole)
        {
            return await MergeAsync(new List<UserRole> { userRole });
        }

        private IEnumerable<UserRole> QueryUserRolesChildrenHydrated(string whereClause = "", object parameters = null)
        {

            var sql = $@"
                
            SELECT UR.*, P.Name as ProjectName, R.*, U.*
            FROM [dbo].[UserRole] as UR
            LEFT JOIN [dbo].[Role] R on R.Id = UR.RoleId
            LEFT JOIN [dbo].[Project] P on P.Id = UR.ProjectId
			LEFT JOIN [dbo].[User] U on U.Id = UR.UserId 
                {whereClause}";

            // Splits at Id columns, so ProjectName belongs with the UserRole, R.* with the Role,
            // and U.* with the User.
            return _connection.Query<UserRole, Role, User, UserRole>(
                    sql,
                    (ur, r, u) =>
                    {
                        // When a role or user is missing from the join, Dapper passes null and the
                        // property is left null.
                        ur.Role = r;
                        ur.User = u;
                        return ur;
                    },
                    parameters);
        }

        private async Task<IEnumerable<UserRole>> QueryUserRolesChildrenHydratedAsync(string whereClause = "", object parameters = null)
        {

            var sql = $@"
                
            SELECT UR.*, P.Name as ProjectName, R.*, U.*
            FROM [dbo].[UserRole] as UR
            LEFT JOIN [dbo].[Role] R on R.Id = UR.RoleId
            LEFT JOIN [dbo].[Project] P on P.Id = UR.ProjectId
			LEFT JOIN [dbo].[User] U on U.Id = UR.UserId 
                {whereClause}";

            var results = await _connection.QueryAsync<UserRole, Role, User, UserRole>(
                    sql,
                    (ur, r, u) =>
                    {
                        ur.Role = r;
                        ur.User = u;
                        return ur;
                    },
                    parameters);

            return results;
        }

        /// <summary>
        /// Blocks on the async version, which awaits with ConfigureAwait(false) so its continuation
        /// does not need the caller's synchronisation context.
        /// </summary>
        public void AddUserToSampleProjects(int userId)
        {
            AddUserToSampleProjectsAsync(userId).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task AddUserToSampleProjectsAsync(int userId)
        {
            var sql = @"
                merge into UserRole as UR
                using (select @userId, R.Id, P.Id
                        from Project P, [Role] R
                        where P.IsSample = 1
                            and R.Name = @role) as Src (UserId, RoleId, ProjectId)
	                on UR.UserId = Src.UserId and UR.ProjectId = Src.ProjectId
                when not matched then
	                insert (UserId, RoleId, ProjectId)
		                values (Src.UserId, Src.RoleId, Src.ProjectId)
                output inserted.*;";

            // ExecuteAsync discards the OUTPUT rows, so callers cannot tell how many assignments
            // were added.
            await _connection.ExecuteAsync(sql, new { userId, role = "Contributor" }).ConfigureAwait(false);
        }

        private bool Merge(List<UserRole> userRoles)
        {
            // An empty list succeeds without touching the database.
            if (!userRoles.Any())
            {
                return true;
            }

            foreach (var ur in userRoles)
            {
                // Makes one round trip per role, and each role must have Role set because its Name
                // selects the RoleId. When the role name matches no Role, no row is output and
                // Dapper returns 0 for the scalar, so the Id becomes 0.
                ur.Id = _connection.ExecuteScalar<int>(MergeUserRoleSql,
                    new { id = ur.Id, userId = ur.UserId, roleName = ur.Role.Name, ur.ProjectId });
            }
            // Returns true whenever no statement throws, whatever Ids came back.
            return true;
        }

        private async Task<bool> MergeAsync(List<UserRole> userRoles)
        {
            if (!userRoles.Any())
            {
                return true;
            }

            foreach (var ur in userRoles)
            {
                ur.Id = await _connection.ExecuteScalarAsync<int>(MergeUserRoleSql,
                    new { ur.Id, ur.UserId, roleName = ur.Role.Name, ur.ProjectId }).ConfigureAwait(false);
            }
            return true;
        }

        public bool Delete(UserRole userRole)
        {
            var sql = @"DELETE FROM [dbo].[UserRole] WHERE Id = @id";
            // Dapper binds @id from the UserRole's properties; the method returns true only when a
            // row was removed.
            return _connection.Execute(sql, userRole) > 0;
        }

        public async Task<bool> DeleteAsync(UserRole userRole)
        {
            var sql = @"DELETE FROM [dbo].[UserRole] WHERE Id = @id";
            var result = await _connection.ExecuteAsync(sql, userRole);
            return result > 0;
        }

        public IEnumerable<UserPreference> GetUserPreferences(int userId)
        {
            const string sql = @"select * from UserPreference where UserId = @userId";
            
            // buffered:true reads every row before returning, so the result can be enumerated
            // after the connection is used again.
            var results = _connection.Query<UserPreference>(sql, new {userId}, buffered:true);

            return results;
        }

        public async Task<IEnumerable<UserPreference>> GetUserPreferencesAsync(int userId)
        {
            const string sql = @"select * from UserPreference where UserId = @userId";

            var results = await _connection.QueryAsync<UserPreference>(sql, new { userId });

            return results;
        }

        public IEnumerable<UserPreference> GetUserPreferences(int userId, UserPreferenceTypes type)
        {
            const string sql = @"select * from UserPreference where UserId = @userId and [Type] = @type";

            // The enum is cast to int so its numeric value is compared with the Type column.
            var results = _connection.Query<UserPreference>(sql, new { userId, type = (int)type }, buffered:true);

            return results;
        }

        public async Task<IEnumerable<UserPreference>> GetUserPreferencesAsync(int userId, UserPreferenceTypes type)
        {
            const string sql = @"select * from UserPreference where UserId = @userId and [Type] = @type";

            var results = await _connection.QueryAsync<UserPreference>(sql, new { userId, type = (int)type });

            return results;
        }

        public void DeleteUserPreference(int userId, int id)
        {
            // The user id is part of the filter, so a preference Id that belongs to another user
            // deletes nothing.
            const string sql = @"delete from UserPreference where userId = @userId and id = @id";

            _connection.Execute(sql, new {userId, id = id});
        }

        public async Task DeleteUserPreferenceAsync(int userId, int id)
        {
            const string sql = @"delete from UserPreference where userId = @userId and id = @id";

            await _connection.ExecuteAsync(sql, new { userId, id = id });
        }
        
        public UserPreference CreateUserPreference(UserPreference userPreference)
        {
            // Upserts on UserId, Type and RelationshipId, and isnull maps a missing RelationshipId
            // to -1 so that two nulls match. For example, if user 4 already has type 2 with no
            // relationship, a second create with those values only replaces Value and returns the
            // existing Id. A RelationshipId of -1 is treated the same as null.
            const string sql = @"merge into UserPreference as P
                                                        using (values (@userId, @type, @value, @relationshipId)) as Src (UserId, [Type], Value, RelationshipId)
	                                                        on P.UserId = Src.UserId and P.[Type] = Src.[Type] and isnull(P.RelationshipId,-1) = isnull(Src.RelationshipId,-1)
                                                        when matched then
	                                                        update set p.Value = Src.Value
                                                        when not matched then
	                                                        insert (UserId, [Type], Value, RelationshipId)
		                                                        values (Src.UserId, Src.[Type], src.Value, src.RelationshipId)
                                                        output inserted.Id as Id;";

            // The MERGE always outputs one row, updated or inserted, so QueryFirst has an Id to
            // read; the same object is returned with that Id set.
            userPreference.Id =
                _connection.QueryFirst<int>(sql, userPreference);


            return userPreference;
        }

        public async Task<UserPreference> CreateUserPreferenceAsync(UserPreference userPreference)
        {
            const string sql = @"merge into UserPreference as P
                                                        using (values (@userId, @type, @value, @relationshipId)) as Src (UserId, [Type], Value, RelationshipId)
	                                                        on P.UserId = Src.UserId and P.[Type] = Src.[Type] and isnull(P.RelationshipId,-1) = isnull(Src.RelationshipId,-1)
                                                        when matched then
	                                                        update set p.Value = Src.Value
                                                        when not matched then
	                                                        insert (UserId, [Type], Value, RelationshipId)
		                                                        values (Src.UserId, Src.[Type], src.Value, src.RelationshipId)
                                                        output inserted.Id as Id;";

            userPreference.Id =
                await _connection.QueryFirstAsync<int>(sql, userPreference);


            return userPreference;
        }

        public void UpdateUserPreference(UserPreference userPreference)
        {
            // Changes only Value; the other fields are keyed by Id and left as they are.
            const string sql = @"update UserPreference set Value = @value where Id = @id";

            _connection.Execute(sql, userPreference);
        }

        public async Task UpdateUserPreferenceAsync(UserPreference userPreference)
        {
            const string sql = @"update UserPreference set Value = @value where Id = @id";

            await _connection.ExecuteAsync(sql, userPreference);
        }
        #endregion
    }
}
