using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;

namespace Assemble.Data.Repositories
{
  /// <summary>
  /// Every member works from the same project property data object, or from a property built from
  /// one.
  /// </summary>
  public interface IProjectAssemblePropertyFactory
  {
    /// <summary>
    /// Builds a project assemble property based on a project assemble property object where available filters is empty.
    /// </summary>
    IProjectAssembleProperty BuildProperty(ProjectAssemblePropertyDataObject projectAssemblePropertyData);

    /// <summary>
    /// Builds the project assemble property metadata object which has the definition of a project assemble property. and its availeble filters if any.
    /// </summary>
    AssemblePropertyMetadata BuildMetadata(ProjectAssemblePropertyDataObject projectAssemblePropertyData);

    /// <summary>
    /// Builsds the sql column information of a project assemble property.
    /// </summary>
    /// <param name="property">The property to build on</param>
    SqlColumnInformation BuildColumnInformation(IProjectAssembleProperty property);

    /// <summary>
    /// Unlike the Build members, this starts from an already built property rather than from its
    /// data object.
    /// </summary>
    ExpandedMutableProperty GetMutableProperty(IProjectAssembleProperty property);

    /// <summary>
    /// Builds a project assemble property available filter. 
    /// </summary>
    AssembleAvailableFilterProperty GetAvailableFilter(ProjectAssemblePropertyDataObject projectAssemblePropertyData);
  }
}
