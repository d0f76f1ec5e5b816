/*
 * Checks that the shared MappingUtility configuration compiles every map, and that a Rule with a
 * nested Constraint maps to the public contract and back to an equal Rule.
 */
using Assemble.Common.Core.Plumbing;
using Assemble.Domain.BusinessObjects;
using Xunit;
using Contract = Assemble.Public.Data.Projects;

namespace Assemble.Tests.DtoContracts
{
    public class MappingTests
    {
        [Fact]
        public void Configuration_CompilesEveryMap()
        {
            // There is no assertion; the test passes as long as this call does not throw.
            MappingUtility.Instance.ConfigurationProvider.CompileMappings();
        }

        [Fact]
        public void Rule_MapsToPublicAndBack()
        {
            var rule = new Rule("Level", PropertyType.String, new Condition(Operator.Equals, "L1"))
            {
                TargetId = 3,
                Constraints = { new Constraint("Width", PropertyType.Numeric, true, new Condition(Operator.GreaterThan, 2)) }
            };

            var contract = MappingUtility.Instance.Map<Contract.Rule>(rule);
            Assert.Equal("Width", contract.Constraints[0].Property);
            Assert.True(contract.Constraints[0].IsExcluded);

            // The round trip goes through GetInstance() and compares with Assert.Equal, so it
            // depends on Rule's own equality covering the condition, target and constraints.
            Assert.Equal(rule, MappingUtility.GetInstance().Map<Rule>(contract));
        }
    }
}
