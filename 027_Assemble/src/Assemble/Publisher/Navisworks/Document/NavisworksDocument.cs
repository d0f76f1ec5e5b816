/*
 * Wraps one loaded Navisworks source file as a publishable document. The constructor copies the
 * file's path, names, id and datasource. It also fixes Coordinates from the translation part of
 * the file's drawing transform. Categories are fetched once from the source file and cached, and
 * the Objects, Instances and Types helpers flatten that cache and split it on IsType. The three
 * option flags pass through to the source file when it implements the matching interface;
 * otherwise they read false and drop writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Windows.Media.Media3D;
using Assemble.Domain.Entities;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Autodesk.Navisworks.Api;
using Assemble.Publisher.Navisworks.Extractors;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.DocumentParts;
using Document = Autodesk.Navisworks.Api.Document;

namespace Assemble.Publisher.Navisworks.Document
{
    public class NavisworksDocument : IDocument, IConfigurable, ICanSkipDetailItems, ICanEvaluateBlockInserts, ICanIgnoreElementTransform
    {
        private CancellationToken _cancellation;

        public NavisworksDocument(ISourceFile sourceFile)
        {
            // Get some information about the selected drawing
            SourceFile = sourceFile;

            // FileName from the source is treated as a full path, so "models\site.nwd" gives
            // FileName "site.nwd" and Name "site".
            FilePath = SourceFile.FileName;
            FileName = Path.GetFileName(FilePath);
            Name = Path.GetFileNameWithoutExtension(FilePath);
            SourceDocumentId = sourceFile.SourceDocumentId;
            Datasource = sourceFile.Datasource;
            // Derive coordinates
            Coordinates = GetCoordinates(sourceFile.DrawingTransform);
        }

        public Datasource Datasource { get; set; }
        public ISourceFile SourceFile { get; }

        #region Implementation of IDocument

        private List<ICategory> _categories;
        /// <summary>
        /// The first read calls GetCategories and copies the result into a list, and later reads
        /// return that same list. Categories the source produces after that first read are not
        /// seen.
        /// </summary>
        public IEnumerable<ICategory> Categories => _categories ??
                                                    (_categories = new List<ICategory>(SourceFile.GetCategories()));

        public ICollection<ApplicationCategory> CategoryNames => throw new NotImplementedException();
        public ICollection<EnumCatalogItem> EnumCatalog => new EnumCatalogItem[0];
        public IEnumerable<IUnitSetting> UnitSettings => new IUnitSetting[0];
        public IEnumerable<ApplicationCategory> ReferenceCategories => throw new NotImplementedException();

        public string Name { get; }
        public string FileName { get; }
        public string FilePath { get; }
        public long SourceDocumentId { get; }
        /// <summary>
        /// This property has no setter and the constructor does not assign it, so it reads null.
        /// </summary>
        public string SourceDocumentUniqueId { get; }
        public Coordinates Coordinates { get; set; }
        /// <summary>
        /// PublishCoordinates is not set by this class and stays null until a caller assigns it.
        /// </summary>
        public Coordinates PublishCoordinates { get; set; }
        public PublisherConfiguration Configuration { get; set; }

        public void SetCancellationToken(CancellationToken token)
        {
            _cancellation = token;
        }

        /// <summary>
        /// StartTransaction and EndTransaction are empty, so callers can bracket work with them but
        /// nothing is committed or rolled back, whatever the rollback flag.
        /// </summary>
        public void StartTransaction()
        {
        }

        public void EndTransaction(bool rollback)
        {
        }

        /// <summary>
        /// Only the translation offsets are kept; rotation and scale in the matrix are dropped and
        /// Rotation is zero. Offsets (1000.5, 200, 0) give Origin (1000.5f, 200f, 0f). The
        /// narrowing to float keeps about seven significant digits, so very large offsets lose
        /// their fractional part.
        /// </summary>
        private static Coordinates GetCoordinates(Matrix3D drawingTransform)
        {
            return new Coordinates
            {
                Origin = new Vector3((float) drawingTransform.OffsetX, (float) drawingTransform.OffsetY,
                    (float) drawingTransform.OffsetZ),
                Rotation = new Vector3(0, 0, 0)
            };
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Instances and Types each rebuild the full object list through Objects on every read, so
        /// repeated calls re-walk all categories.
        /// </summary>
        public List<NavisworksObject> Instances => Objects.Where(o => !o.IsType).ToList();
        public List<NavisworksObject> Types => Objects.Where(o => o.IsType).ToList();

        /// <summary>
        /// OfType keeps only NavisworksObject items, so objects of any other IObject type in a
        /// category are skipped silently.
        /// </summary>
        public List<NavisworksObject> Objects => Categories.SelectMany(c => c.Objects).OfType<NavisworksObject>()
            .ToList();

        public List<NavisworksObject> GetObjectsForCategory(string categoryName)
        {
            // The name match is exact and case-sensitive. Single throws if no category, or more
            // than one category, has that name.
            return Categories.Single(c => c.Name == categoryName).Objects.OfType<NavisworksObject>().ToList();
        }
        #endregion

        #region Implementation of ICanEvaluateBlockInserts
        public bool SkipDetailItems
        {
            get
            {
                // If the source file does not implement ICanSkipDetailItems, this reads false and
                // the setter does nothing.
                if (SourceFile is ICanSkipDetailItems skipDetailItems)
                    return skipDetailItems.SkipDetailItems;
                return false;
            }
            set
            {
                if (SourceFile is ICanSkipDetailItems skipDetailItems)
                    skipDetailItems.SkipDetailItems = value;
            }
        }

        public bool EvaluateBlockInserts
        {
            get
            {
                // Same delegation as SkipDetailItems: false when unsupported, writes ignored.
                if (SourceFile is ICanEvaluateBlockInserts evaluateBlockInserts)
                    return evaluateBlockInserts.EvaluateBlockInserts;
                return false;
            }
            set
            {
                if (SourceFile is ICanEvaluateBlockInserts evaluateBlockInserts)
                    evaluateBlockInserts.EvaluateBlockInserts = value;
            }
        }

        public bool IgnoreElementTransform
        {
            get
            {
                // Same delegation again; the flag lives on the source file, not on this document.
                if (SourceFile is ICanIgnoreElementTransform ignoreElementTransform)
                    return ignoreElementTransform.IgnoreElementTransform;
                return false;
            }
            set
            {
                if (SourceFile is ICanIgnoreElementTransform ignoreElementTransform)
                    ignoreElementTransform.IgnoreElementTransform = value;
            }
        }
        #endregion
    }
}
