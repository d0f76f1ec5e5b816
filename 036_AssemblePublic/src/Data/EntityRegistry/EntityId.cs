/*
 * Holds a six-part entity identifier as numeric fields and converts it to and from a
 * slash-separated path of label/value pairs. Only Id takes part in JSON, so serializing writes the
 * ToString path and reading parses it back through the Id setter into the ignored numeric
 * properties.
 */
using Newtonsoft.Json;
using System;

namespace Assemble.Public.Data.EntityRegistry
{
    public class EntityId
    {
        /// <summary>
        /// These are the positions of each value after splitting on '/': labels sit at even indexes
        /// and values at odd ones, so "o/7/p/2/..." puts "7" at index 1.
        /// </summary>
        const int OrganizationIdIndex = 1;
        const int ProjectIdIndex = 3;
        const int ModelIdIdIndex = 5;
        const int ModelVersionIdIndex = 7;
        const int SourceDocumentIdIndex = 9;
        const int SourceIdIndex = 11;

        public EntityId() { }
        public EntityId(string id)
        {
            Id = id;
        }

        public EntityId(int orgId, int projectId, int modelId, int versionId, long sourceDocId, long sourceId)
        {
            OrganizationId = orgId;
            ProjectId = projectId;
            ModelId = modelId;
            ModelVersionId = versionId;
            SourceDocumentId = sourceDocId;
            SourceId = sourceId;
        }


        public string Id
        {
            get { return ToString(); }
            // Labels are never checked, and any part that is missing or not a number becomes 0, so
            // "o/7/p/x" yields OrganizationId 7, ProjectId 0 and zero for every later field.
            set
            {
                string[] parts = value.Split('/');
                OrganizationId = ParsePartAsInt(parts, OrganizationIdIndex);
                ProjectId = ParsePartAsInt(parts, ProjectIdIndex);
                ModelId = ParsePartAsInt(parts, ModelIdIdIndex);
                ModelVersionId = ParsePartAsInt(parts, ModelVersionIdIndex);
                SourceDocumentId = ParsePartAsLong(parts, SourceDocumentIdIndex);
                SourceId = ParsePartAsLong(parts, SourceIdIndex);
            }
        }

        [JsonIgnore]
        public int OrganizationId { get; set; }
        [JsonIgnore]
        public int ProjectId { get; set; }
        [JsonIgnore]
        public int ModelId { get; set; }
        [JsonIgnore]
        public int ModelVersionId { get; set; }
        [JsonIgnore]
        public long SourceDocumentId { get; set; }
        [JsonIgnore]
        public long SourceId { get; set; }

        public override string ToString()
        {
            // All six pairs are always written, so an Id parsed from a shorter path comes back
            // with zeros filled in.
            return $"o/{OrganizationId}/p/{ProjectId}/m/{ModelId}/mv/{ModelVersionId}/sdid/{SourceDocumentId}/sid/{SourceId}";
        }

        private int ParsePartAsInt(string[] parts, int index)
        {
          if (index >= parts.Length) return 0;
          return int.TryParse(parts[index], out int result) ? result : 0;
        }

        private long ParsePartAsLong(string[] parts, int index)
        {
          if (index >= parts.Length) return 0;
          return long.TryParse(parts[index], out long result) ? result : 0;
        }
    }
}
