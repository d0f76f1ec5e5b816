/*
 * Request listing entity ids, validated to hold at least one. Organization, project and model ids
 * come from the first entry only, while model version ids are collected, without duplicates, from
 * all entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;

namespace Assemble.Public.Data.EntityRegistry
{
    public class EntityDataRequest
    {
        [Required]
        [MinLength(1)]
        public List<EntityId> EntityIds { get; set; }

        /// <summary>
        /// These derived values are excluded from JSON; with a null or empty list, First() throws,
        /// so they rely on the list being populated.
        /// </summary>
        [JsonIgnore]
        public int OrganizationId => EntityIds.First().OrganizationId;
        [JsonIgnore]
        public int ProjectId => EntityIds.First().ProjectId;
        [JsonIgnore]
        public int ModelId => EntityIds.First().ModelId;
        [JsonIgnore]
        public List<int> ModelVersionIds => EntityIds.Select(e => e.ModelVersionId).Distinct().ToList();
    }
}
