/*
 * Wraps one ExternalFileReference element from a Revit file's transmission data, copying its child
 * values as strings and resolving the referenced path against the host file's folder. A missing
 * child element leaves the matching property null.
 */
using System.IO;
using System.Xml.Linq;

namespace Assemble.Revit.StructuredStorage
{
    public class RevitExternalReference
    {
        public RevitExternalReference(FileInfo source, XElement element)
        {
            ElementId = element.Element("ElementId")?.Value;
            Name = element.Element("DesiredPath")?.Value;
            LoadState = element.Element("DesiredLoadState")?.Value;
            LastSavedLoadState = element.Element("LastSavedLoadState")?.Value;
            DesiredLoadState = element.Element("DesiredLoadState")?.Value;
            DesiredPathType = element.Element("DesiredPathType")?.Value;
            ReferenceType = element.Element("ExternalFileReferenceType")?.Value;

            // A relative Name such as "links\b.rvt" is resolved inside the host's folder. A rooted
            // Name is returned as is by Path.Combine. A null Name makes Path.Combine throw, which
            // RevitFile catches.
            File = new FileInfo(Path.Combine(source.DirectoryName, Name));
        }

        public string ElementId { get; private set; }
        public string Name { get; private set; }
        public string LoadState { get; private set; }
        public string LastSavedLoadState { get; set; }
        public string DesiredLoadState { get; set; }
        public string DesiredPathType { get; set; }
        public string ReferenceType { get; private set; }
        public FileInfo File { get; private set; }
        /// <summary>
        /// Link kind comes from an exact, case-sensitive match on ExternalFileReferenceType, and
        /// any other value counts as neither kind.
        /// </summary>
        public bool IsRevitLink => ReferenceType == "Revit Link";
        public bool IsCadLink => ReferenceType == "CAD Link";
    }
}
