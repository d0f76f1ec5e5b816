/*
 * Reads the BasicFileInfo stream of a model's compound file and extracts the release year, build
 * text, platform and product from it; the document type comes from the file extension. All parsing
 * happens once, in the constructor. A missing stream returns early and leaves IsInitialized unset.
 * An exception is logged, leaves the properties not yet parsed at their defaults, and still marks
 * the object initialized.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using NLog;
using CfbStorage = OpenMcdf.Storage;

namespace Assemble.Revit.StructuredStorage
{
    /// <summary>
    /// The "BasicFileInfo" stream of a model file: UTF-16 text lines such as "Format: 2024" and
    /// "Build: 20230308_1635(x64)" (older files: "Autodesk Revit Architecture 2013 (Build: ...)").
    /// </summary>
    public class BasicFileInfo : StorageStreamBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public BasicFileInfo(string fileName, CfbStorage storage) : base(fileName, storage)
        {
            DocType = GetDocumentType(Path.GetExtension(fileName));
            try
            {
                if (!Storage.TryOpenStream("BasicFileInfo", out var stream)) return;
                var text = StringUtility.ConvertStreamBytesToUnicode(stream);
                var year = Regex.Match(text, @"Format:\s*(\d{4})");
                // Falls back to the older form, where the four-digit year follows the product
                // name, optionally after Architecture, Structure or MEP.
                if (!year.Success) year = Regex.Match(text, @"Autodesk Revit(?: Architecture| Structure| MEP)? (\d{4})");
                if (year.Success) RevitYear = int.Parse(year.Groups[1].Value);
                // Takes the text after "Build:" up to a line break, a NUL or a closing
                // parenthesis, then keeps one following ")". For example, "Build: 1234_56(x64)"
                // yields "1234_56(x64)". With no match the group is empty, so the result is an
                // empty string.
                RevitBuild = Regex.Match(text, @"Build:\s*([^\r\n\0)]+\)?)").Groups[1].Value.Trim();
                Platform = text.Contains("(x64)") ? PlatformType.x64 : text.Contains("(x86)") ? PlatformType.x86 : PlatformType.Unknown;
                Product = text.Contains("Revit Architecture") ? ProductType.Architecture : text.Contains("Revit Structure") ? ProductType.Structure
                    : text.Contains("Revit MEP") ? ProductType.MEP : ProductType.Unknown;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error parsing Basic File Info from: " + FileName);
            }
            IsInitialized = true;
        }

        public string RevitBuild { get; }
        public int? RevitYear { get; }
        public DocumentType DocType { get; }
        public PlatformType Platform { get; } = PlatformType.Unknown;
        public ProductType Product { get; } = ProductType.Unknown;

        private static DocumentType GetDocumentType(string extension)
        {
            switch (extension?.ToLowerInvariant())
            {
                case ".rvt": return DocumentType.Project;
                case ".rfa": return DocumentType.Family;
                case ".rte": return DocumentType.ProjectTemplate;
                case ".rft": return DocumentType.FamilyTemplate;
                default: return DocumentType.Unknown;
            }
        }
    }
}
