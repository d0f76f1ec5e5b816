/*
 * Links a share token to a federated view and records when it was shared, for which client, and
 * the sharing user's name and id.
 */
using System;

namespace Assemble.Domain.BusinessObjects
{
    public class SharedView
    {
        public Guid ShareToken { get; set; }
        public FederatedView FederatedView { get; set; }
        public int FederatedViewId { get; set; }
        public DateTime SharedDate { get; set; }
        public string ClientId { get; set; }
        public string SharedByUserName { get; set; }
        public int SharedByUserId { get; set; }
    }
}
