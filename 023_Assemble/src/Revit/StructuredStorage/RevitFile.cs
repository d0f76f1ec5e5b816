/*
 * Opens a Revit file's structured storage once, in the constructor, and keeps what it needs after
 * the using block disposes the storage. It keeps the external references whose target files exist
 * on disk, plus the build, year, document type, platform and product from the basic info.
 * References are read from the transmission data XML, filtered in parallel, and stored in a
 * private list that every link property queries afresh. Size and date properties combine the host
 * file with its linked Revit files, so they read the file system each time they are accessed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using NLog;
using Assemble.Revit.StructuredStorage;

namespace Assemble.Revit.StructuredStorage
{
    public class RevitFile
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds only references whose target file existed when the constructor ran. It is filled
        /// once and never changed afterwards.
        /// </summary>
        private readonly List<RevitExternalReference> _externalReferences;

        public RevitFile(FileInfo file)
        {
            Logger.Trace("Revit File: " + file);
            File = file;

            using (var storage = new Storage(File.FullName))
            {
                _externalReferences = new List<RevitExternalReference>();

                if (storage.TransmissionInfo != null
                    && storage.TransmissionInfo.Xml != null)
                {
                    // AsParallel without AsOrdered does not keep element order, so the list order
                    // can differ from the order in the XML.
                    _externalReferences.AddRange(storage.TransmissionInfo.Xml
                        .XPathSelectElements("/TransmissionData/ExternalFileReference")
                        .AsParallel()
                        .Select(element =>
                        {
                            var desiredPath = element.Element("DesiredPath")?.Value;
                            // Any exception while building a reference, such as a missing
                            // DesiredPath making Path.Combine throw, becomes a warning and a null
                            // result that is filtered out below.
                            try
                            {
                                Logger.Trace("Checking DesiredPath: "+ desiredPath);
                                var er = new RevitExternalReference(File, element);
                                // References to files that do not exist are dropped without a log
                                // entry, unlike construction failures.
                                if (er.File.Exists)
                                {
                                    return er;
                                }
                            }
                            catch (Exception) {
                                Logger.Warn(File.Name + ": Skipping invalid link to '" + desiredPath + "'");
                            }
                            return null;
                        })
                        .Where(er => er != null));
                }

                // Without basic info the version properties keep their defaults, and RevitYear
                // stays null.
                if (storage.BasicInfo != null)
                {
                    RevitBuild = storage.BasicInfo.RevitBuild;
                    RevitYear = storage.BasicInfo.RevitYear;
                    DocumentType = storage.BasicInfo.DocType;
                    Platform = storage.BasicInfo.Platform;
                    Product = storage.BasicInfo.Product;

                    Logger.Trace("RevitBuild: " + RevitBuild);
                    Logger.Trace("RevitYear: "+RevitYear);
                    Logger.Trace("DocumentType: "+DocumentType);
                    Logger.Trace("Platform: "+Platform);
                    Logger.Trace("Product: "+Product);
                }
            }
        }

        public ProductType Product { get; private set; }
        public string RevitBuild { get; private set; }
        public PlatformType Platform { get; private set; }
        public DocumentType DocumentType { get; private set; }
        public int? RevitYear { get; private set; }

        private IEnumerable<FileInfo> AllRevitFiles
        {
            // The host file is always added, so the sequence is never empty, which First in
            // CreationTime and LastAccessTime relies on.
            get { return LinkedRevitFiles.Union(new[] { File }); }
        }

        public List<FileInfo> LinkedRevitFiles
        {
            get
            {
                return _externalReferences
                    .Where(er => er.IsRevitLink)
                    .Select(er => er.File)
                    .ToList();
            }
        }

        public List<FileInfo> LoadedLinkedRevitFiles
        {
            get
            {
                // Only Revit links marked "Loaded" whose path type begins with "Relative" count.
                return _externalReferences
                    .Where(er => er.IsRevitLink && er.DesiredLoadState == "Loaded" && er.DesiredPathType.StartsWith("Relative"))
                    .Select(er => er.File)
                    .ToList();
            }
        }

        public FileInfo File { get; private set; }

        public long TotalRevitSize
        {
            get
            {
                // Sums the byte lengths of the host and its Revit links; for example, a 100-byte
                // host with links of 40 and 60 bytes gives 200.
                return AllRevitFiles.Sum(f => f.Length);
            }
        }

        public int RevitLinkCount
        {
            get
            {
                return _externalReferences.Count(er => er.IsRevitLink);
            }
        }

        public int CadLinkCount
        {
            get
            {
                return _externalReferences.Count(er => er.IsCadLink);
            }
        }

        public DateTime CreationTime
        {
            get
            {
                // Earliest creation time across the host and its Revit links.
                return AllRevitFiles.OrderBy(f => f.CreationTime).First().CreationTime;
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                // Sorted descending, so First yields the most recent access time in the same set.
                return AllRevitFiles.OrderByDescending(f => f.LastAccessTime).First().LastAccessTime;
            }
        }
    }
}
