/*
 * Registers AutoMapper maps that flatten a SharedView and its FederatedView navigation into audit
 * DTOs for shared views. Both maps take the view id from FederatedViewId and the name and layout
 * from FederatedView, so FederatedView needs to be loaded on the source for those members to be
 * filled.
 */
using Assemble.Common.Dto.Auditing.ActionResults;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Domain.AutoMapper.Profiles;

public class SharedViewProfile: global::AutoMapper.Profile
{
  public SharedViewProfile()
  {
    // Id and ViewId both receive FederatedViewId, and Layout comes from the view's
    // SharingDescription rather than a layout field.
    CreateMap<SharedView, SharedViewDto>()
      .ForMember(view => view.Id, options => options.MapFrom(x => x.FederatedViewId))
      .ForMember(view => view.ViewId, options => options.MapFrom(x => x.FederatedViewId))
      .ForMember(view => view.ViewName, options => options.MapFrom(x => x.FederatedView.Name))
      .ForMember(view => view.Layout, options => options.MapFrom(x => x.FederatedView.SharingDescription))
      .ForMember(view => view.ProjectId, options => options.MapFrom(x => x.FederatedView.ProjectId))
      .ForMember(view => view.ProjectName, options => options.MapFrom(x => x.FederatedView.ProjectName))
      .ForMember(view => view.SelectedModels, options => options.MapFrom(x => x.FederatedView.SelectedModels));

    // Used when adding FederatedView to SharedViews - AddSharedViewDto
    CreateMap<SharedView, AddSharedViewDto>()
      .ForMember(view => view.ViewId, options => options.MapFrom(x => x.FederatedViewId))
      .ForMember(view => view.ViewName, options => options.MapFrom(x => x.FederatedView.Name))
      .ForMember(view => view.Layout, options => options.MapFrom(x => x.FederatedView.SharingDescription));
  }
}
