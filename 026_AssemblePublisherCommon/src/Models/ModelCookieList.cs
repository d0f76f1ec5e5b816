/*
 * Collection of model cookies with a lookup for the newest cookie matching a connection and a
 * handle.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Assemble.Publisher.Common.Models
{
    public class ModelCookieList : ObservableCollection<ModelCookie>
    {
        /// <summary>
        /// Returns null at once when usedBefore is true. Otherwise the handle must match exactly
        /// and case-sensitively, and the latest DateAccessed wins; null dates sort last when
        /// descending.
        /// </summary>
        public ModelCookie GetModelCookie(Guid connectionGuid, string modelHandle, bool usedBefore = false)
        {
            if (usedBefore)
            {
                return null;
            }
            return (from c in this
                    where c.ConnectionGuid == connectionGuid
                        && !string.IsNullOrEmpty(c.Handle)
                        && c.Handle.Equals(modelHandle)
                    orderby c.DateAccessed descending
                    select c).FirstOrDefault();
        }
    }
}
