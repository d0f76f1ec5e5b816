/*
 * File-conversion settings for loading a model's inventory, naming the organization, model,
 * version GUID and hub service URL; four older hub and site-database fields remain marked
 * obsolete.
 */
using System;

namespace Assemble.Jobs.Inventory;

public class LoadInventoryParameters : FileConversionParameters
{
    public int OrganizationId { get; set; }
    public int ModelId { get; set; }
    public Guid ModelVersionGuid { get; set; }
    public string HubserviceUrl { get; set; }

    [Obsolete]
    public Uri HubPublicUrl { get; set; }

    [Obsolete]
    public Uri HubPrivateUrl { get; set; }

    [Obsolete]
    public string SiteDbServer { get; set; }

    [Obsolete]
    public string SiteDbName { get; set; }

    /// <summary>
    /// True when the obsolete site server is exactly "(local)" or "localhost", or the inherited
    /// connection string contains either text; a null connection string counts as false.
    /// </summary>
    public bool IsLocalDb =>
        SiteDbServer is "(local)" or "localhost" ||
        ConnectionString?.Contains("(local)") is true ||
        ConnectionString?.Contains("localhost") is true;
}
