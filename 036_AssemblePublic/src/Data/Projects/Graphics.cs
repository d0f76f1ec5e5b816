using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class ColorInstancesRequest
    {
        /// <summary>
        /// Gets or sets the name of the property.
        /// </summary>
        /// <value>The name of the property.</value>
        public string PropertyName { get; set; }

        /// <summary>
        /// Gets or sets the model version ids.
        /// </summary>
        /// <value>The model version ids.</value>
        public List<int> ModelVersionIds { get; set; }

        /// <summary>
        /// Gets or sets the rule set.
        /// </summary>
        /// <value>The rule set.</value>
        public RuleSet RuleSet { get; set; }
    }

    /// <summary>
    /// One colour per source id, as four 0-255 channels.
    /// </summary>
    public class ColorOverride
    {
        public ColorOverride()
        {
            // Defaults every channel to 255, so an unset override is opaque white.
            Blue = Green = Red = Alpha = 0xff;
        }

        public long SourceId { get; set; }
        
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public byte Alpha { get; set; }
    }
}
