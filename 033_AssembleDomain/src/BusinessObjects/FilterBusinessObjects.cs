/*
 * Plain data holders for filter trees and for the filter values collected per project and per
 * model version. IncludeFilter nests through Children. Per-version values go from
 * VersionValuesGroup to FilterVersionValues to FilterValues. ProjectValuesGroup can be cached by
 * project.
 */
using System.Collections.Generic;
using Assemble.Common.Caching;
using Assemble.Domain.Entities;

namespace Assemble.Domain.BusinessObjects
{
  public class IncludeFilter
  {
    public IncludeFilter()
    {
      // Children starts empty rather than null, so a leaf filter can be walked without null
      // checks.
      Children = new List<IncludeFilter>();
    }

    public List<IncludeFilter> Children { get; set; }

    public IncludeFilterValue Value { get; set; }
  }

  public class ProjectValuesGroup : ICacheableItem
  {
    public ProjectValuesGroup()
    {
      GlobalValues = new List<FilterValues>();
    }

    public List<FilterValues> GlobalValues { get; set; }

    public string CacheIndicator { get; set; }

    public int ProjectId { get; set; }

    /// <summary>
    /// The cache key is rebuilt on every read from the current ProjectId; for example, project 42
    /// yields the single key "42".
    /// </summary>
    public IEnumerable<string> CacheIds => new[] { ProjectId.ToString() };
  }

  public class VersionValuesGroup
  {
    public VersionValuesGroup()
    {
      Versions = new List<FilterVersionValues>();
    }

    public List<FilterVersionValues> Versions { get; set; }
  }

  public class FilterVersionValues
  {
    public FilterVersionValues()
    {
      VersionValues = new List<FilterValues>();
    }

    public int VersionId { get; set; }

    public int ModelId { get; set; }

    public List<FilterValues> VersionValues { get; set; }
  }

  public class FilterValues
  {
    public FilterValues()
    {
      // Values holds untyped objects, so callers must know the value type from context such as
      // Source.
      Values = new List<object>();
    }

    public string Id { get; set; }

    public List<object> Values { get; set; }

    public PropertySource Source { get; set; }
  }
}
