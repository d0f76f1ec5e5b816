/*
 * Configures AutoMapper to turn a Model entity into a ModelDto. Id and Name are renamed to ModelId
 * and ModelName, and the owning Project is flattened into ProjectId and ProjectName.
 */
using AutoMapper;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Common.Dto.Auditing.BusinessEvents;
using Assemble.Domain.Entities;

namespace Assemble.Domain.AutoMapper.Profiles
{
    public class ModelProfile: Profile
    {
        public ModelProfile()
        {
            CreateMap<Model, ModelDto>()
                .ForMember(modelVersion => modelVersion.ModelId, options => options.MapFrom(x => x.Id))
                .ForMember(modelVersion => modelVersion.ModelName, options => options.MapFrom(x => x.Name))
                .ForMember(modelVersion => modelVersion.ProjectId, options => options.MapFrom(x => x.Project.Id))
                .ForMember(modelVersion => modelVersion.ProjectName, options => options.MapFrom(x => x.Project.Name));
        }
    }
}
