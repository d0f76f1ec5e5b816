/*
 * Extends a project with a count of shared views and a last activity time that is not mapped to
 * storage.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Assemble.Domain.Entities
{
    public class SharedViewsProject : Project
    {
        public int NumSharedViews { get; set; }

        [NotMapped]
        public DateTime? LastActivity { get; set; }

    }
}
