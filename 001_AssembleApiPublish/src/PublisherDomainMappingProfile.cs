/*
 * Registers AutoMapper maps between the domain entities and the public project data types.
 * Projects and models are mapped in both directions, and model versions only toward the public
 * form. Members that are not configured are left to AutoMapper's matching by name.
 */
using AutoMapper;

using Assemble.Domain.Entities;
using System;

namespace Assemble.Api.Publish
{
    public class PublisherDomainMappingProfile : Profile
    {
        public PublisherDomainMappingProfile()
        {
            // A project with no image attachment gets the default project image path. Otherwise
            // the URL is built from the attachment id, so id 42 gives /api/v1/attachments/42.
            CreateMap<Domain.Entities.Project, Public.Data.Projects.Project>()
                .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(p => p.Id))
                .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(p => p.Name))
                .ForMember(
                    dest => dest.ImageUrl,
                    opt => opt.MapFrom(p => p.ImageAttachmentId == null ? "/Content/images/layout/defaultproject.png" : string.Format("/api/v1/attachments/{0}", p.ImageAttachmentId)));

            // Only the id and name are renamed on the way back, so the image URL has no
            // counterpart here.
            CreateMap<Public.Data.Projects.Project, Domain.Entities.Project>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(p => p.ProjectId))
                .ForMember(dest => dest.Name, opt => opt.MapFrom(p => p.ProjectName));

            CreateMap<ModelVersion, Public.Data.Projects.ModelVersion>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(mv => mv.Id))
                .ForMember(dest => dest.Guid, opt => opt.MapFrom(mv => mv.Guid))
                .ForMember(dest => dest.ModelVersionName, opt => opt.MapFrom(mv => mv.Name));

            // Project id and name are flattened from the model's Project. DatasourceTitle shows
            // Inventor as "AutoCAD", and every other datasource by its enum name.
            CreateMap<Model, Public.Data.Projects.Model>()
                .ForMember(dest => dest.Versions, opt => opt.MapFrom(p => p.ModelVersions))
                .ForMember(dest => dest.ActiveVersion, opt => opt.MapFrom(p => p.ModelVersions))
                .ForMember(dest => dest.ActiveVersion, opt => opt.MapFrom(p => p.ActiveVersion))
                .ForMember(dest => dest.ModelId, opt => opt.MapFrom(p => p.Id))
                .ForMember(dest => dest.ModelName, opt => opt.MapFrom(p => p.Name))
                .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(p => p.Project.Id))
                .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(p => p.Project.Name))
                .ForMember(dest => dest.Datasource, opt => opt.MapFrom(p => p.Datasource.ToString()))
                .ForMember(dest => dest.DatasourceTitle, opt => opt.MapFrom(p => p.Datasource == Domain.Entities.Datasource.Inventor ? "AutoCAD" : p.Datasource.ToString()));

            // The domain Project is a new object with only Id set from ProjectId. Datasource is
            // passed through as the string form of the public value.
            CreateMap<Public.Data.Projects.Model, Model>()
                .ForMember(dest => dest.ModelVersions, opt => opt.MapFrom(p => p.Versions))
                .ForMember(dest => dest.Id, opt => opt.MapFrom(p => p.ModelId))
                .ForMember(dest => dest.Name, opt => opt.MapFrom(p => p.ModelName))
                .ForMember(dest => dest.CreatedDate, opt => opt.MapFrom(p => p.CreatedDate))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(p => p.CreatedBy))
                .ForMember(dest => dest.Project, opt => opt.MapFrom(m => new Project { Id = m.ProjectId }))
                .ForMember(dest => dest.Datasource, opt => opt.MapFrom(p => p.Datasource.ToString()));
        }
    }
}
