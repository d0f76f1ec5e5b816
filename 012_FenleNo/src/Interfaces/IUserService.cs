using System.Security.Claims;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Comparman;
using Assemble.Domain.Entities.Coordination;
using Assemble.Public.Data;
using Assemble.Public.SystemInterfaces;
using Assemble.Common.Dto.Auditing;
using EventResult = Assemble.Domain.Entities.EventResult;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Provides services for <see cref="User"/>s
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Finds the user with the provided id.
        /// </summary>
        /// <param name="id">The id of the user to find.</param>
        /// <returns>The user with the provided id.</returns>
        User FindById(int id);
        /// <summary>
        /// Asynchronous form of FindById.
        /// </summary>
        Task<User> FindByIdAsync(int id);

        /// <summary>
        /// Finds the user with the provided email.
        /// </summary>
        /// <param name="email">The email of the user to find.</param>
        /// <returns>The user with the provided email.</returns>
        User FindByEmail(string email);
        /// <summary>
        /// Asynchronous form of FindByEmail.
        /// </summary>
        Task<User> FindByEmailAsync(string email);

        /// <summary>
        /// Finds the user with the provided profile id.
        /// </summary>
        /// <param name="profileId">The profile ID of the user to find.</param>
        /// <returns>The user with the provided profile id.</returns>
        User FindByProfileId(int profileId);
        /// <summary>
        /// Asynchronous form of FindByProfileId; a profile id is a different key from a user id.
        /// </summary>
        Task<User> FindByProfileIdAsync(int profileId);

        /// <summary>
        /// Finds all users that have access to the specified project
        /// </summary>
        /// <param name="projectId">The projectId</param>
        /// <returns>An <see cref="IEnumerable{T}">IEnumerable</see> of <see cref="User">Users</see> with access to the provided project.</returns>
        IEnumerable<User> FindAllWithAccessToProject(int projectId);
        /// <summary>
        /// Asynchronous form of FindAllWithAccessToProject.
        /// </summary>
        Task<IEnumerable<User>> FindAllWithAccessToProjectAsync(int projectId);

        /// <summary>
        /// Finds all users.
        /// </summary>
        /// <param name="enabledOnly">Flag indicating whether only enabled users should be should be found.</param>
        /// <returns>An <see cref="IEnumerable{T}">IEnumerable</see> of all <see cref="User">Users</see>.</returns>
        IEnumerable<User> FindAll(bool enabledOnly = false);
        /// <summary>
        /// Asynchronous form of FindAll; by default disabled users are included too.
        /// </summary>
        Task<IEnumerable<User>> FindAllAsync(bool enabledOnly = false);

        /// <summary>
        /// Saves the provided <see cref="User"/>.
        /// </summary>
        /// <param name="item">The user to save.</param>
        /// <returns><c>true</c> if the operation succeeds; otherwise <c>false</c>.</returns>
        bool Save(User item);
        /// <summary>
        /// Asynchronous form of Save; the result reports whether the save succeeded.
        /// </summary>
        Task<bool> SaveAsync(User item);

        /// <summary>
        /// Gets the Session associated with the Bearer token
        /// </summary>
        /// <param name="bearerToken">The bearer token</param>
        /// <returns>The Session for the Bearer token.  Session will be expired if token has expired.</returns>
        ClaimSession GetClaimSession(string bearerToken);

        /// <summary>
        /// Saves or updates a ClaimSession for the user
        /// </summary>
        /// <param name="claimSession">The Session to save or update.</param>
        void Save(ClaimSession claimSession);

        /// <summary>
        /// Deletes the given claim session
        /// </summary>
        /// <param name="claimSession">The <see cref="ClaimSession"/> to delete</param>
        void Delete(ClaimSession claimSession);

        /// <summary>
        /// Gets all <see cref="ClaimSession">ClaimSessions</see> for the <see cref="User"/>
        /// </summary>
        IEnumerable<ClaimSession> GetClaimSessions(User user);

        /// <summary>
        /// Removes all expired <see cref="ClaimSession">ClaimSessions</see> for the user
        /// </summary>
        void CleanUpSessions(int getUserId);

        /// <summary>
        /// Sets up the Profile loader for the user
        /// </summary>
        /// <param name="user">The user</param>
        void SetProfileLoader(User user);
        /// <summary>
        /// Asynchronous form of SetProfileLoader.
        /// </summary>
        Task SetProfileLoaderAsync(User user);
        
        /// <summary>
        /// Sets up the Profile loaders for the users
        /// </summary>
        /// <param name="users">The users</param>
        void SetProfiles(IEnumerable<User> users);
        /// <summary>
        /// Asynchronous form of SetProfiles.
        /// </summary>
        Task SetProfilesAsync(IEnumerable<User> users);
        
        /// <summary>
        /// Sets up the Profile loaders for the users and updates the Profiles with the organization
        /// </summary>
        /// <param name="users">The users</param>
        /// <param name="organizationId">The organization to be applied in Profiles</param>
        void SetProfiles(IEnumerable<User> users, int organizationId);
        /// <summary>
        /// Asynchronous form of the organization overload.
        /// </summary>
        Task SetProfilesAsync(IEnumerable<User> users, int organizationId);

        /// <summary>
        /// Sets up the Profile loaders for the users and updates the Profiles with the organization
        /// </summary>
        /// <param name="users">The users</param>
        /// <param name="clientId">The client to be applied in Profiles</param>
        void SetProfiles(IEnumerable<User> users, string clientId);
        /// <summary>
        /// The client id is a string here, while organization ids are ints, so the two SetProfiles
        /// overloads are told apart by type.
        /// </summary>
        Task SetProfilesAsync(IEnumerable<User> users, string clientId);
        
        /// <summary>
        /// Establishes a claim session for an external service who requests a bearer token from something other than AIMS.
        /// (Basically, we are creating a user and session on the fly depending on the nature of the token we're given.)
        /// </summary>
        /// <param name="bearerToken">The bearer token from the external service</param>
        /// <param name="additionalClaims">Additional claims to be added to thep session</param>
        /// <returns>The claim session just saved to Assemble</returns>
        ClaimSession EstablishNonAssembleClaimSession(string bearerToken, IEnumerable<Claim> additionalClaims = null);
        
        /// <summary>
        /// Transforms an incoming pricniple locally depending on the claims required by the underlying implementation.  
        /// (Basically, we are creating a user and session on the fly depending on the nature of the token we're given.)
        /// This method also setups up the claim session for internally created bearer token (talking to everyone else now)
        /// </summary>
        /// <param name="incomingPrincipal">The we got http pricnipal from AIMS</param>
        /// <param name="accessToken">The access token provided by AIMS</param>
        /// <param name="refreshToken">The refresh token provided by AIMS</param>
        /// <param name="appName">The name of the application that the user has just logged in to.  We will use this to toggle Admin rights, etc.</param>
        /// <param name="expiresOn">The expiration time for the access token. Pass DateTime.MinValue to allow the service to determine the 
        /// date and time based on the incomingPrincipal</param>
        /// <param name="additionalClaims">Additional claims</param>
        /// <param name="bearerToken">The bearerToken that gets used by AIMS internally assembleCallback instead of lotus_session(we need to preserve it)</param>
        ClaimsPrincipal TransformLocallyAndSaveClaimSession(ClaimsPrincipal incomingPrincipal, string accessToken,
            string refreshToken, string appName, DateTime expiresOn,
            IEnumerable<Claim> additionalClaims = null, string bearerToken = null);

        /// <summary>
        /// Adds any additionalClaims to the principal and returns the result.
        /// </summary>
        ClaimsPrincipal UpdatePrincipal(ClaimsPrincipal principal,
            IEnumerable<Claim> additionalClaims = null);

        /// <summary>
        /// Returns every preference of every type for the user.
        /// </summary>
        IEnumerable<UserPreference> GetUserPreferences(int userId);

        /// <summary>
        /// Asynchronous form of GetUserPreferences.
        /// </summary>
        Task<IEnumerable<UserPreference>> GetUserPreferencesAsync(int userId);

        /// <summary>
        /// Narrows the preferences to a single preference type.
        /// </summary>
        IEnumerable<UserPreference> GetUserPreferences(int userId, UserPreferenceTypes type);
        /// <summary>
        /// Asynchronous form of the type-filtered lookup.
        /// </summary>
        Task<IEnumerable<UserPreference>> GetUserPreferencesAsync(int userId, UserPreferenceTypes type);

        /// <summary>
        /// Reads a preference of the given type as a boolean flag.
        /// </summary>
        bool GetBoolUserPreference(int userId, UserPreferenceTypes type);

        /// <summary>
        /// Asynchronous form of GetBoolUserPreference.
        /// </summary>
        Task<bool> GetBoolUserPreferenceAsync(int userId, UserPreferenceTypes type);

        /// <summary>
        /// Takes the owner's userId along with the preference id, so a preference is scoped to the
        /// user who owns it.
        /// </summary>
        void DeleteUserPreference(int userId, int id);

        /// <summary>
        /// Asynchronous form of DeleteUserPreference.
        /// </summary>
        Task DeleteUserPreferenceAsync(int userId, int id);

        /// <summary>
        /// Returns the preference as stored, which the caller should use from then on.
        /// </summary>
        UserPreference CreateUserPreference(UserPreference userPreference);

        /// <summary>
        /// Asynchronous form of CreateUserPreference.
        /// </summary>
        Task<UserPreference> CreateUserPreferenceAsync(UserPreference userPreference);

        /// <summary>
        /// Updates an existing preference in place.
        /// </summary>
        void UpdateUserPreference(UserPreference userPreference);

        /// <summary>
        /// Asynchronous form of UpdateUserPreference.
        /// </summary>
        Task UpdateUserPreferenceAsync(UserPreference userPreference);

        /// <summary>
        /// Grants the user access to the sample projects.
        /// </summary>
        void AddUserToSampleProjects(int userId);

        /// <summary>
        /// Asynchronous form of AddUserToSampleProjects.
        /// </summary>
        Task AddUserToSampleProjectsAsync(int userId);

        /// <summary>
        /// Check this before removing admin rights or deleting a user, so the last administrator is
        /// never lost.
        /// </summary>
        bool IsLastAdministrator(int userId);

        /// <summary>
        /// Asynchronous form of IsLastAdministrator.
        /// </summary>
        Task<bool> IsLastAdministratorAsync(int userId);

        /// <summary>
        /// Saves or updates an internBearerToken for the user at login to Lotus
        /// </summary>
        /// <param name="principal">Principal for the user coming back from AIMS</param>
        /// <param name="bearerToken">Optional bearer token that is foundin the url coming back from AIMS</param>
        string SaveClaimSession(ClaimsPrincipal principal, string bearerToken = null);
        /// <summary>
        /// Updates the refresh token and expiry on every session the user holds for the named app.
        /// </summary>
        void UpdateUserAppClaimSessionsRefresh(int userId, string appname, string refreshToken, DateTime newExpiration);

        /// <summary>
        /// Finds the provided user role by id.
        /// </summary>
        /// <returns>The user role with the provided id.</returns>
        UserRole FindUserRoleById(int id);
        /// <summary>
        /// Asynchronous form of FindUserRoleById.
        /// </summary>
        Task<UserRole> FindUserRoleByIdAsync(int id);

        /// <summary>
        /// Finds the provided role by id.
        /// </summary>
        /// <returns>The role with the provided id.</returns>
        Role FindRoleById(int id);
        /// <summary>
        /// Asynchronous form of FindRoleById.
        /// </summary>
        Task<Role> FindRoleByIdAsync(int id);

        /// <summary> 
        /// Saves the provided <see cref="UserRole"/>.
        /// </summary>
        /// <param name="userRole">The user role to save.</param>
        /// <returns><c>true</c> if the operation succeeds; otherwise <c>false</c>.</returns>
        bool Save(UserRole userRole);
        /// <summary>
        /// Asynchronous form of Save for a user role.
        /// </summary>
        Task<bool> SaveAsync(UserRole userRole);

        /// <summary> 
        /// Deletes the provided <see cref="UserRole"/>.
        /// </summary>
        /// <param name="userRole">The user role to save.</param>
        /// <returns><c>true</c> if the operation succeeds; otherwise <c>false</c>.</returns>
        bool Delete(UserRole userRole);

        /// <summary> 
        /// Deletes the provided <see cref="UserRole"/>.
        /// </summary>
        /// <param name="userRole">The user role to save.</param>
        /// <returns><c>true</c> if the operation succeeds; otherwise <c>false</c>.</returns>
        Task<bool> DeleteAsync(UserRole userRole);

        /// <summary>
        /// Writes an audit record of the userService security event.
        /// </summary>
        bool WriteAudit(EventType type, BaseAuditingObject target = null, DateTime? eventTime = null, string source = null, EventResult result = null, AuditModules module = AuditModules.User);

        /// <summary>
        /// Sets the activation status on a user. When true, we call AIMS to create the user.  
        /// When false, we remove the user from AIMS.
        /// We also update the user's enabled flag (to be the same as Activated).
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="activate">Activate (true) or Deactivate (false)</param>
        /// <returns>Nothing</returns>
        Task<bool> SetActivated(User user, bool activate);

        /// <summary>
        /// Bulk sets the activation status on users. When true, we call AIMS to create (activate) the users.  
        /// When false, we remove (deactivate) the users from AIMS.
        /// We also update the users' enabled flag (to be the same as Activated).
        /// </summary>
        /// <param name="users">The users to be changed</param>
        /// <param name="activate">Activate (true) or Deactivate (false) the users</param>
        /// <returns>A list of the results</returns>
        Task<IEnumerable<UserServiceBatchResponse>> BulkSetActivated(IEnumerable<User> users, bool activate);

        /// <summary>
        /// Updates the IsAdmin flag on the user.  Do not use this method to set IsAdmin on a user.  
        /// There are too many places where the user is modified externally.  This method calls the DataContext directly.
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="isAdmin">The new state</param>
        Task<bool> UpdateIsAdmin(User user, bool isAdmin);

        /// <summary>
        /// Delete the given user
        /// </summary>
        /// <param name="user">user that needs to be deleted</param>
        Task<bool> DeleteUser(User user);

        /// <summary>
        /// Invites the given user to the project.  The Http Post "invite" method has already:
        /// 1. Checked that the project is enabled.
        /// 2. Checked that the admin-requesting-the-invitation actually has access to the project-to-which-the-user-is-being-invited
        /// 3. Checked that the invitation can only target the home organization or EdgeCases (sample) projects if the target user is already 
        /// an admin in one of those two organizations or EdgeCase (sample) projects.  Said differently, an admin can only invite a user
        /// to their organization or their sample project(s).
        /// This method has also already ensured that the incoming data arguments are valid; we won't know about bogus data except that
        /// we can't generate an invitation URL without being specific about the organization to which we are sending the URL to accept the invitation.
        /// </summary>
        /// <param name="userName">The user name of the new user</param>
        /// <param name="userEmail">The email of the new user.</param>
        /// <param name="isAdmin">If true, this user will be given an admin role on the target profile identified by contextProfileId.</param>
        /// <param name="contextProfileId">The id of the profile/organization/customer/project to which we are building the email response</param>
        /// <param name="contextUserId">The id of the admin user sending the messajge</param>
        /// <param name="url">URL of the Assemble app (The UI to be presented to the user)</param>
        /// <returns>A tuple containing the completion status of invite user activity as a boolean and, 
        /// if false, provides a resoponseMesage as a string which less-informed clients can blindly show.</returns>
        Task<(bool, string)> InviteUserAsync(
            string userName,
            string userEmail, 
            bool isAdmin, 
            int contextProfileId,
            int contextUserId, 
            Uri url);

        /// <summary>
        /// Invites the given user to the project.  The Http Post "reinvite" method has already:
        /// 1. Checked that the project is enabled.
        /// 2. Checked that the admin-requesting-the-invitation actually has access to the project-to-which-the-user-is-being-invited
        /// 3. Checked that the invitation can only target the home organization, EdgeCases (sample), or "Unknown" and "New User" projects if the target user is  
        /// an admin in one of those organizations or EdgeCase (sample) profile(s).  
        /// 4. That this system has already suspected that they reinvite might not be pertinent because the user has already been accepted.
        /// Said differently, an admin can only reinvite a user to their own organization, their own sample project, or "New User" and "Unknown" projects.
        /// 
        /// This method has also already ensured that the incoming data arguments are valid; we won't know about bogus data except that
        /// we can't generate an invitation URL without being specific about the organization to which we are sending the URL to accept the invitation.
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="contextProfileId">The id of the profile/organization/customer/project to which we are building the email response</param>
        /// <param name="contextClientId">The id of the client to which we are building the email response</param>
        /// <param name="contextUserId">our user id</param>
        /// <param name="url">URL of the Assemble app (The UI to be presented to the user)</param>
        /// <returns>Indicating the invite operation worked</returns>
        Task<bool> ReinviteAsync(User user, int contextProfileId, string contextClientId,
            int contextUserId, Uri url);

        /// <summary>
        /// Invite the given users to the project. The Http Post "bulkInvite" method has already:
        /// 1. Checked that the project is enabled.
        /// 2. Checked that the admin-requesting-the-invitation actually has access to the project-to-which-the-user-is-being-invited
        /// 3. Checked that the invitation can only target the home organization or EdgeCases (sample) projects if the target user is already
        /// an admin in one of those two organizations or EdgeCase (sample) projects.  Said differently, an admin can only invite a user
        /// to their organization or their sample project(s).
        /// This method has also already ensured that the incoming data arguments are valid; we won't know about bogus data 
        /// except that we can't generate an invitation URL without being specific about the organization to which we are sending 
        /// the URL to accept the invitation.
        /// </summary>
        /// <param name="invites">
        /// Key: The email of the new user
        /// Value: Item1: The user name of the new user
        /// Value: Item2: If true, this user will be given an admin role on the target profile identified by <paramref name="profileId"/>
        /// </param>
        /// <param name="profileId">ProfileId of the application the user was in</param>
        /// <param name="userId">The id of the admin user sending the message</param>
        /// <param name="url">URL of the Assemble app (The UI to be presented to the user)</param>
        Task<IEnumerable<UserServiceBatchResponse>> BulkInviteAsync(
            Dictionary<string, (string, bool)> invites,
            int profileId, int userId,
            string url);

        /// <summary>
        /// Raised for audit events, which subscribers can record.
        /// </summary>
        event EventHandler<AuditEventArgs> Audit;
    }
}
