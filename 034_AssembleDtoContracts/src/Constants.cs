using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Dto.Contracts
{
    public static class Constants
    {
        /// <summary>
        /// Every publisher feature this contract declares.
        /// </summary>
        public static readonly IEnumerable<int> SupportedServiceFeatures = Enum.GetValues(typeof(PublisherFeature)).Cast<int>().ToArray();
    }
}
