/*
 * Base for storages: keeps the file name given at construction and an initialized flag that
 * subclasses set.
 */
namespace Assemble.Revit.StructuredStorage
{
    public abstract class StorageBase
    {
        protected StorageBase(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; protected set; }

        public bool IsInitialized { get; protected set; }
    }
}
