/*
 * Identifies one sheet of a model version and derives its S3 paths from the base path and sheet
 * name.
 */
using System;
using System.Linq;

namespace Assemble.Jobs.Sheets;

public class ConvertSheetsParameters
{
    public Guid VersionGuid { get; set; }
    public string SheetName { get; set; }
    public string S3BasePath { get; set; }

    /// <summary>
    /// Example: base "/a/b/" and sheet "S1" give "a/b/source/S1.dwfx"; the id-map and
    /// sheet-name-map paths append ".idmap" or ".sheets" to it.
    /// </summary>
    public string GetDwfxPath() => GetPath(GetSourcePath(), SheetName + ".dwfx");

    public string GetIdMapPath() => GetDwfxPath() + ".idmap";

    public string GetSheetNameMapPath() => GetDwfxPath() + ".sheets";

    string GetSourcePath() => GetPath(S3BasePath, "source");

    public string GetTargetPath() => GetPath(S3BasePath, "2d");

    public override string ToString() => $"version: {VersionGuid}, s3: {S3BasePath}, sheet: {SheetName}";

    /// <summary>
    /// Trims slashes from both ends of each part, so a leading slash is dropped; a null part throws
    /// NullReferenceException.
    /// </summary>
    public static string GetPath(params string[] parts) => string.Join("/", parts.Select(p => p.Trim('/')).ToArray());
}
