/*
 * Serializable record tying a document handle and a connection Guid to the project, model and
 * sheet set used with them. The full constructor stamps DateAccessed with UTC now when no time is
 * passed; the parameterless one leaves it null.
 */
using System;

namespace Assemble.Publisher.Common.Models
{
    [Serializable]
    public class ModelCookie
    {
        public ModelCookie() { }

        public ModelCookie(string handle, Guid connectionGuid, int projectId, int modelId, string sheetSetId = null, DateTime? dataAccessed = null)
        {
            Handle = handle;
            ConnectionGuid = connectionGuid;
            ProjectId = projectId;
            ModelId = modelId;
            SheetSetId = sheetSetId;
            DateAccessed = dataAccessed ?? DateTime.UtcNow;
        }

        public string Handle { get; set; }
        public Guid ConnectionGuid { get; set; }
        public int ProjectId { get; set; }
        public int ModelId { get; set; }
        public string SheetSetId { get; set; }
        public DateTime? DateAccessed { get; set; }
    }
}
