/*
 * Holds the settings for publishing a cloud-hosted model: job identity, Assemble and BIM 360
 * identifiers, view-selection options and nested AGZ, inventory and OTG parameter sets.
 * ResolveCloudPublishingOptions fills the view-selection properties from semicolon-separated text
 * in S3Container, so S3Container must be set before the call, and those properties are only
 * meaningful after it.
 */
using System;
using System.Text;
using Assemble.Jobs.Geometry;
using Assemble.Jobs.Inventory;

namespace Assemble.Jobs.CloudPublish;

public class CloudPublishParameters
{
    public string HangfireId { get; set; }
    public Guid JobId { get; set; }
    public string AssembleApiHost { get; set; }
    public string ForgeBaseUrl { get; set; }
    public string AssembleUserEmail { get; set; }
    public int AssembleProfileId { get; set; }
    public int AssembleProjectId { get; set; }
    public string AssembleProjectName { get; set; }
    public string Bim360HubId { get; set; }
    public string Bim360ProjectId { get; set; }
    public string Bim360ModelUrn { get; set; }
    public string Bim360ModelName { get; set; }
    public string AssembleModelName { get; set; }
    public string AssembleVersionName { get; set; }
    public string Bim360ProjectType { get; set; }
    public int OrgId { get; set; }
    public int DataSource { get; set; }
    public string Tenant { get; set; }

    public bool MatchInventoryToView { get; set; }
    public bool SkipLinkedElements { get; set; }

    public bool IsC4RModel { get; set; }
    public bool HasLargeNumberOfElements { get; set; }
    public bool SkipExtendedProperties { get; set; }
    public string SelectedViewIdToPublish { get; set; }
    public string PreviouslyPublishedViewName { get; set; }
    public bool PreviouslyPublishedViewIsPhase { get; set; }
    public int LargeNumberOfElements { get; set; } = 100000;
    public bool PublishDefaultView { get; set; }

    /// <summary>
    /// Resets the options to defaults, then parses S3Container. A view choice comes only from a
    /// five-field string, and a view id takes precedence over a previously published view name.
    /// </summary>
    public void ResolveCloudPublishingOptions()
    {
        SkipLinkedElements = false;
        MatchInventoryToView = false;
        SelectedViewIdToPublish = null;
        PreviouslyPublishedViewName = null;
        PublishDefaultView = true;

        // Without a semicolon the defaults stand. Fields 0 and 1 must be true/false text in any
        // case, or bool.Parse throws; "true;" splits into "true" and "", so parsing field 1
        // throws.
        if (S3Container?.Length > 0 && S3Container.Contains(";"))
        {
            var s3ContainerArray = S3Container.Split(';');
            SkipLinkedElements = bool.Parse(s3ContainerArray[0]);
            MatchInventoryToView = bool.Parse(s3ContainerArray[1]);

            // Example: "false;true;abc;;" splits into five fields, so the view id "abc" is taken
            // and the method returns without reading fields 3 and 4.
            if (s3ContainerArray.Length == 5)
            {
                if (!string.IsNullOrEmpty(s3ContainerArray[2]))
                {
                    PublishDefaultView = false;
                    SelectedViewIdToPublish = s3ContainerArray[2];
                    return;
                }

                // Field 3 is the view name as Base64 of UTF-8 text, and invalid Base64 throws
                // FormatException; field 4 says whether that view is a phase.
                if (!string.IsNullOrEmpty(s3ContainerArray[3]))
                {
                    PublishDefaultView = false;
                    PreviouslyPublishedViewName =
                        Encoding.UTF8.GetString(Convert.FromBase64String(s3ContainerArray[3]));
                    PreviouslyPublishedViewIsPhase = bool.Parse(s3ContainerArray[4]);
                }
            }
        }
    }

    public string ConnectionString { get; set; }
    public ConvertAgzParameters ConvertAgzParameters { get; set; }
    public LoadInventoryParameters LoadInventoryParameters { get; set; }
    public ConvertOtgParameters ConvertOtgParameters { get; set; }

    public bool SkipDownloadAssets { get; set; }

    public string S3Container { get; set; }
}
