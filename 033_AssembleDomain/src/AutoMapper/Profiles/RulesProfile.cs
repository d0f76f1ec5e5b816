/*
 * Registers AutoMapper maps between the domain rule types and their Public.Data.Projects
 * counterparts, relying only on AutoMapper's default matching by member name.
 */
using Assemble.Domain.BusinessObjects;

namespace Assemble.Domain.AutoMapper.Profiles
{
	public class RulesProfile : global::AutoMapper.Profile
	{
		public RulesProfile()
		{
			CreateMap<Condition, Public.Data.Projects.Condition>();
			CreateMap<Public.Data.Projects.Condition, Condition>();
			CreateMap<Constraint, Public.Data.Projects.Constraint>();
			CreateMap<Public.Data.Projects.Constraint, Constraint>();
			CreateMap<Rule, Public.Data.Projects.Rule>();
			CreateMap<Public.Data.Projects.Rule, Rule>();
			// VersionedRule shares the public Rule type with Rule, so both domain types map to and
			// from it.
			CreateMap<VersionedRule, Public.Data.Projects.Rule>();
			CreateMap<Public.Data.Projects.Rule, VersionedRule>();
			CreateMap<RuleSet, Public.Data.Projects.RuleSet>();
			CreateMap<Public.Data.Projects.RuleSet, RuleSet>();
			// InstanceRule maps only outward to the public Rule; no reverse map is registered.
			CreateMap<InstanceRule, Public.Data.Projects.Rule>();
			CreateMap<RuleAction, Public.Data.Projects.RuleAction>();
			CreateMap<Public.Data.Projects.RuleAction, RuleAction>();
		}
	}
}
