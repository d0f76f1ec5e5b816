/*
 * Serves as the shared base for categories that turn Navisworks model items into published
 * objects. It holds the document, configuration, transform, offset and scale settings that
 * subclasses read while building objects. It also has helpers that read layer, source-file and
 * stable-id properties from an item. Subclasses supply the object count and the object sequence,
 * GetUniqueId builds on GetSourceFileName, and GetDeterministicHashCode gives a string hash that
 * does not vary between runs.
 */
using System.Collections.Generic;
using Elviren.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;

namespace Elviren.Publisher.Navisworks.Extractors
{
    public abstract class NavisworksCategory : ICategory, IConfigurable
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public long SourceDocumentId { get; set; }

        public string SourceFileName { get; set; }

        public bool IsHidden { get; set; }

        public bool NestedInstances { get; set; }
        
        public IEnumerable<IAttachmentInfo> Attachments { get; }

        public Wcf.Contracts.PublisherConfiguration Configuration { get; set; }

        public NavisworksPropertyFactory PropertyFactory { get; set; }

        public IGeometryExtractor GeometryExtractor { get; set; }
        
        public System.Windows.Media.Media3D.Matrix3D ModelTransform { get; set; }

        public double OffsetX { get; set; } = 0;

        public double OffsetY { get; set; } = 0;

        public double OffsetZ { get; set; } = 0;

        public double Scale { get; set; }

        /// <summary>
        /// Tries three property locations in turn and returns the first one found, or null when
        /// none of them exists.
        /// </summary>
        public string GetLayerName(ModelItem item)
        {
            var layer = item.GetPropertyValueString("LcOaNode", "LcOaNodeLayer");
            if (layer == null)
            {
                layer = item.GetPropertyValueString("Item", "Layer");
                if (layer == null)
                {
                    layer = item.GetPropertyValueString("layer", "layer_name");
                }
            }

            return layer;
        }

        public string GetSourceFileName(ModelItem item)
        {
            // An item with neither source-file property yields an empty string rather than null,
            // and GetUniqueId tests for that empty string.
            return item.GetPropertyValueString("LcOaNode", "LcOaNodeSourceFile") ?? item.GetPropertyValueString("Item", "Source File") ?? string.Empty;
        }

        /// <summary>
        /// Returns the stable id of the item's stable-id category, prefixed with the source file
        /// name when there is one; for example, stable id 42 from file plant.nwd gives
        /// "plant.nwd_42". Without such a category the result is an empty string.
        /// </summary>
        public string GetUniqueId(ModelItem instance)
        {
            string uniqueId = string.Empty;
            var pdmsCategory = instance.PropertyCategories.FindCategoryWithStableId();
            if (pdmsCategory != null)
            {
                uniqueId = pdmsCategory.HasInt64StableId ? pdmsCategory.GetInt64StableId().ToString() : pdmsCategory.GetStringStableId();
                var fileName = this.GetSourceFileName(instance);
                if (fileName != string.Empty)
                {
                    uniqueId = fileName + "_" + uniqueId;
                }
            }

            return uniqueId;
        }

        /// <summary>
        /// Hashes two interleaved streams, even-indexed characters into hash1 and odd-indexed ones
        /// into hash2, then combines them, with arithmetic wrapping on overflow because of
        /// unchecked. For "abc", i=0 mixes 'a' and 'b', then i=2 mixes 'c' into hash1 and breaks
        /// before reading past the end. A null string throws at str.Length.
        /// </summary>
        public int GetDeterministicHashCode(string str)
        {
            unchecked
            {
                int hash1 = (5381 << 16) + 5381;
                int hash2 = hash1;

                for (int i = 0; i < str.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];
                    if (i == str.Length - 1)
                        break;
                    hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                }

                return hash1 + (hash2 * 1566083941);
            }
        }

        public abstract int GetObjectCount(bool excludeHidden);

        public abstract IEnumerable<IObject> Objects { get; }
    }
}
