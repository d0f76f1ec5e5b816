/*
 * Wraps an ISourceFile as a publishable document. The constructor copies the name, path, id and
 * datasource from the source file and turns its drawing transform into coordinates. Categories are
 * read from the source file once and then cached. The object lists are flattened from those
 * categories on each access. The three option flags pass straight through to the source file when
 * it supports them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Assemble.Domain.Entities;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Assemble.Publisher.Navisworks.Extractors;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Document {
  public class NavisworksDocument : IDocument, IConfigurable, ICanSkipDetailItems, ICanEvaluateBlockInserts, ICanIgnoreElementTransform {
    private CancellationToken _cancellation;
    private List<ICategory> _categories;

    public NavisworksDocument(ISourceFile sourceFile) {
      SourceFile = sourceFile;
      FilePath = SourceFile.FileName;
      FileName = System.IO.Path.GetFileName(FilePath);
      Name = System.IO.Path.GetFileNameWithoutExtension(FilePath);
      SourceDocumentId = sourceFile.SourceDocumentId;
      // Maps the source file's datasource to the domain enum by member name, ignoring case. A name
      // with no match in the domain enum falls back to Navisworks.
      Datasource = Enum.TryParse(sourceFile.Datasource.ToString(), true, out Domain.Entities.Datasource datasource) ? datasource : Domain.Entities.Datasource.Navisworks;
      Coordinates = GetCoordinates(sourceFile.DrawingTransform);
    }
    public Domain.Entities.Datasource Datasource { get; set; }
    public ISourceFile SourceFile { get; }
    /// <summary>
    /// Calls GetCategories only on the first access and keeps the resulting list, so categories the
    /// source file returns later are not seen here.
    /// </summary>
    public IEnumerable<ICategory> Categories => _categories ?? (_categories = new List<ICategory>(SourceFile.GetCategories()));
    public ICollection<ApplicationCategory> CategoryNames => throw new NotImplementedException();
    public ICollection<EnumCatalogItem> EnumCatalog => new EnumCatalogItem[0];
    public IEnumerable<IUnitSetting> UnitSettings => new List<IUnitSetting>();
    public IEnumerable<ApplicationCategory> ReferenceCategories => throw new NotImplementedException();
    public string Name { get; }
    public string FileName { get; }
    public string FilePath { get; }
    public long SourceDocumentId { get; }
    public string SourceDocumentUniqueId { get; }
    public Coordinates Coordinates { get; set; }
    public Coordinates PublishCoordinates { get; set; }
    public PublisherConfiguration Configuration { get; set; }

    public void SetCancellationToken(CancellationToken token) { _cancellation = token; }

    public void StartTransaction() {
    }

    public void EndTransaction(bool rollback) {
    }

    /// <summary>
    /// Only the translation part of the matrix is used, narrowed to float. For example, an OffsetX
    /// of 1250.75 gives an Origin.X of 1250.75f. Rotation is always zero, whatever rotation the
    /// matrix holds.
    /// </summary>
    private static Coordinates GetCoordinates(Matrix3D drawingTransform) {
      var coords = new Coordinates() {
        Origin = new System.Numerics.Vector3((float) drawingTransform.OffsetX, (float) drawingTransform.OffsetY, (float) drawingTransform.OffsetZ),
        Rotation = new System.Numerics.Vector3(0, 0, 0)
      };
      return coords;
    }

    /// <summary>
    /// Both lists rebuild Objects, and so walk every category, on each call. Keep the result in a
    /// local when reading it more than once.
    /// </summary>
    public List<NavisworksObject> Instances => Objects.Where(o => !o.IsType).ToList();
    public List<NavisworksObject> Types => Objects.Where(o => o.IsType).ToList();

    /// <summary>
    /// Any object in a category that is not a NavisworksObject is dropped by OfType.
    /// </summary>
    public List<NavisworksObject> Objects =>
      Categories.SelectMany(c => c.Objects)
        .OfType<NavisworksObject>()
        .ToList();

    public List<NavisworksObject> GetObjectsForCategory(string categoryName) {
      // Single throws when no category, or more than one, has exactly this name. The comparison is
      // case-sensitive.
      return Categories.Single(c => c.Name == categoryName).Objects.OfType<NavisworksObject>().ToList();
    }

    /// <summary>
    /// When the source file does not implement the interface, the getter returns false and the
    /// setter does nothing. The next two properties follow the same rule.
    /// </summary>
    public bool SkipDetailItems {
      get => SourceFile is ICanSkipDetailItems skipDetailItems && skipDetailItems.SkipDetailItems;
      set {
        if (SourceFile is ICanSkipDetailItems skipDetailItems) {
          skipDetailItems.SkipDetailItems = value;
        }
      }
    }

    public bool EvaluateBlockInserts {

      get => SourceFile is ICanEvaluateBlockInserts blockInserts && blockInserts.EvaluateBlockInserts;
      set {
        if (SourceFile is ICanEvaluateBlockInserts blockInserts) {
          blockInserts.EvaluateBlockInserts = value;
        }
      }
    }

    public bool IgnoreElementTransform {
      get => SourceFile is ICanIgnoreElementTransform canIgnoreElementTransform && canIgnoreElementTransform.IgnoreElementTransform;
      set {
        if (SourceFile is ICanIgnoreElementTransform canIgnoreElementTransform) {
          canIgnoreElementTransform.IgnoreElementTransform = value;
        }
      }
    }
  }
}
