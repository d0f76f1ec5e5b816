using System.Windows.Media.Media3D;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors;

/// <summary>
/// Represents a Navisworks category as an <see cref="ICategory"/>.
/// </summary>
public abstract class NavisworksCategory : ICategory, IConfigurable
{
    /// <summary>
    /// Gets the count of object.
    /// </summary>
    /// <param name="excludeHidden"></param>
    /// <returns></returns>
    public abstract int GetObjectCount(bool excludeHidden);

    /// <summary>
    /// Gets a collection of all <see cref="IObject"/> in this category.
    /// </summary>
    /// <returns>the collection.</returns>
    public abstract IEnumerable<IObject> Objects { get; }

    /// <inheritdoc/>
    public long SourceDocumentId { get; set; }

    /// <inheritdoc/>
    public string? SourceFileName { get; set; }

    /// <inheritdoc/>
    public int Id { get; set; }

    /// <inheritdoc/>
    public string? Name { get; set; }

    /// <inheritdoc/>
    public bool IsHidden { get; set; }

    /// <inheritdoc/>
    public bool NestedInstances { get; set; }

    /// <inheritdoc/>
    public IEnumerable<IAttachmentInfo> Attachments { get; }

    /// <inheritdoc/>
    public PublisherConfiguration? Configuration { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="NavisworksPropertyFactory"/> for properties.
    /// </summary>
    public NavisworksPropertyFactory PropertyFactory { get; set; }

    /// <inheritdoc/>
    public IGeometryExtractor? GeometryExtractor { get; set; }

    /// <summary>
    /// Gets or sets the model transform.
    /// </summary>
    public Matrix3D ModelTransform { get; set; }

    /// <summary>
    /// Gets or sets the x-axis translation offset.
    /// </summary>
    public double OffsetX { get; set; }

    /// <summary>
    /// Gets or sets the y-axis translation offset.
    /// </summary>
    public double OffsetY { get; set; }

    /// <summary>
    /// Gets or sets the z-axis translation offset.
    /// </summary>
    public double OffsetZ { get; set; }

    /// <summary>
    /// Gets or sets the scaling transform.
    /// </summary>
    public double Scale { get; set; }

    /// <summary>
    /// Layer lookups are tried in order, node layer, then the Item layer, then layer_name; null
    /// when none exists.
    /// </summary>
    public string? GetLayerName(ModelItem item)
    {
        string? layerName;
        layerName = item.GetPropertyValueString("LcOaNode", "LcOaNodeLayer");
        if (layerName == null)
        {
            layerName = item.GetPropertyValueString("Item", "Layer");
            if (layerName == null)
            {
                layerName = item.GetPropertyValueString("layer", "layer_name");
            }
        }

        return layerName;
    }

    /// <summary>
    /// Returns an empty string, never null, when no source file property exists.
    /// </summary>
    public string GetSourceFileName(ModelItem item)
    {
        return item.GetPropertyValueString("LcOaNode", "LcOaNodeSourceFile")
            ?? item.GetPropertyValueString("Item", "Source File")
            ?? string.Empty;
    }

    /// <summary>
    /// The stable id is prefixed with the source file name when one exists, so equal ids from
    /// different files do not collide; empty when no stable-id category exists.
    /// </summary>
    public string GetUniqueId(ModelItem instance)
    {
        string uniqueId = string.Empty;
        PropertyCategory category = instance.PropertyCategories.FindCategoryWithStableId();
        if (category != null)
        {
            uniqueId = (category.HasInt64StableId) ? category.GetInt64StableId().ToString() : category.GetStringStableId();
            string sourceFileName = GetSourceFileName(instance);
            if (sourceFileName != String.Empty)
            {
                uniqueId = sourceFileName + "_" + uniqueId;
            }
        }

        return uniqueId;
    }

    /// <summary>
    /// Returns a deterministic hash based on the characters of a string.
    /// </summary>
    /// <param name="str">The string.</param>
    /// <returns>The hash of the string.</returns>
    public int GetDeterministicHashCode(string str)
    {
        int hash1 = (5381 << 16) + 5381;
        int hash2 = hash1;

        // Characters are split between two running hashes, even indices into hash1 and odd into
        // hash2; an odd-length string stops after its last character goes into hash1.
        for (int i = 0; i < str.Length; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];
            if (i == str.Length - 1)
            {
                break;
            }

            hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
        }

        // The arithmetic is unchecked by default, so overflow wraps rather than throwing.
        return hash1 + (hash2 * 1566083941);
    }
}
