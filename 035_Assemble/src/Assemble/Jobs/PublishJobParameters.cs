/*
 * Settings for a publish job, built on the shared file-conversion settings: the Assemble user,
 * profile, project, model and version names, organization and data-source ids, and nested AGZ,
 * inventory and OTG parameter sets.
 */
using Assemble.Jobs.Geometry;
using Assemble.Jobs.Inventory;

namespace Assemble.Jobs;

public class PublishJobParameters : FileConversionParameters
{
    public string AssembleUserEmail { get; set; }
    public int AssembleProfileId { get; set; }
    public int AssembleProjectId { get; set; }
    public string AssembleProjectName { get; set; }
    public string AssembleModelName { get; set; }
    public string AssembleVersionName { get; set; }
    public int OrgId { get; set; }
    public int DataSource { get; set; }
    public ConvertAgzParameters ConvertAgzParameters { get; set; }
    public LoadInventoryParameters LoadInventoryParameters { get; set; }
    public ConvertOtgParameters ConvertOtgParameters { get; set; }
}
