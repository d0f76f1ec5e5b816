/*
 * Converts Assemble domain entities to the public project data types and back through AutoMapper.
 * The outbound maps rename Id and Name members and flatten parent model and project details into
 * flat properties. They also derive display values such as image URLs and data source titles. The
 * inbound maps restore only what the public shapes carry, so parent references come back as stubs.
 */
using Assemble.Domain.Entities;
using AutoMapper;

namespace Assemble.Api.Publish
{

public class PublisherDomainMappingProfile : Profile
{
    public PublisherDomainMappingProfile()
    {
	    // A null ImageAttachmentId yields the default project image path; otherwise the id is
	    // placed in the attachments route, so id 42 gives "/api/v1/attachments/42".
	    CreateMap<Project, Assemble.Public.Data.Projects.Project>()
            .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(p => p.Id))
            .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(p => p.Name))
            .ForMember(dest => dest.ImageUrl, 
                    opt => opt.MapFrom(p => p.ImageAttachmentId == null ? "/Content/images/layout/defaultproject.png" : string.Format("/api/v1/attachments/{0}", p.ImageAttachmentId)));
	    // Only Id and Name are renamed here; any other members rely on AutoMapper's same-name
	    // matching.
	    CreateMap<Assemble.Public.Data.Projects.Project, Project>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(p => p.ProjectId))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(p => p.ProjectName));

        // This element map is also what the Model map below uses to convert each entry of
        // ModelVersions into Versions.
        CreateMap<ModelVersion, Assemble.Public.Data.Projects.ModelVersion>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(mv => mv.Id))
            .ForMember(dest => dest.Guid, opt => opt.MapFrom(mv => mv.Guid))
            .ForMember(dest => dest.ModelVersionName, opt => opt.MapFrom(mv => mv.Name));

        // Datasource is exposed as the enum's name. DatasourceTitle uses that same name except for
        // AutoCad, which shows as "AutoCAD".
        CreateMap<Model, Assemble.Public.Data.Projects.Model>()
            .ForMember(dest => dest.Versions, opt => opt.MapFrom(p => p.ModelVersions))
            .ForMember(dest => dest.ActiveVersion, opt => opt.MapFrom(p => p.ModelVersions))
            .ForMember(dest => dest.ActiveVersion, opt => opt.MapFrom(p => p.ActiveVersion))
            .ForMember(dest => dest.ModelId, opt => opt.MapFrom(p => p.Id))
            .ForMember(dest => dest.ModelName, opt => opt.MapFrom(p => p.Name))
            .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(p => p.Project.Id))
            .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(p => p.Project.Name))
            .ForMember(dest => dest.Datasource, opt => opt.MapFrom(p => p.Datasource.ToString()))
            .ForMember(dest => dest.DatasourceTitle, opt => opt.MapFrom(p => p.Datasource == Datasource.AutoCad ? "AutoCAD" : p.Datasource.ToString()));

        // The public model carries only ProjectId, so Project is rebuilt as a new Project with
        // just Id set and Name left unset.
        CreateMap<Assemble.Public.Data.Projects.Model, Model>()
            .ForMember(dest => dest.ModelVersions, opt => opt.MapFrom(p => p.Versions))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(p => p.ModelId))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(p => p.ModelName))
            .ForMember(dest => dest.CreatedDate, opt => opt.MapFrom(p => p.CreatedDate))
            .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(p => p.CreatedBy))
            .ForMember(dest => dest.Project, opt => opt.MapFrom(m => new Project { Id = m.ProjectId }))
            .ForMember(dest => dest.Datasource, opt => opt.MapFrom(p => p.Datasource.ToString()));

        // Model and project identity are read through the Model and Model.Project navigations, so
        // both must be loaded for these values to be filled.
        CreateMap<TakeoffView, Assemble.Public.Data.Projects.ModelView>()
            .ForMember(dest => dest.ViewId, opt => opt.MapFrom(p => p.Id))
            .ForMember(dest => dest.ViewName, opt => opt.MapFrom(p => p.Name))
            .ForMember(dest => dest.ModelId, opt => opt.MapFrom(p => p.Model.Id))
            .ForMember(dest => dest.ModelName, opt => opt.MapFrom(p => p.Model.Name))
            .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(p => p.Model.Project.Id))
            .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(p => p.Model.Project.Name))
            .ForMember(dest => dest.AdditionalColumns, opt => opt.MapFrom(p => p.GetAdditionalColumns()))
            .ForMember(dest => dest.Grouping, opt => opt.MapFrom(p => p.Grouping));

        // AfterMap runs after the member mappings and hands AdditionalColumns to
        // SerializeAdditionalColumns, so the columns reach the entity through that method rather
        // than a direct member assignment.
        CreateMap<Assemble.Public.Data.Projects.ModelView, TakeoffView>()
            .ForMember(dest => dest.Name, opt => opt.MapFrom(p => p.ViewName))
            .ForMember(dest => dest.Grouping, opt => opt.MapFrom(p => p.Grouping))
            .AfterMap((s, d) => d.SerializeAdditionalColumns(s.AdditionalColumns));
    }
}
}
