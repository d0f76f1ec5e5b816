/*
 * Represents a user account with its flags, app-level roles and per-project roles. Profile data
 * such as name, email and logon dates comes from a ProfileDto that is loaded lazily through a
 * loader function set by the caller. The access checks all short-circuit to true for users who can
 * access any project, meaning cloud administrators or users with IsAdministrator set. Otherwise
 * they inspect Roles.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Assemble.Domain.Core;
using Assemble.Hub.Dto;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The brackets quote the table name, since User is a reserved word in SQL Server.
    /// </summary>
    [Table("[User]")]
    [DataContract(IsReference=true)]
    public class User : EntityObject, IEquatable<User>
    {
        /// <summary>
        /// The values are distinct powers of two, so roles combine bitwise; for example UseWebApp |
        /// UseIce is 3.
        /// </summary>
        [Flags]
        public enum AppRoles
        {
            None = 0,
            UseWebApp = 1,
            UseIce = 2,
            ReadEventsApi = 4,
        }

        public User()
        {
            AdditionalProperties = new Dictionary<string, string>();
            // New users start with web app and Ice access but not events API access.
            AppRole = AppRoles.UseWebApp | AppRoles.UseIce;
            Roles = new Collection<UserRole>();
            IsEnabled = true;
            IsAdministrator = false;
            IsDeleted = false;
            ReceiveNotifications = true;
        }

        #region Relationships
        public virtual int ProfileId { get; set; }

        private Func<int,ProfileDto> _profileLoader;
        public virtual void SetProfileLoader(Func<int, ProfileDto> profileLoader)
        {
            _profileLoader = profileLoader;
        }

        /// <summary>
        /// Profile caches the first non-null result of the loader. If the loader returns null, it
        /// is called again on the next read. Without a loader, Profile stays null until it is set
        /// directly.
        /// </summary>
        private ProfileDto _profileDto;
        public virtual ProfileDto Profile
        {
            get
            {
                if (_profileDto == null && _profileLoader != null)
                {
                    _profileDto = _profileLoader(ProfileId);
                }
                return _profileDto;
            }
            // Setting Profile replaces the cached value and bypasses the loader.
            set { _profileDto = value; }
        }


        #endregion
        
        #region column mappings
        [NotMapped]
        public virtual string AcceptInvitationLink { get; set; }

        [NotMapped]
        public virtual DateTime? LastLogonDate => Profile?.LastLogonDate;

        [NotMapped]
        public virtual DateTime? InvitationLastSentDate => Profile?.InvitationLastSentDate;
        
        public virtual bool IsEnabled { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual bool IsAdministrator { get; set; }

        /// <summary>
        /// Name and Email read through Profile, so the first access may trigger the loader. Without
        /// a profile they return an empty string rather than null.
        /// </summary>
        public virtual string Name => Profile != null ? Profile.Name : string.Empty;

        public virtual string Email => Profile != null ? Profile.Email : string.Empty;

        public virtual bool HasSeenGuide { get; set; }

        public virtual bool HasExternalIdp => Profile?.HasExternalIdp ?? false;

        public virtual bool ReceiveNotifications { get; set; }

        /// <summary>
        /// Deferred over Roles, so it reflects later role changes and repeats a project id for each
        /// role on that project.
        /// </summary>
        public virtual IEnumerable<int> ProjectIds
        {
            get { return Roles.Select(x => x.ProjectId); }
        }
        #endregion

        #region Propertes
        [DataMember]
        public virtual ICollection<UserRole> Roles { get; set; }

        [DataMember]
        public virtual IList<Attachment> Attachments { get; set; }

        public virtual AppRoles AppRole { get; set; }

        /// <summary>
        /// Compares Id only. A null other gives a null id, which never equals an int, so the result
        /// is false.
        /// </summary>
        public virtual bool Equals(User other)
        {
            var otherId = other == null ? (int?)null : other.Id;
            return otherId == Id;
        }

        public virtual bool CanAccessAnyProject()
        {
            return (Profile?.IsCloudAdministrator ?? false) || IsAdministrator;
        }

        public virtual bool CanAccessProject(int projectId)
        {
            return CanAccessAnyProject() || Roles.Any(role => role.CanAccessProject(projectId));
        }

        public virtual bool IsInRole(string roleName)
        {
            // Role names are compared with ==, which is ordinal and case-sensitive.
            return CanAccessAnyProject() || Roles.Any(role => role.Role.Name == roleName);
        }

        public virtual bool IsInRoleForProject(int projectId, string roleName)
        {
            return CanAccessAnyProject() || Roles.Any(role => (role.ProjectId == projectId) && (role.Role.Name == roleName));
        }

        public virtual bool IsAnyProjectAdministrator()
        {
            return CanAccessAnyProject() || Roles.Any(r => r.Role.Name == "Administrator");
        }

        /// <summary>
        /// Skips adding when a role with the same name already exists for the same project id, so
        /// repeated calls do not create duplicates.
        /// </summary>
        public virtual void AddRole(Role role, Project project)
        {
            if (!Roles.Any(r => r.Role.Name == role.Name && r.ProjectId == project.Id))
            {
                Roles.Add(new UserRole()
                {
                    Role = role,
                    ProjectId = project.Id,
                    ProjectName = project.Name,
                    UserId = Id,
                    User = this
                });
            }
        }
        #endregion

        #region client 
        /// <summary>
        /// Requires every bit of acl to be set. AppRoles.None (0) therefore always passes.
        /// </summary>
        public virtual bool HasAppRole(AppRoles acl) { return (AppRole & acl) == acl; }
        /// <summary>
        /// Lists each defined role that HasAppRole accepts. For the default AppRole of 3, that is
        /// None, UseWebApp and UseIce.
        /// </summary>
        public virtual IEnumerable<AppRoles> AppRolesPresent { get { return ((AppRoles[]) Enum.GetValues(typeof (AppRoles))).Where(HasAppRole); } }
        
        /// <summary>
        /// Get-only and created in the constructor, so the dictionary instance cannot be replaced,
        /// only its entries.
        /// </summary>
        public virtual Dictionary<string, string> AdditionalProperties { get; }
        #endregion
    }
}
