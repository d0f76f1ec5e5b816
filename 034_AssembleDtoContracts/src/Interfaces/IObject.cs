/*
 * Describes one source object with its identity, type link, visibility, parameters, geometry and
 * level elevations, combining IHasParameters and IHasGeometry.
 */
using Assemble.Domain.Interfaces;
using System.Collections.Generic;

namespace Assemble.Dto.Contracts.Interfaces
{
    public interface IObject : IHasParameters, IHasGeometry
    {
        long Id { get; }
        string UniqueId { get; }
        long TypeId { get; }
        string Name { get; }
        bool IsType { get; }
        bool IsNullType { get; }//Object has no type reference
        bool IsHidden { get; }
        IEnumerable<IParameter> AdditionalParameters { get; }
        IEnumerable<string> TypeParameterNames { get; } //Used to distinguish type and instance parameters.
        /// <summary>
        /// Elevations are nullable, so a missing value is null rather than zero.
        /// </summary>
        double? TopLevelElevation { get; }
        double? BaseLevelElevation { get; }
        bool IncludeHiddenParameters { get; set; }
    }
}
