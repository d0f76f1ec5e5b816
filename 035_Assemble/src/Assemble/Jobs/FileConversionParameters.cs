/*
 * Adds S3 source and target folders and a local temp folder to the shared job settings.
 */
namespace Assemble.Jobs;

public class FileConversionParameters : JobParameters
{
    public string S3Container { get; set; }
    public string S3SourceFolder { get; set; }
    /// <summary>
    /// Joined with one slash: folder "in" and file "a.rvt" give "in/a.rvt".
    /// </summary>
    public string SourcePath => S3SourceFolder + "/" + SourceFilename;
    public string S3TargetFolder { get; set; }
    public string LocalTempFolder { get; set; }
}
