// A stand-in for the AutoCAD core application services (AcCoreMgd), written from the callers in the AutoCAD plug-in: the
// document manager opens the in-memory drawings saved under a file name and runs command-context work at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate Task ExecuteInCommandContextCallback(object data);

    public sealed class Document
    {
        internal Document(Database database) { Database = database; }
        public Database Database { get; }
        public string Name => Database.Filename;
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }

        public Document Open(string fileName, bool forReadOnly)
        {
            var database = Database.Saved.LastOrDefault(d => string.Equals(d.Filename, fileName, StringComparison.OrdinalIgnoreCase))
                           ?? throw new InvalidOperationException("eKeyNotFound");
            var document = new Document(database);
            MdiActiveDocument = document;
            HostApplicationServices.WorkingDatabase = database;
            return document;
        }

        public Task ExecuteInCommandContextAsync(ExecuteInCommandContextCallback callback, object data) => callback(data);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
