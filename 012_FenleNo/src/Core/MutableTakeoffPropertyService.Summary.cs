using Assemble.Domain.Entities.Takeoff;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    /// <summary>
    /// Service for serving requests related to managing the custom properties used in a Takeoff project.
    /// </summary>
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService 
    {
    }
}
