/*
 * Builds the type object for a DBObject in a category; GetTypeId yields its id without building.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

public interface ITypeCreator
{
  bool CanCreate(DBObject dbObject, ICategory category);
  IObject Create(DBObject dbObject, ICategory category, long sourceDocumentId);
  long GetTypeId(DBObject dbObject, ICategory category);
}
