/*
 * Expands block references in a stream of AutoCAD objects into their child entities and publishes
 * each child as its own Assemble object. Objects that are not block references pass through
 * unchanged, as do references whose block is missing or external. Each child gets its category
 * from the document's catalog, parameters from four sources, and geometry shifted by the offsets.
 */
using Assemble.Dto.Contracts;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using Assemble.Dto.Contracts.Interfaces;
using NLog;
using Assemble.Publisher.AutoCAD.Publishing;

namespace Assemble.Publisher.AutoCAD.Publishing.Experimental;

public class HydraCadObjectProcessor : IAcadObjectProcessor
{
    private readonly BuildingWorks _buildingWorks;
    private readonly IDrawingUnits _drawingUnits;
    private readonly Transaction _currentTransaction;

    public double xOffset { get; set; }
    /// <summary>
    /// Both offsets are passed unchanged to TryExtractGeometry for every child.
    /// </summary>
    public double yOffset { get; set; }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public HydraCadObjectProcessor(Database database, IDrawingUnits drawingUnits,
        Transaction currentTransaction)
    {
        _drawingUnits = drawingUnits;
        _currentTransaction = currentTransaction;
        _buildingWorks = new AcadHydraCadBuildingWorks(database, drawingUnits);
    }

    /// <summary>
    /// This is an iterator, so nothing is opened until the result is enumerated. The constructor's
    /// transaction is used at that point, not when the method is called.
    /// </summary>
    public IEnumerable<DBObject> ProcessAcadObjects(AcadDocument owningDocument, IEnumerable<DBObject> dbObjects)
    {
        foreach (var dbObject in dbObjects)
        {
            if (dbObject is not BlockReference blockRef)
            {
                yield return dbObject;
                continue;
            }
            
            var block = _currentTransaction.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

            Logger.Trace($"Processing Block: {block}");
            
            // A null here means the record opened was not a BlockTableRecord.
            if (block is null || block.IsFromExternalReference)
            {
                Logger.Trace($"Skipping Block: N={block?.Name} X={block?.IsFromExternalReference} H={block?.Handle}");
                yield return dbObject;
                continue;
            }
            
            // An expanded block reference is not itself yielded. Only its children that the
            // catalog declines come back out.
            foreach (var id in (System.Collections.IEnumerable) block)
            {
                var subObject = _currentTransaction.GetObject((ObjectId)id, OpenMode.ForRead);
                
                Logger.Trace($"Processing Sub-Object: T={subObject.GetType().Name} H={subObject.Handle}");
                
                // Nested block references are skipped and never yielded, so only one level of the
                // block is published.
                if (subObject is BlockReference)
                {
                    continue;
                }

                // The category is looked up for each sub-object, so every child of the block
                // receives its own parameters and geometry.
                if (!owningDocument.CategoryCatalog.GetOrCreateCategory(subObject, _buildingWorks.CategoryBuilder, out var category))
                {
                    // A false result hands the child back to the caller. Processing then still
                    // continues unless category is null.
                    yield return subObject;
                }
                
                if (category is null)
                {
                    continue;
                }

                if (owningDocument?.Configuration is not null)
                {
                    category.Configuration = owningDocument.Configuration;
                }

                var parameterSources = new List<IHasParameters>();
                parameterSources.Add(new AcadObjectParameters(subObject, _buildingWorks.ParameterBuilder, _buildingWorks.UnitBuilder));
                parameterSources.Add(new AcadComObjectParameters(subObject, _buildingWorks.UnitBuilder, _drawingUnits));
                parameterSources.Add(new AcadLinkedObjectParameters(subObject, _buildingWorks, new[] { "SystemId", "RoutingPreferenceId" }));
                parameterSources.Add(new AcadDocumentParameters(owningDocument));

            // If TryExtractGeometry gives null, ExtractGeometry later adds nothing for this
            // object.
            var assembleObject = category.CreateAndStoreObject(subObject, _buildingWorks.TypeBuilder, owningDocument.SourceDocumentId, parameterSources);
           
            // Extract geometry data from the object
            assembleObject.AcadGeometry = owningDocument.TryExtractGeometry(subObject, xOffset, yOffset);
            }
        }
    }
}
