/*
 * Registers a one-way AutoMapper map from the domain property-type metadata entity to its public
 * data counterpart. Each copied member is named explicitly rather than left to name matching.
 */
using AutoMapper;

using Assemble.Domain.Entities;
using Assemble.Public.Data;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// AssemblePropertyTypeMetadataProfile AutoMapper profile definition.
    /// </summary>
    public class AssemblePropertyTypeMetadataProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public AssemblePropertyTypeMetadataProfile()
        {
            // Every destination member here is read from the same-named source member. A member
            // added to the destination but not listed still falls back to AutoMapper's name
            // convention. This profile registers no reverse map, so public metadata cannot be
            // turned back into entities through it.
            CreateMap<Entities.AssemblePropertyTypeMetadata, Public.Data.AssemblePropertyTypeMetadata>()
                .ForMember(
                    meta => meta.Id,
                    options => options.MapFrom(x => x.Id))
                .ForMember(
                    meta => meta.PropertyTypeId,
                    options => options.MapFrom(x => x.PropertyTypeId))
                .ForMember(
                    meta => meta.Name,
                    options => options.MapFrom(x => x.Name))
                .ForMember(
                    meta => meta.DisplayName,
                    options => options.MapFrom(x => x.DisplayName))
                .ForMember(
                    meta => meta.DisplayOrder,
                    options => options.MapFrom(x => x.DisplayOrder))
                .ForMember(
                    meta => meta.Type,
                    options => options.MapFrom(x => x.Type))
                .ForMember(
                    meta => meta.ValueDefinitions,
                    options => options.MapFrom(x => x.ValueDefinitions));
        }
    }
}
