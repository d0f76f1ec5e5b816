/*
 * Maps project config settings in both directions and flattens a model with its project into a
 * ProjectConfigSettingDto. The two setting maps treat JsonSetting differently: outbound copies it
 * directly, while inbound serializes it with Newtonsoft.
 */
using AutoMapper;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Domain.Entities;
using Assemble.Public.Data.Projects;
using Newtonsoft.Json;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// ProjectConfigSettingProfile AutoMapper profile definition.
    /// </summary>
    public class ProjectConfigSettingProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public ProjectConfigSettingProfile()
        {
            // JsonSetting is assigned as is; nothing is deserialized in this direction.
            CreateMap<Entities.ProjectConfigSetting, Public.Data.Projects.ProjectConfigSetting>()
                .ForMember(setting => setting.JsonSetting, options => options.MapFrom(x => x.JsonSetting));

            // The public value is serialized with JsonConvert.SerializeObject. For example, an
            // object with A = 1 becomes the text {"A":1}, and null becomes "null".
            CreateMap<Public.Data.Projects.ProjectConfigSetting, Entities.ProjectConfigSetting>()
                .ForMember(setting => setting.JsonSetting, options => options.MapFrom(x => JsonConvert.SerializeObject(x.JsonSetting)));

            // ModelId and ModelName come from the model, and ProjectId and ProjectName come from
            // its Project.
            CreateMap<Entities.Model, ProjectConfigSettingDto>()
                .ForMember(modelVersion => modelVersion.ModelId, options => options.MapFrom(x => x.Id))
                .ForMember(modelVersion => modelVersion.ModelName, options => options.MapFrom(x => x.Name))
                .ForMember(modelVersion => modelVersion.ProjectId, options => options.MapFrom(x => x.Project.Id))
                .ForMember(modelVersion => modelVersion.ProjectName, options => options.MapFrom(x => x.Project.Name));
        }
    }
}
