/*
 * Observable collection of repositories that re-sorts by PrettyServer after every insert, so the
 * insert index does not fix an item's position.
 */
using System.Collections.ObjectModel;

namespace Assemble.Publisher.Common.Models
{
    public class RepositoryModelList : ObservableCollection<RepositoryModel>
    {
        protected override void InsertItem(int index, RepositoryModel item)
        {
            base.InsertItem(index, item);
            this.Sort(r => r.PrettyServer);
        }
    }
}
