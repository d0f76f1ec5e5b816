/*
 * Registers AutoMapper maps from user entities, preference business objects and authenticated
 * principals to user DTOs and view models. The entity maps rename Id or ProfileId and Name, while
 * the IPrincipal map skips member matching and builds the DTO from claims through createUserDto.
 */
using System.Security.Claims;
using System.Security.Principal;
using Assemble.Common.Dto.Auditing;
using Assemble.Common.Extensions;
using Assemble.Public.Data.Users;

namespace Assemble.Domain.AutoMapper.Profiles;

using global::AutoMapper;

using Entities;

public class UserProfile : Profile
{
  public UserProfile()
  {
    // UserDto.Id takes ProfileId here, whereas the Public User and view-model maps below use the
    // entity Id as UserId.
    CreateMap<User, UserDto>()
      .ForMember(user => user.Id, options => options.MapFrom(x => x.ProfileId))
      .ForMember(user => user.UserName, options => options.MapFrom(x => x.Name));

    // ConstructUsing hands the whole principal to createUserDto, which reads claims rather than
    // properties.
    CreateMap<IPrincipal, UserDto>().ConstructUsing(iprincipal => createUserDto(iprincipal));

    CreateMap<User, Public.Data.Users.User>().ForMember(dest => dest.UserId, opt => opt.MapFrom(p => p.Id))
      .ForMember(dest => dest.UserName, opt => opt.MapFrom(p => p.Name));
    // ReverseMap also registers the Public-to-business-object direction for preferences.
    CreateMap<BusinessObjects.UserPreference, Public.Data.Users.UserPreference>().ReverseMap();

    CreateMap<Entities.User, UserViewModel>().ForMember(dest => dest.UserId, opt => opt.MapFrom(p => p.Id))
      .ForMember(dest => dest.UserName, opt => opt.MapFrom(p => p.Name));
  }

  /// <summary>
  /// DO NOT USE THIS METHOD UNLESS YOU HAVE AUTHENTICATED USER TO PASS IN
  /// </summary>
  private static UserDto createUserDto(IPrincipal iprincipal)
  {
    var principal = iprincipal as ClaimsPrincipal;

    var userDto = new UserDto();
    {
      // Id and ProfileId both hold the principal's profile id.
      userDto.Id = principal.GetProfileId();
      userDto.ProfileId = principal.GetProfileId();
      //UserName
      userDto.UserName = principal.GetClaim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name");
      //Email
      userDto.Email = principal.GetClaim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");
      userDto.IsAdministrator = principal.IsAdministrator();
      // IsEnabled is set to true without consulting any claim.
      userDto.IsEnabled = true;
    }
    return userDto;
  }
}
