/*
 * Looks up takeoff views by integer id, or lists the views belonging to one model.
 */
using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface ITakeoffViewService : IDataService<TakeoffView>
    {
        TakeoffView GetById(int id);
        IEnumerable<TakeoffView> GetViewsForModel(Model model);
    }
}
