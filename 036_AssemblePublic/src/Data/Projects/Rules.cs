using System.Collections.Generic;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Projects
{
	/// <summary>
	/// Rule that can carry nested constraints; the public constructor always starts with an empty
	/// constraint list.
	/// </summary>
	public class Rule : BaseConstraint
	{
		public Rule(string property, params Condition[] conditions)
			: base(property, conditions)
		{
			Constraints = new List<Constraint>();
		}

		/// <summary>
		/// Parameterless constructor for deserialization; Constraints stays null unless the payload
		/// supplies it.
		/// </summary>
		protected Rule()
		{
		}

		[JsonProperty(Required = Required.Default)]
		public int? TargetId { get; set; }

		[JsonProperty(Required = Required.Default)]
		public bool MergeDisabled { get; set; }

		/// <summary>
		/// Order 999 writes Constraints after the other properties.
		/// </summary>
		[JsonProperty(Order = 999)]
		public List<Constraint> Constraints { get; set; }

		public int VersionId { get; set; }
	}

	/// <summary>
	/// Starts with an empty rule list, so Rules is never null unless it is set to null.
	/// </summary>
	public class RuleSet
	{
		public RuleSet()
		{
			Rules = new List<Rule>();
		}

		public IEnumerable<Rule> Rules { get; set; }
	}

	public class MergeRulesRequest
	{
		public MergeRulesRequest()
		{
			// Starts empty so callers can add rules without a null check.
			Rules = new Dictionary<RuleAction, List<Rule>>();
		}

		/// <summary>
		/// The original RuleSet that these rules are attempting to merge into
		/// </summary>
		public RuleSet RuleSet { get; set; }

		/// <summary>
		/// The rules to merge into the RuleSet
		/// </summary>
		public IDictionary<RuleAction, List<Rule>> Rules { get; set; }
	}
}
