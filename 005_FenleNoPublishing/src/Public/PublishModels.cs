/*
 * Plain data types exchanged when creating, publishing and finalizing a model version, plus the
 * publish-source enum and options for signed uploads.
 */
using Assemble.Public.Data.Projects;

namespace FenleNo.Publishing.Public;

public class CreateModelVersionArgs
{
    public int ModelId { get; set; }
    public string ModelName { get; set; }
    public string VersionName { get; set; }
    public bool IsMerged { get; set; }
    public int UserProfileId { get; set; }
    public string UserEmail { get; set; }
    public string Bim360HubId { get; set; }
    public string Bim360ProjectId { get; set; }
    public string Bim360ModelUrn { get; set; }
    public string ProjectType { get; set; }
    public string SelectedViewId { get; set; }
    /// <summary>
    /// An int here, whereas DesktopPublishRequest types DataSource as Datasource.
    /// </summary>
    public int DataSource { get; set; }
    /// <summary>
    /// Typed as the enum here, while DesktopPublishRequest carries PublishSource as a string.
    /// </summary>
    public PublishSource PublishSource { get; set; }
}

public class ModelVersionPublishData
{
    public string ProjectType { get; set; }
    public string Bim360HubId { get; set; }
    public string Bim360ProjectId { get; set; }
    public string Urn { get; set; }
}

public class CreateModelVersionResponse
{
    public int ModelId { get; set; }
    public int ModelVersionId { get; set; }
    /// <summary>
    /// The version Guid is carried as a string, as in DesktopPublishRequest and FinalizeArgs.
    /// </summary>
    public string ModelVersionGuid { get; set; }
}

public class DesktopPublishRequest
{
    public int ModelId { get; set; }
    public int ModelVersionId { get; set; }
    public string ModelVersionGuid { get; set; }
    public Datasource DataSource { get; set; }
    public string PublishSource { get; set; }
}

public class DesktopPublishResponse
{
    public string JobId { get; set; }
}

public class UploadUrlResponse
{
    public string SignedUrl { get; set; }
}

/// <summary>
/// CloudPublish is the first member, so it is the value of any PublishSource property that is never
/// set.
/// </summary>
public enum PublishSource
{
    CloudPublish,
    DesktopPublish
}

public class FinalizeArgs
{
    public int OrgId { get; set; }
    public int ModelId { get; set; }
    public int UserProfileId { get; set; }
    public string UserEmail { get; set; }
    public string ModelVersionGuid { get; set; }
    public string PublishedViewId { get; set; }
    public string PublishedViewName { get; set; }
    public bool PublishedViewIsPhase { get; set; }
}

public class PublishOptions
{
    public string BucketKey { get; set; }
    /// <summary>
    /// An int with no range check; an unset value is zero.
    /// </summary>
    public int ExpirationInMinutes { get; set; }
}
