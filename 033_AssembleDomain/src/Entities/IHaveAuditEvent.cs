using System;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// Raises an event for each operation to be audited.
    /// </summary>
    public interface IHaveAuditEvent
    {
        /// <summary>
        /// A field-like event is null when nothing has subscribed, so implementers must null-check
        /// it before raising.
        /// </summary>
        event EventHandler<AuditEventArgs> Audit;
    }
}
