using System.IO.Packaging;

namespace Assemble.Revit.StructuredStorage
{
    public abstract class StorageStreamBase : StorageBase
    {
        /// <summary>
        /// Keeps the open storage so subclasses can enumerate its streams.
        /// </summary>
        protected StorageStreamBase(string fileName, StorageInfo storage) : base(fileName)
        {
            FileName = fileName;
            Storage = storage;
        }

        public StorageInfo Storage { get; set; }
    }
}
