/*
 * Base settings shared by conversion jobs: API host and credentials, tenant, job id, source file
 * name, connection string, and flags to skip cleanup or asset download.
 */
using System;

namespace Assemble.Jobs;

public class JobParameters
{
    public string AssembleApiHost { get; set; }
    public string Tenant { get; set; }
    public Guid JobId { get; set; }
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public string SourceFilename { get; set; }
    public bool SkipCleanup { get; set; }
    public string ConnectionString { get; set; }

    public bool SkipDownloadAssets { get; set; }
}
