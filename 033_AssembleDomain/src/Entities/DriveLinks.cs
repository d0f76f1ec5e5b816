/*
 * Describes links between files and model instances: DriveLinksInfo keeps separate file and
 * instance lists plus pairs that point into them by index. Each pair resolves to a text key made
 * of the file id and the instance's identifying fields, and LinkKeySet gathers those keys so
 * duplicate links collapse. File and instance equality follow the same identifying fields.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Entities
{
    public class DriveLinksInfo
    {
        public IList<DriveLinkFile> Files { get; set; }
        public IList<DriveLinkInstance> Instances { get; set; }
        public IList<DriveLinkPair> Links { get; set; }
        /// <summary>
        /// Built afresh from the current Links on every read, so changes to Links show up at the
        /// next access.
        /// </summary>
        public HashSet<string> LinkKeySet { 
            get 
            {
                var set = new HashSet<string>();
                for(int i = 0; i < Links.Count; ++i)
                {
                    set.Add(GetKey(Links[i]));
                }

                return set;
            } 
        }

        /// <summary>
        /// Both indexes must be valid for Files and Instances or the list indexer throws. For
        /// FileId f1, ProjectId 5, VersionId 2 and ids i, s, d the key is f1||5:2:i:s:d.
        /// </summary>
        public string GetKey(DriveLinkPair linkPair)
        {
            var file = Files[linkPair.FileIndex];
            var instance = Instances[linkPair.InstanceIndex];
            return $"{file.FileId}||{instance.ProjectId}:{instance.VersionId}:{instance.InstanceId}:{instance.SourceId}:{instance.SourceDocumentId}";
        }
    }

    public class DriveLinkFile
    {
        public string FileId { get; set; }
        public string Name { get; set; }
        public string Metadata { get; set; }
        public string key { get; set; }

        /// <summary>
        /// Equality uses FileId only; Name, Metadata and key are ignored, matching GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DriveLinkFile;

            if(other == null)
            {
                return false;
            }

            return other.FileId == this.FileId;
        }

        public override int GetHashCode()
        {
            return FileId.GetHashCode();
        }
    }

    public class DriveLinkInstance
    {
        public int ProjectId { get; set; }
        public int VersionId { get; set; }
        public string InstanceId { get ; set; }
        public string SourceId { get; set; }
        public string SourceDocumentId { get; set; }
        public string key { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as DriveLinkInstance;

            if (other == null)
            {
                return false;
            }

            return this.ProjectId == other.ProjectId 
                && this.VersionId == other.VersionId
                && this.InstanceId == other.InstanceId
                && this.SourceId == other.SourceId
                && this.SourceDocumentId == other.SourceDocumentId;
        }

        /// <summary>
        /// Combines the five fields Equals compares by multiplying into a long; the cast to int
        /// keeps the low 32 bits.
        /// </summary>
        public override int GetHashCode()
        {
            long hashValue = 11;

            hashValue *= 23L * this.ProjectId;
            hashValue *= 23L * this.VersionId;
            hashValue *= 23L * this.InstanceId.GetHashCode();
            hashValue *= 23L * this.SourceId.GetHashCode();
            hashValue *= 23L * this.SourceDocumentId.GetHashCode();
            
            return (int)hashValue;
        }
    }

    /// <summary>
    /// Holds positions in DriveLinksInfo.Files and DriveLinksInfo.Instances, not the objects.
    /// </summary>
    public class DriveLinkPair
    {
        public int FileIndex { get; set; }
        public int InstanceIndex { get; set; }
    }

    public class DriveLink
    {
        public DriveLinkFile File { get; set; }
        public DriveLinkInstance Instance { get; set; }
    }
}
