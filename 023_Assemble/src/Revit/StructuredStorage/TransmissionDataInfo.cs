/*
 * Reads the TransmissionData stream of an OpenMcdf storage during construction and exposes its XML
 * as an XDocument. Xml stays null when the stream or its XML line is absent or unreadable. The
 * stream text is split on NUL and 0x01 characters into exactly two parts, and the second part is
 * scanned line by line for the one starting with "<TransmissionData". Errors are logged as
 * warnings rather than thrown.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using OpenMcdf;
using CfbStorage = OpenMcdf.Storage;
using NLog;

namespace Assemble.Revit.StructuredStorage
{
    public class TransmissionDataInfo : StorageStreamBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private XDocument _xml;
        private string _userName = string.Empty;
        private string _centralFilePath = string.Empty;
        private string _revitBuild = string.Empty;
        private string _lastSavedpath = string.Empty;

        public TransmissionDataInfo(string fileName, CfbStorage storage) : base(fileName, storage)
        {
            ReadStructuredStorageFile();
        }

        public XDocument Xml
        {
            get
            {
                return _xml;
            }
        }

        public void ReadStructuredStorageFile()
        {
            // Returns at once after any earlier read, whether it succeeded or failed, because
            // IsInitialized is set true after the catch.
            if (IsInitialized) return;

            try
            {
                var streams = Storage.EnumerateEntries().Where(e => e.Type == EntryType.Stream);
                foreach (EntryInfo stream in streams)
                {
                    // Names compare case-insensitively, and each matching stream is read, so a
                    // later match overwrites _xml.
                    if (stream.Name.Equals("TransmissionData", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string totalContent = StringUtility.ConvertStreamBytesToUnicode(Storage.OpenStream(stream.Name));
                        // For example, "header\0<xml>" splits into two parts. Any extra NUL or
                        // 0x01 in the text changes the count and aborts the read.
                        string[] lines = totalContent.Split(new[] { '\0', (char)1 });
                        if (lines.Length != 2)
                        {
                            throw new ArgumentOutOfRangeException(string.Format("Unexpected TransmissionData format, expected 2 lines, got {0}", lines.Length));
                        }

                        // SingleOrDefault throws if more than one line starts with
                        // "<TransmissionData", and the catch turns that into a warning. No such
                        // line leaves _xml null.
                        var xml = lines[1].Split('\r').Select(l => l.Trim()).SingleOrDefault(l => l.StartsWith("<TransmissionData"));
                        if (xml != null)
                        {
                            _xml = XDocument.Parse(xml);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error parsing Transmission Data from: " + FileName);
                IsInitialized = false;
            }

            IsInitialized = true;
        }
    }
}
