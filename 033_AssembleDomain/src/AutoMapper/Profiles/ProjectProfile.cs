/*
 * Registers AutoMapper maps from the Project entity to two audit DTOs, copying Id into ProjectId
 * and Name into ProjectName.
 */
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Domain.Entities;

namespace Assemble.Domain.AutoMapper.Profiles;

public class ProjectProfile : global::AutoMapper.Profile
{
  public ProjectProfile()
  {
    // UnitType is derived from ProjectUnits: one or more entries give "Metric", while a null or
    // empty collection gives "Imperial".
    CreateMap<Project, ProjectDto>()
      .ForMember(project => project.ProjectId, options => options.MapFrom(x => x.Id))
      .ForMember(project => project.ProjectName, options => options.MapFrom(x => x.Name))
      .ForMember(project => project.UnitType, options => options.MapFrom(x => x.ProjectUnits != null && x.ProjectUnits.Any() ? DimensionUnitTypes.Metric.ToString() : DimensionUnitTypes.Imperial.ToString()));

    // Deleted projects keep their id and name, but UnitType stays unset.
    CreateMap<Project, DeletedProjectDto>()
      .ForMember(project => project.ProjectId, options => options.MapFrom(x => x.Id))
      .ForMember(project => project.ProjectName, options => options.MapFrom(x => x.Name))
      .ForMember(project => project.UnitType, options => options.Ignore());
  }
}
