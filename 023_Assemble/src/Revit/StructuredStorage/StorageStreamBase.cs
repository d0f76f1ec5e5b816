/*
 * Base for readers of one compound-file storage, keeping the file name and the OpenMcdf storage
 * that streams are read from.
 */
using CfbStorage = OpenMcdf.Storage;

namespace Assemble.Revit.StructuredStorage
{
    public abstract class StorageStreamBase : StorageBase
    {
        protected StorageStreamBase(string fileName, CfbStorage storage) : base(fileName)
        {
            FileName = fileName;
            Storage = storage;
        }

        public CfbStorage Storage { get; set; }
    }
}
