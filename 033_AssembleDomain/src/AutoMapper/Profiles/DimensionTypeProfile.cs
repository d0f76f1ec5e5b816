using AutoMapper;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// DimensionTypeProfile AutoMapper profile definition.
    /// </summary>
    public class DimensionTypeProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public DimensionTypeProfile()
        {
            // Only Id and Description are listed, but other members with matching names are still
            // copied by convention. This map is one-way only.
            CreateMap<Entities.DimensionType, Public.Data.DimensionType>()
                .ForMember(
                    unit => unit.Id,
                    options => options.MapFrom(x => x.Id))
                .ForMember(
                    unit => unit.Description,
                    options => options.MapFrom(x => x.Description));
        }
    }
}
