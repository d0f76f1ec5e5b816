/*
 * Wraps the model space of an AutoCAD database as a document for publishing. Categories are built
 * lazily on first access: a transaction is opened, model-space objects are collected (skipping
 * block references with unreadable definitions and anything from external references), and the
 * processors run in order, each receiving the objects the previous one returned. The Transaction
 * property is set only while GetModelOffset or LoadCategories runs, and GetAcadObjects reads
 * through it. Cancellation comes from the token given to SetCancellationToken, and every check
 * yields to the host first. Geometry goes through GeometryExtractor; failures are logged and give
 * null.
 */
using Assemble.Domain.Entities;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Publishing;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadDocument : IDocument, IConfigurable, IDisposable
    {
        private readonly IEnumerable<IAcadObjectProcessor> _objectProcessors;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private List<ApplicationCategory> _categoryNames;

        /// <summary>
        /// Until SetCancellationToken is called this is the default token, which never reports
        /// cancellation.
        /// </summary>
        private CancellationToken _cancellation;

        /// <summary>
        /// The offsets start as NaN unless given, and stay that way until GetModelOffset or a
        /// caller sets them.
        /// </summary>
        public AcadDocument(string filePath, ObjectId databaseBlockTableId, IDrawingUnits units,
            IEnumerable<IAcadObjectProcessor> processors, double xoffset = double.NaN, double yoffset = double.NaN)
        {
            DatabaseBlockTableId = databaseBlockTableId;
            _objectProcessors = processors;
            FilePath = filePath;
            DrawingUnits = units;
            Transform = Matrix3d.Identity;
            Coordinates = new Coordinates
            {
                Origin = new System.Numerics.Vector3(0, 0, 0),
                Rotation = new System.Numerics.Vector3(0, 0, 0),
            };
            UnitSettings = new IUnitSetting[0];
            EnumCatalog = new List<EnumCatalogItem>();
            xOffset = xoffset;
            yOffset = yoffset;
        }

        /// <summary>
        /// Both transaction hooks do nothing; GetModelOffset and LoadCategories open and close
        /// their own transactions.
        /// </summary>
        public void StartTransaction()
        { }
        public void EndTransaction(bool rollback)
        { }

        public ObjectId DatabaseBlockTableId { get; }

        /// <summary>
        /// Non-null only inside GetModelOffset and LoadCategories; GetAcadObjects fails if it is
        /// enumerated at any other time.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.Transaction Transaction
        {
            get; private set;
        }



        public long SourceDocumentId { get; set; }

        public string SourceDocumentUniqueId { get; set; }

        public string SourceDocumentIdPath { get; set; }

        public IDrawingUnits DrawingUnits { get; set; }

        public double xOffset { get; set; }
        public double yOffset { get; set; }

        public Matrix3d Transform { get; set; }


        public Datasource Datasource => Datasource.AutoCadElectrical;

        public AcadCategoryCatalog CategoryCatalog { get; private set; }

        public IEnumerable<ICategory> Categories
        {
            get
            {
                // The catalog is assigned before loading, so a call made during loading sees the
                // partly filled catalog rather than starting another load. If loading throws, the
                // catalog stays assigned and later calls do not retry.
                if (CategoryCatalog == null)
                {
                    CategoryCatalog = new AcadCategoryCatalog();
                    LoadCategories();
                }
                // Sorting happens again on every access.
                return CategoryCatalog.Categories.OrderBy(category => category.Name);
            }
        }

        public ICollection<ApplicationCategory> CategoryNames
        {
            // The name list is cached on its first use and is not rebuilt if the categories change
            // later.
            get { return _categoryNames ?? (_categoryNames = Categories.Select(c => new ApplicationCategory(c.Name, (int?)null)).ToList()); }
        }

        /// <summary>
        /// Takes the offsets from the lower-left corner of the bounds of the first model-space
        /// object whose geometry extraction succeeds, with NaN offsets passed to the extractor. If
        /// no extractor is set or no object yields geometry, the offsets keep their previous
        /// values.
        /// </summary>
        public void GetModelOffset()
        {
            try
            {
                Transaction = DatabaseBlockTableId.Database.TransactionManager.StartTransaction();
                var objects = GetAcadObjects().ToList();
                foreach (DBObject obj in objects)
                {
                    var geometryExtractor = TryExtractGeometry(obj, double.NaN, double.NaN);
                    if (geometryExtractor != null)
                    {
                        xOffset = obj.Bounds.Value.MinPoint.X;
                        yOffset = obj.Bounds.Value.MinPoint.Y;
                        return;
                    }
                }
            }
            finally
            {
                // The finally block also runs after the early return, so the transaction is always
                // closed and the property cleared.
                Transaction.Commit();
                Transaction.Dispose();
                Transaction = null;
            }
        }

        protected void LoadCategories()
        {
            Logger.Trace("Load Categories for " + FilePath);
            try
            {
                Transaction = DatabaseBlockTableId.Database.TransactionManager.StartTransaction();
                var acadObjects = GetAcadObjects().ToList();

                // Processors run in sequence and the loop stops as soon as the work is cancelled
                // or no objects are left for the next processor.
                foreach (var processor in _objectProcessors.TakeWhile(c => !IsCancelled && acadObjects.Any()))
                {
                    processor.xOffset = xOffset;
                    processor.yOffset = yOffset;
                    // The TakeWhile is lazy, so cancellation is checked object by object while the
                    // processor enumerates.
                    IEnumerable<DBObject> remaining = processor.ProcessAcadObjects(this, acadObjects.TakeWhile(c => !IsCancelled));
                    // Leftovers are copied into a fixed list so that the next processor and the
                    // Any check see the same set; objects no processor claims are dropped at the
                    // end.
                    acadObjects = new List<DBObject>(remaining);
                }

            }
            finally
            {
                Transaction.Commit();
                Transaction.Dispose();
                Transaction = null;
            }
            Logger.Debug("Loaded {0} categories", CategoryCatalog.Count);
        }

        /// <summary>
        /// A lazy iterator: objects are opened only as the caller enumerates, which is why both
        /// callers call ToList while the transaction is still open.
        /// </summary>
        private IEnumerable<DBObject> GetAcadObjects()
        {
            var blockTable = (BlockTable)Transaction.GetObject(DatabaseBlockTableId, OpenMode.ForRead);
            var modelspaceObjectIds = (BlockTableRecord)Transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Each id is opened for read in turn, and enumeration stops at the first cancellation
            // check that reports true.
            foreach (DBObject acadObject in modelspaceObjectIds.Cast<ObjectId>()
                        .Select(id => Transaction.GetObject(id, OpenMode.ForRead))
                        .TakeWhile(o => !IsCancelled))
            {
                if (CanProcessItem(acadObject, Transaction))
                {
                    yield return acadObject;
                }
            }
        }

        public IAcadGeometryExtractor GeometryExtractor { get; set; }

        /// <summary>
        /// Returns null when the work is cancelled, when no extractor is set, when the object is
        /// not an Entity, or when extraction throws (logged as a warning). The extractor's
        /// transform is refreshed on each call, so a later change to PublishCoordinates takes
        /// effect.
        /// </summary>
        public AcadGeometry TryExtractGeometry(DBObject dbObject, double xOffset, double yOffset)
        {
            try
            {
                if (!IsCancelled && GeometryExtractor != null)
                {
                    GeometryExtractor.Transform = GetPublishTransform();
                    var entity = dbObject as Entity;
                    if (entity != null)
                    {
                        return GeometryExtractor.ExtractGeometryFor(entity, xOffset, yOffset);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to extract geometry for dbObject");
            }
            return null;
        }

        /// <summary>
        /// Objects that are not entities are skipped; cancellation can cut the sequence short, so
        /// the combined geometry may cover only the first objects.
        /// </summary>
        public AcadGeometry TryCombineGeometry(IEnumerable<DBObject> dbObjects, double xOffset, double yOffset)
        {
            try
            {
                if (!IsCancelled && GeometryExtractor != null)
                {
                    GeometryExtractor.Transform = GetPublishTransform();
                    return GeometryExtractor.ExtractGeometryFor(dbObjects.OfType<Entity>().TakeWhile(c => !IsCancelled), xOffset, yOffset);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to extract geometry for DBObjects");
            }
            return null;
        }

        /// <summary>
        /// With PublishCoordinates set, its origin is converted from feet into drawing units and
        /// appended to Transform as a displacement. Example: a drawing in inches has a factor of
        /// 1/12, so scaleFromFeet becomes 12 and an origin X of 10 ft moves by 120. A factor of
        /// zero or less is used unchanged.
        /// </summary>
        private Matrix3d GetPublishTransform()
        {
            Logger.Info($"PublishCoordinates: {PublishCoordinates}");
            if (PublishCoordinates == null)
            {
                return Transform;
            }
            var scaleFromFeet = DrawingUnits.GeometryScaleFactorToFeet;
            if (scaleFromFeet > 0)
            {
                scaleFromFeet = 1 / scaleFromFeet; // accounts for translation units being different than geometry units...
            }

            Logger.Debug($"scaleFromFeet: {scaleFromFeet}");
            var displacement = Matrix3d.Displacement(new Vector3d(
                    PublishCoordinates.Origin.X * scaleFromFeet,
                    PublishCoordinates.Origin.Y * scaleFromFeet,
                    PublishCoordinates.Origin.Z * scaleFromFeet));
            Logger.Debug($"publish matrix: {displacement}");
            return Transform.PostMultiplyBy(displacement);
        }

        private bool IsCancelled
        {
            get
            {
                // Yielding on every check lets the host keep processing while the long object
                // enumerations run.
                HostExecute.Yield();
                return _cancellation.IsCancellationRequested;
            }
        }

        public PublisherConfiguration Configuration { get; set; }

        public ICollection<EnumCatalogItem> EnumCatalog { get; }
        public IEnumerable<IUnitSetting> UnitSettings { get; }
        public IEnumerable<ApplicationCategory> ReferenceCategories { get; }

        /// <summary>
        /// The file name without its folder or extension, e.g. a path ending in plan.dwg gives
        /// "plan".
        /// </summary>
        public string Name
        {
            get
            {
                return Path.GetFileNameWithoutExtension(FileName);
            }
        }

        public string FileName
        {
            get
            {
                return Path.GetFileName(FilePath);
            }
        }

        public string FilePath { get; }

        public void SetCancellationToken(CancellationToken token)
        {
            _cancellation = token;
        }
        public Coordinates Coordinates { get; }
        public Coordinates PublishCoordinates { get; set; }

        /// <summary>
        /// Uses the caller's transaction, does not check for cancellation, and returns true at the
        /// first object that passes CanProcessItem.
        /// </summary>
        internal bool HasItems(Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            Logger.Debug("Checking " + Name + " for any items");
            var blockTable = (BlockTable)tr.GetObject(DatabaseBlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var acadObjects = modelSpace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead));
            foreach (DBObject acadObject in acadObjects)
            {
                if (CanProcessItem(acadObject, tr))
                {
                    Logger.Debug("Found items in " + Name);
                    return true;
                }
            }

            Logger.Debug("Did not find any items in " + Name);
            return false;
        }

        /// <summary>
        /// An object passes unless it is a block reference with an unreadable definition or it
        /// comes from an external reference.
        /// </summary>
        private static bool CanProcessItem(DBObject acadDbObject, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            return !IsInvalidBlockRef(acadDbObject, tr) && !IsExternalReference(acadDbObject, tr);
        }

        private static bool IsInvalidBlockRef(DBObject acadObject, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            var blockRef = acadObject as BlockReference;
            return blockRef != null && !WrapperUtilities.IsReadable(blockRef.BlockTableRecord);
        }

        /// <summary>
        /// A block reference is judged by the record it points to, a block table record by itself,
        /// and any other object is never external.
        /// </summary>
        private static bool IsExternalReference(DBObject acadObject, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            if (acadObject is BlockReference)
            {
                var blockRef = acadObject as BlockReference;
                var blockTableRecord = (BlockTableRecord)tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead);

                return blockTableRecord.IsFromExternalReference;
            }
            if (acadObject is BlockTableRecord)
            {
                return (acadObject as BlockTableRecord).IsFromExternalReference;
            }
            return false;
        }

        public void Dispose()
        {
            // Clearing the catalog makes the next Categories access load everything again.
            CategoryCatalog = null;
            GeometryExtractor = null;
        }
    }
}
