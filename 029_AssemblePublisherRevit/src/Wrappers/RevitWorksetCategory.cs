/*
 * Turns a set of Revit worksets into one fixed category named "Worksets" with id 0, wrapping each
 * workset as an object that carries its own sequence id.
 */
#region Namespaces

using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;

#endregion

namespace Assemble.Publisher.Revit.Wrappers;

public class RevitWorksetCategory : ICategory, IConfigurable
{
    private readonly List<IObject> _objects;

    public RevitWorksetCategory(
        IEnumerable<Autodesk.Revit.DB.Workset> worksets,
        IDocument document)
    {
        // Pre-increment makes the first workset get long.MinValue + 1, the next long.MinValue + 2,
        // and so on; the List constructor enumerates the Select at once, so each id is assigned
        // exactly once, in input order.
        long sourceId = long.MinValue;

        _objects = new List<IObject>(
            worksets.Select(x =>
                new RevitWorksetObject(x, document, ++sourceId)));
    }

    public bool IsHidden => false;
    public bool NestedInstances { get; set; }
    public PublisherConfiguration Configuration { get; set; }
    public int Id => 0;
    public string Name => "Worksets";
    public IEnumerable<IObject> Objects => _objects;
    public IEnumerable<IAttachmentInfo> Attachments => Enumerable.Empty<IAttachmentInfo>();

    /// <summary>
    /// The excludeHidden flag is not consulted; every wrapped object is counted.
    /// </summary>
    public int GetObjectCount(bool excludeHidden) => Objects.Count();
}
