/*
 * Registers one AutoMapper map that flattens a UserRole and its User and Role navigations into a
 * ProjectUserDto for auditing.
 */
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Domain.Entities;

namespace Assemble.Domain.AutoMapper.Profiles
{
	public class UserRoleProfile : global::AutoMapper.Profile
	{
		public UserRoleProfile()
		{
			// The profile id, email, user name, role id and role name come from the User and Role
			// navigations, while ProjectId and ProjectName come from the UserRole itself.
			CreateMap<UserRole, ProjectUserDto>()
				.ForMember(userRole => userRole.ProfileId, options => options.MapFrom(x => x.User.ProfileId))
				.ForMember(userRole => userRole.Email, options => options.MapFrom(x => x.User.Email))
				.ForMember(userRole => userRole.UserName, options => options.MapFrom(x => x.User.Name))
				.ForMember(userRole => userRole.ProjectId, options => options.MapFrom(x => x.ProjectId))
				.ForMember(userRole => userRole.ProjectName, options => options.MapFrom(x => x.ProjectName))
				.ForMember(userRole => userRole.RoleId, options => options.MapFrom(x => x.Role.Id))
				.ForMember(userRole => userRole.RoleName, options => options.MapFrom(x => x.Role.Name));
		}
	}
}
