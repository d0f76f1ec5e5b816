using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using Autodesk.Navisworks.Api;
using Assemble.Dto.Contracts.Interfaces;
using Attach = Assemble.Dto.Contracts.Interfaces.IAttachmentInfo;

namespace Assemble.Publisher.Navisworks.Extractors
{
    // navisworks category
    public abstract class NavisworksCategory : ICategory, IConfigurable
    {
        public long SourceDocumentId { get; set; }
        public string SourceFileName { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsHidden { get; set; }
        public bool NestedInstances { get; set; }
        public IEnumerable<Attach> Attachments => new Attach[] { };
        public abstract int GetObjectCount(bool excludeHidden);

        public PublisherConfiguration Configuration { get; set; }

        // export these
        public NavisworksPropertyFactory PropertyFactory { get; set; }
        public IGeometryExtractor GeometryExtractor { get; set; }
        public abstract IEnumerable<IObject> Objects { get; }

        // maybe move into geometry extractor
        public System.Windows.Media.Media3D.Matrix3D ModelTransform { get; set; } //for getting parent transform for the tree path to the leaf node (actual point clouds)
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        public double Scale { get; set; }

        // processes layer names and strips off color, or gets layer from properties
        public string GetLayerName(ModelItem item)
        {
            // Checks the sources in order and returns the first layer name found; null if none.
            string layername = item.GetPropertyValueString("LcOaNode", "LcOaNodeLayer");
            if (layername == null)
            {
                layername = item.GetPropertyValueString("Item", "Layer");
                if (layername == null)
                {
                    layername = item.GetPropertyValueString("layer", "layer_name");
                }
            }

            return layername;
        }

        public string GetSourceFileName(ModelItem item)
        {
            // Never null: an empty string means no source file, and callers use that to skip the
            // prefix.
            return item.GetPropertyValueString("LcOaNode", "LcOaNodeSourceFile")
                   ?? item.GetPropertyValueString("Item", "Source File")
                   ?? string.Empty;
        }

        // get a unique id from stable id of a parent property category - parent holds the entire instance path - nested instances occur multiple times with different ids
        public string GetUniqueId(ModelItem instance)
        {
            // Empty when the item has no stable-id category; the caller then uses the hex handle.
            string uniqueId = string.Empty;
            PropertyCategory stableProperties = instance.PropertyCategories.FindCategoryWithStableId();

            if (stableProperties != null)
            {
                uniqueId = stableProperties.HasInt64StableId
                    ? stableProperties.GetInt64StableId().ToString()
                    : stableProperties.GetStringStableId();

                //preprend the file name as a unique identifier
                string sourceFile = GetSourceFileName(instance);
                if (sourceFile != string.Empty)
                {
                    // The file prefix keeps ids from different source files distinct, e.g.
                    // "a.dgn_42".
                    uniqueId = sourceFile + "_" + uniqueId;
                }
            }
            return uniqueId;
        }

        // https://stackoverflow.com/questions/36845430/persistent-hashcode-for-strings
        public int GetDeterministicHashCode(string str)
        {
            unchecked
            {
                // Unlike string.GetHashCode, this gives the same result in every process;
                // characters are mixed alternately into two accumulators.
                int hash1 = (5381 << 16) + 5381;
                int hash2 = hash1;

                for (int i = 0; i < str.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];
                    // For odd lengths the last character goes only into hash1.
                    if (i == str.Length - 1)
                        break;
                    hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                }

                return hash1 + (hash2 * 1566083941);
            }
        }
    }
}
