/*
 * Sync source choice: the sync type, the view sync type, the chosen view and a query for the
 * available views.
 */
using System.Collections.Generic;
using Assemble.Domain.Entities.Sync;
using Assemble.Public.Data.Projects;

namespace Assemble.Publisher.Common.Models.Update
{
    public interface IUpdateSourceModel
    {
        SyncType SyncType { get; set; }
        SyncFromViewType ViewSyncType { get; set; }
        ModelView View { get; set; }
        IEnumerable<ModelView> GetAssembleViews();
    }
}
