using AutoMapper;

using Assemble.Domain.Entities;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// AssemblePropertyProfile AutoMapper profile definition.
    /// </summary>
    public class AssemblePropertyProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public AssemblePropertyProfile()
        {
            // Maps in both directions by matching member names, so a member renamed on only one
            // side is left unset unless the configuration is validated.
            CreateMap<Entities.AssembleProperty, Public.Data.Projects.AssembleProperty>();
            CreateMap<Public.Data.Projects.AssembleProperty, Entities.AssembleProperty>();

            // The same entity also maps to and from the default-value contract, so a change to the
            // entity affects both public shapes.
            CreateMap<Entities.AssembleProperty, Public.Data.Projects.AssemblePropertyDefault>();
            CreateMap<Public.Data.Projects.AssemblePropertyDefault, Entities.AssembleProperty>();
        }
    }
}
