using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
	/// <summary>
	/// Base class for filter commands scoped to model versions; VersionIds starts empty.
	/// </summary>
	public class FiltersCommand
	{
		public FiltersCommand()
		{
			VersionIds = new List<int>();
		}

		public List<int> VersionIds { get; set; }
	}

	/// <summary>
	/// Adds nothing; the separate type only distinguishes the request.
	/// </summary>
	public class ValidFiltersCommand : FiltersCommand
	{
	}

	public class VersionDeltaTimesCommand : FiltersCommand
	{
	}

	public class FilterValuesCommand : FiltersCommand
    {
		/// <summary>
		/// The base constructor runs first, so VersionIds and PropertyIds both start empty.
		/// </summary>
		public FilterValuesCommand()
		{
			PropertyIds = new List<string>();
		}

	    public List<string> PropertyIds { get; set; }
    }

	/// <summary>
	/// Model to store the delta time of an item identified by its id.
	/// </summary>
	public class VersionDeltaTime
	{
		public int Id { get; set; }
		public DateTime DeltaTime { get; set; }
	}
}
