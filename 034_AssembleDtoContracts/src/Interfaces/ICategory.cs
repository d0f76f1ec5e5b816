/*
 * Describes a category of source objects with its configuration, visibility, objects and
 * attachments; GetObjectCount counts with or without hidden objects.
 */
using Assemble.Domain.Entities;
using System.Collections.Generic;

namespace Assemble.Dto.Contracts.Interfaces
{
    public interface ICategory : IConfigurable
    {
        int Id { get; }
        string Name { get; }
        bool IsHidden { get; }
        bool NestedInstances { get; set; }
        int GetObjectCount(bool excludeHidden);
        IEnumerable<IObject> Objects { get; }
        IEnumerable<IAttachmentInfo> Attachments { get; }
    }
}
