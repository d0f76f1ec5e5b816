/*
 * Captures where and by whom graphics work was produced: the organization, the project, model and
 * version taken from a ModelVersion, and the machine name, user and local creation time. ToXml and
 * ToDictionary give two serialized views of these fields, which subclasses such as SheetsMetadata
 * reuse or override.
 */
using System.Xml;
using Assemble.Common.Dto.VersionAndApp;
using Newtonsoft.Json;

namespace Assemble.Domain.Entities.Graphics;

public abstract class GraphicsMetadata
{
    protected GraphicsMetadata(int organizationId, ModelVersion modelVersion)
    {
        OrganizationId = organizationId;
        // ProjectId, ModelId and ModelVersionId have no setters, so this constructor is the only
        // place they are filled; the parameterless constructor leaves them at 0.
        ProjectId = modelVersion.ProjectId;
        ModelId = modelVersion.ModelId;
        ModelVersionId = modelVersion.Id;
        MachineName = Environment.MachineName;
        MachineUser = Environment.UserName;
        CreateTime = DateTime.Now;
    }
    protected GraphicsMetadata() {}
    public int OrganizationId { get; set; }
    public int ProjectId { get; }
    public int ModelId { get; }
    public int ModelVersionId { get; }
    
    public string MachineName { get; set; }
    public string MachineUser { get; set; }
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Converts this object instance to an XML representation
    /// </summary>
    /// <returns>An XML representation of the object instance</returns>
    public virtual XmlDocument ToXml()
    {
        // Serializes to JSON, then converts that to XML under a root Metadata element, so each
        // public property, including CreateTime, becomes a child element.
        return JsonConvert.DeserializeXmlNode(JsonConvert.SerializeObject(this), "Metadata");
    }

    /// <summary>
    /// Converts this object instance to a dictionary representation
    /// </summary>
    /// <returns>A dictionary representation of the object instance</returns>
    public virtual Dictionary<string, string> ToDictionary()
    {
        // Uses hyphenated keys and leaves out CreateTime; ids become plain integer strings.
        return new Dictionary<string, string>
        {
            ["machine-name"] = MachineName,
            ["machine-user"] = MachineUser,
            ["organization-id"] = OrganizationId.ToString(),
            ["project-id"] = ProjectId.ToString(),
            ["model-id"] = ModelId.ToString(),
            ["version-id"] = ModelVersionId.ToString()
        };
    }
}

public class SheetsMetadata : GraphicsMetadata
{
    public SheetsMetadata(int organizationId, ModelVersion modelVersion) : base(organizationId, modelVersion)
    {
    }
}
