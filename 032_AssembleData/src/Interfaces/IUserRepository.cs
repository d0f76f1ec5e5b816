/*
 * Declares the data-access contract for users, roles, user-role links and user preferences. Most
 * operations come in pairs: a blocking method and a Task-returning twin taking the same
 * parameters. FindByProfileIdsAsync and MergeBatchAsync exist only in async form. Lookups run by
 * user id, profile id or project id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces;

public interface IUserRepository
{
    User FindById(int id);
    Task<User> FindByIdAsync(int id);

    User FindByProfileId(int profileId);
    Task<User> FindByProfileIdAsync(int profileId);
    Task<IEnumerable<User>> FindByProfileIdsAsync(IEnumerable<int> profileIds);

    /// <summary>
    /// In both the sync and async forms, enabledOnly defaults to false, so callers that omit it
    /// make no enabled-only request.
    /// </summary>
    IEnumerable<User> FindAll(bool enabledOnly = false);
    Task<IEnumerable<User>> FindAllAsync(bool enabledOnly = false);
    void AddUserToSampleProjects(int userId);
    Task AddUserToSampleProjectsAsync(int userId);
    bool IsLastAdministrator(int userId);
    Task<bool> IsLastAdministratorAsync(int userId);
    /// <summary>
    /// InsertOrUpdate is overloaded on User here and on UserRole below, and both overloads return a
    /// bool outcome.
    /// </summary>
    bool InsertOrUpdate(User user);
    Task<bool> InsertOrUpdateAsync(User user);

    IEnumerable<User> FindAllByProjectId(int projectId);
    Task<IEnumerable<User>> FindAllByProjectIdAsync(int projectId);

    UserRole FindUserRoleById(int id);
    Task<UserRole> FindUserRoleByIdAsync(int id);

    Role FindRoleById(int id);
    Task<Role> FindRoleByIdAsync(int id);

    bool InsertOrUpdate(UserRole userRole);
    Task<bool> InsertOrUpdateAsync(UserRole userRole);
    Task<IEnumerable<User>> MergeBatchAsync(IEnumerable<User> users);
    bool Delete(UserRole userRole);
    Task<bool> DeleteAsync(UserRole userRole);

    IEnumerable<UserPreference> GetUserPreferences(int userId);
    Task<IEnumerable<UserPreference>> GetUserPreferencesAsync(int userId);
    IEnumerable<UserPreference> GetUserPreferences(int userId, UserPreferenceTypes type);
    Task<IEnumerable<UserPreference>> GetUserPreferencesAsync(int userId, UserPreferenceTypes type);
    /// <summary>
    /// Deleting a preference takes the owning user id as well as the preference id, whereas
    /// updating takes only the preference object.
    /// </summary>
    void DeleteUserPreference(int userId, int id);
    Task DeleteUserPreferenceAsync(int userId, int id);
    UserPreference CreateUserPreference(UserPreference userPreference);
    Task<UserPreference> CreateUserPreferenceAsync(UserPreference userPreference);
    void UpdateUserPreference(UserPreference userPreference);
    Task UpdateUserPreferenceAsync(UserPreference userPreference);
}
