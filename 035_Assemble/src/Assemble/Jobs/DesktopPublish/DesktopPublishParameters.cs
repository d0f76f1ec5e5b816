/*
 * Holds the settings for a desktop publish job: job identity, the Assemble user, project, model
 * and version, tenant, connection and hub service details, plus nested AGZ-conversion and
 * inventory-load parameter sets. Unlike the cloud variant, it has no BIM 360 fields and does not
 * derive from the shared job parameters.
 */
using Assemble.Jobs.Geometry;
using Assemble.Jobs.Inventory;
using System;

namespace Assemble.Jobs.DesktopPublish;

public class DesktopPublishParameters
{
    public string HangfireId { get; set; }
    public Guid JobId { get; set; }
    public string AssembleApiHost { get; set; }
    public string AssembleUserEmail { get; set; }
    public int AssembleProfileId { get; set; }
    public int AssembleProjectId { get; set; }
    public string AssembleProjectName { get; set; }
    public string AssembleModelName { get; set; }
    public string AssembleVersionName { get; set; }
    public int OrgId { get; set; }
    public int DataSource { get; set; }
    public string PublishSource { get; set; }
    public string Tenant { get; set; }
    public string ConnectionString { get; set; }
    public string HubserviceUrl { get; set; }
    public ConvertAgzParameters ConvertAgzParameters { get; set; }
    public LoadInventoryParameters LoadInventoryParameters { get; set; }
    public int ModelVersionId { get; set; }
    public string S3Container { get; set; }
}
