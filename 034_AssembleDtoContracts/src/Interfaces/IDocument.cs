/*
 * Exposes a source document's categories, enum catalog, unit settings, identity and coordinates,
 * with its configuration through IConfigurable.
 */
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.Threading;

namespace Assemble.Dto.Contracts.Interfaces;

/// <summary>
/// Wrapper for a source model document, such as a Revit document.
/// </summary>
public interface IDocument:IConfigurable
{
    IEnumerable<ICategory> Categories { get; }
    ICollection<ApplicationCategory> CategoryNames { get; }
    ICollection<EnumCatalogItem> EnumCatalog { get; }
    IEnumerable<IUnitSetting> UnitSettings { get; }
    IEnumerable<ApplicationCategory> ReferenceCategories { get; }
    string Name { get; }
    string FileName { get; }
    string FilePath { get; }
    long SourceDocumentId { get; }
    string SourceDocumentUniqueId { get; }
    /// <summary>
    /// Accepts a token from the caller for cancelling work on this document.
    /// </summary>
    void SetCancellationToken(CancellationToken token);
    Datasource Datasource { get; }
    Coordinates Coordinates { get; }
    /// <summary>
    /// Unlike Coordinates, this is settable, so publish coordinates can differ from the document's
    /// own.
    /// </summary>
    Coordinates PublishCoordinates { get; set; }
    /// <summary>
    /// StartTransaction pairs with EndTransaction, whose flag chooses between rolling back and
    /// keeping changes.
    /// </summary>
    void StartTransaction();
    void EndTransaction(bool rollback);
}
