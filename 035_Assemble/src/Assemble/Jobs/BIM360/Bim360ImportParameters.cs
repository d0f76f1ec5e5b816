/*
 * Carries the settings for importing a BIM 360 model by extending the shared file-conversion
 * settings with the Forge URL, user and Assemble tokens, the Assemble project and the BIM 360
 * project and model, plus nested geometry, inventory and OTG parameter sets.
 */
using Assemble.Jobs.Geometry;
using Assemble.Jobs.Inventory;

namespace Assemble.Jobs.BIM360;

public class Bim360ImportParameters : FileConversionParameters
{
    public string ForgeBaseUrl { get; set; }
    public string UserToken { get; set; }
    public string AssembleBearerToken { get; set; }
    public string AssembleUserEmail { get; set; }
    public int AssembleProjectId { get; set; }
    public string AssembleProjectName { get; set; }
    public string Bim360ProjectId { get; set; }
    public string Bim360ModelUrn { get; set; }
    public string Bim360ModelName { get; set; }
    public ConvertGeometryParameters ConvertGeometryParameters { get; set; }
    public LoadInventoryParameters LoadInventoryParameters { get; set; }
    public ConvertOtgParameters ConvertOtgParameters { get; set; }
}
