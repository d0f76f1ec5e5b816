/*
 * Describes a submitted inventory: name, description, document title and version, DWF flag, tags,
 * types, submitter and submission time; Id is settable only within the class and subclasses.
 */
using Assemble.Domain.Core;
using System;
using System.Collections.Generic;

namespace Assemble.Domain.Entities
{
    public class Inventory : EntityObject
    {
        public virtual int Id { get; protected set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual bool IsDWF { get; set; }
        public virtual string DocumentTitle { get; set; }
        public virtual string VersionNumber { get; set; }
        public virtual IEnumerable<Tag> Tags { get; set; }
        public virtual IEnumerable<Type> Types { get; set; }
        public virtual DateTime DateSubmitted { get; set; }
        public virtual string SubmittedBy { get; set; }
    }
}
