/*
 * Stores the client id, secret and enabled flag of a named application; the nested enum lists
 * known names while AppName stays a plain string.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class HubDependent : IEntity
    {
        public enum HubDependentAppNames
        {
            Unknown,
            WebApplication,
            PublisherService
        }

        public virtual int Id { get; set; }
        public virtual string AppName { get; set; }
        public virtual string ClientId { get; set; }
        public virtual string ClientSecret { get; set; }
        public virtual bool IsEnabled { get; set; }
    }
}
