using System;
using System.Collections.Generic;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;

namespace Assemble.Publisher.Common.Mappers
{
    public interface IMapper<in TSource, in TContext, out TResult>
    {
        TResult Map(TSource source, TContext context);
    }

    public interface ITimedMapper<in TSource, out TResult>
    {
        TResult Map(TSource source, PerformanceTimer timer);
    }

    /// <summary>
    /// Maps a whole document to category DTOs, one category at a time as they are enumerated.
    /// </summary>
    public interface IModelMapper
    {
        IEnumerable<CategoryDto> Categories { get; }
        ICollection<ApplicationCategory> CategoryNames { get; }
        PublisherConfiguration Configuration { get; set; }
        event EventHandler<CategoryNameEventArgs> MappingCategory;
        event EventHandler<System.EventArgs> MappingObject;
    }
}
