/*
 * Pairs an override with the actual property name it matched; both values are fixed by the
 * constructor.
 */
namespace Assemble.Domain.BusinessObjects
{
    public class MatchedInstancePropertyOverride
    {
        public MatchedInstancePropertyOverride(string actualPropertyName,
            InstancePropertyOverride instancePropertyOverride)
        {
            InstancePropertyOverride = instancePropertyOverride;
            ActualPropertyName = actualPropertyName;
        }

        public InstancePropertyOverride InstancePropertyOverride { get; private set; }

        public string ActualPropertyName { get; private set; }
    }
}
