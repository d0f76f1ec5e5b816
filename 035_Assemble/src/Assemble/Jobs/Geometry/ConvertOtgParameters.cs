/*
 * File-conversion settings for OTG output: the Forge base URL, the model version, the BIM 360 hub,
 * project and file URN, the Assemble project, and which OTG view key to publish.
 */
using System;

namespace Assemble.Jobs.Geometry;

public class ConvertOtgParameters : FileConversionParameters
{
    public string ForgeBaseUrl { get; set; }
    public int ModelVersionId { get; set; }
    public Guid ModelVersionGuid { get; set; }
    public string Bim360HubId { get; set; }
    public string Bim360ProjectId { get; set; }
    public string Bim360FileUrn { get; set; }
    public int AssembleProjectId { get; set; }
    public string OtgViewKeyToPublish { get; set; }
}
