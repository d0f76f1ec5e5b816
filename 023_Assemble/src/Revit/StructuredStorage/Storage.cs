using System;
using OpenMcdf;

namespace Assemble.Revit.StructuredStorage
{
    /// <summary>
    /// A model file opened as an OLE compound file (OpenMcdf) with the two streams the CLI reads.
    /// </summary>
    public class Storage : StorageBase, IDisposable
    {
        private readonly RootStorage _root;

        public Storage(string fileName) : base(fileName)
        {
            _root = RootStorage.OpenRead(fileName);
            BasicInfo = new BasicFileInfo(fileName, _root);
            TransmissionInfo = new TransmissionDataInfo(fileName, _root);
            IsInitialized = true;
        }

        public BasicFileInfo BasicInfo { get; }
        public TransmissionDataInfo TransmissionInfo { get; }

        public void Dispose() => _root.Dispose();
    }
}
