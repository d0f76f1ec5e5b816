/*
 * Adds an active project count and list to the basic license result; the parameterless constructor
 * starts the list empty, while the copying constructor copies only the base values.
 */
using System.Collections.Generic;
using Assemble.Public.Data.Licensing;

namespace FenleNo.Licensing
{
    public class LicenseInfo : SimpleLicenseInfo
    {
        public LicenseInfo()
        {
            ActiveProjectInfo = new List<ActiveProjectInfo>();
        }

        public LicenseInfo(SimpleLicenseInfo other) : base(other)
        {
        }

        public int ActiveProjectCount { get; set; }

        public List<ActiveProjectInfo> ActiveProjectInfo { get; set; }
    }
}
