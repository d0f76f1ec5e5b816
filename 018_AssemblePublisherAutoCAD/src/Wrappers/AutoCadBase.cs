/*
 * Holds a BuildingWorks set at construction, which only this class can replace, and a settable
 * Configuration.
 */
using Assemble.Dto.Contracts;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AutoCadBase
    {
        public BuildingWorks BuildingWorks { get; private set; }
        public AutoCadBase(BuildingWorks buildingWorks)
        {
            BuildingWorks = buildingWorks;
        }
        public PublisherConfiguration Configuration { get; set; }
    }
}
