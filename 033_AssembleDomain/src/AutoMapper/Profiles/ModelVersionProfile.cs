/*
 * Registers AutoMapper maps that turn a ModelVersion entity into five different DTO shapes. Each
 * map renames the entity's Id and Name to ModelVersionId and ModelVersionName and copies the
 * project and model identifiers and names across unchanged. ElapsedTime and PassThrough are
 * ignored in every map, so they keep whatever value the new destination object starts with and are
 * left for the caller to set after mapping. The maps take effect once this profile is added to a
 * MapperConfiguration, and the file holds no other state.
 */
using Assemble.Common.Dto;
using Assemble.Common.Dto.Auditing;
using Assemble.Common.Dto.Auditing.ActionResults;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Domain.Entities;
using AutoMapper;

namespace Assemble.Domain.AutoMapper.Profiles
{
    /// <summary>
    /// Deriving from Profile lets AutoMapper pick up this class and collect the CreateMap calls
    /// made in its constructor.
    /// </summary>
    public class ModelVersionProfile : Profile
    {
        /// <summary>
        /// AutoMapper records each CreateMap call made here when the profile is instantiated during
        /// configuration, so every map and its member rules must be declared inside this
        /// constructor.
        /// </summary>
        public ModelVersionProfile()
        {
            // This is the only map that also copies CreatedDate, CreatedBy, VersionNumber and
            // Comments. Same-name members such as ProjectId are still listed explicitly, so
            // renaming either side fails at compile time instead of silently dropping the value.
            CreateMap<ModelVersion, ModelVersionDto>()
                .ForMember(modelVersion => modelVersion.ModelVersionId, options => { options.MapFrom(x => x.Id); })
                .ForMember(modelVersion => modelVersion.ModelVersionName, options => { options.MapFrom(x => x.Name); })
                .ForMember(modelVersion => modelVersion.ProjectId, options => { options.MapFrom(x => x.ProjectId); })
                .ForMember(modelVersion => modelVersion.ProjectName, options => { options.MapFrom(x => x.ProjectName); })
                .ForMember(modelVersion => modelVersion.ModelId, options => { options.MapFrom(x => x.ModelId); })
                .ForMember(modelVersion => modelVersion.ModelName, options => { options.MapFrom(x => x.ModelName); })
                .ForMember(modelVersion => modelVersion.CreatedDate, options => { options.MapFrom(x => x.CreatedDate); })
                .ForMember(modelVersion => modelVersion.CreatedBy, options => { options.MapFrom(x => x.CreatedBy); })
                .ForMember(modelVersion => modelVersion.VersionNumber, options => { options.MapFrom(x => x.VersionNumber); })
                .ForMember(modelVersion => modelVersion.Comments, options => { options.MapFrom(x => x.Comments); })
                .ForMember(modelVersion => modelVersion.ElapsedTime, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.PassThrough, options => { options.Ignore(); });
            
            // CurrentUser is ignored along with the two timing fields, so a mapped
            // ModelVersionWithUserDto carries no user until the caller assigns one. CreatedDate
            // and the other audit fields are not listed here. They are filled only if the DTO has
            // same-named members, which AutoMapper then maps by convention.
            CreateMap<ModelVersion, ModelVersionWithUserDto>()
                .ForMember(modelVersion => modelVersion.ModelVersionId, options => { options.MapFrom(x => x.Id); })
                .ForMember(modelVersion => modelVersion.ModelVersionName, options => { options.MapFrom(x => x.Name); })
                .ForMember(modelVersion => modelVersion.ProjectId, options => { options.MapFrom(x => x.ProjectId); })
                .ForMember(modelVersion => modelVersion.ProjectName, options => { options.MapFrom(x => x.ProjectName); })
                .ForMember(modelVersion => modelVersion.ModelId, options => { options.MapFrom(x => x.ModelId); })
                .ForMember(modelVersion => modelVersion.ModelName, options => { options.MapFrom(x => x.ModelName); })
                .ForMember(modelVersion => modelVersion.ElapsedTime, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.PassThrough, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.CurrentUser, options => { options.Ignore(); });

            // UpdatedProperties has no source on the entity. Ignoring it keeps configuration
            // validation from reporting it as unmapped, and the mapped DTO leaves it at its
            // initial value.
            CreateMap<ModelVersion, ModelVersionDataDto>()
                .ForMember(modelVersion => modelVersion.ModelVersionId, options => { options.MapFrom(x => x.Id); })
                .ForMember(modelVersion => modelVersion.ModelVersionName, options => { options.MapFrom(x => x.Name); })
                .ForMember(modelVersion => modelVersion.ProjectId, options => { options.MapFrom(x => x.ProjectId); })
                .ForMember(modelVersion => modelVersion.ProjectName, options => { options.MapFrom(x => x.ProjectName); })
                .ForMember(modelVersion => modelVersion.ModelId, options => { options.MapFrom(x => x.ModelId); })
                .ForMember(modelVersion => modelVersion.ModelName, options => { options.MapFrom(x => x.ModelName); })
                .ForMember(modelVersion => modelVersion.UpdatedProperties, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.ElapsedTime, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.PassThrough, options => { options.Ignore(); });

            // ViewId and ViewName are ignored because the entity supplies nothing for them, so
            // they stay at the DTO's defaults after mapping.
            CreateMap<ModelVersion, SyncModelVersionDto>()
                .ForMember(modelVersion => modelVersion.ModelVersionId, options => { options.MapFrom(x => x.Id); })
                .ForMember(modelVersion => modelVersion.ModelVersionName, options => { options.MapFrom(x => x.Name); })
                .ForMember(modelVersion => modelVersion.ProjectId, options => { options.MapFrom(x => x.ProjectId); })
                .ForMember(modelVersion => modelVersion.ProjectName, options => { options.MapFrom(x => x.ProjectName); })
                .ForMember(modelVersion => modelVersion.ModelId, options => { options.MapFrom(x => x.ModelId); })
                .ForMember(modelVersion => modelVersion.ModelName, options => { options.MapFrom(x => x.ModelName); })
                .ForMember(modelVersion => modelVersion.ViewId, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.ViewName, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.ElapsedTime, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.PassThrough, options => { options.Ignore(); });
            
            // EstimateProperty is ignored, so mapping only seeds the identifying version, project
            // and model fields. For example, an entity with Id 7 and Name "v2" yields
            // ModelVersionId 7 and ModelVersionName "v2", with EstimateProperty left untouched.
            CreateMap<ModelVersion, CreateEstimateDto>()
                .ForMember(modelVersion => modelVersion.ModelVersionId, options => { options.MapFrom(x => x.Id); })
                .ForMember(modelVersion => modelVersion.ModelVersionName, options => { options.MapFrom(x => x.Name); })
                .ForMember(modelVersion => modelVersion.ProjectId, options => { options.MapFrom(x => x.ProjectId); })
                .ForMember(modelVersion => modelVersion.ProjectName, options => { options.MapFrom(x => x.ProjectName); })
                .ForMember(modelVersion => modelVersion.ModelId, options => { options.MapFrom(x => x.ModelId); })
                .ForMember(modelVersion => modelVersion.ModelName, options => { options.MapFrom(x => x.ModelName); })
                .ForMember(modelVersion => modelVersion.EstimateProperty, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.ElapsedTime, options => { options.Ignore(); })
                .ForMember(modelVersion => modelVersion.PassThrough, options => { options.Ignore(); });
        }
    }
}
