/*
 * Processes a document's DBObjects, yielding those it leaves unhandled; xOffset and yOffset shift
 * extracted geometry.
 */
using Assemble.Publisher.AutoCAD.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Publishing;

public interface IAcadObjectProcessor
{
  IEnumerable<DBObject> ProcessAcadObjects(AcadDocument owningDocument, IEnumerable<DBObject> dbObjects);
  double xOffset { get; set; }
  double yOffset { get; set; }
}
