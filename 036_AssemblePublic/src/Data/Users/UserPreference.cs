using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Assemble.Public.Data.Users
{
    /// <summary>
    /// One stored user setting. Type is written to JSON as the member name, not as a number.
    /// </summary>
    public class UserPreference
    {
        public int Id { get; set; }

        /// <summary>
        /// Used when preference type requires a reference to another entity. Example: when RecentProject, this Id should have the id of the project. 
        /// </summary>
        public int? RelationshipId { get; set; }

        /// <summary>
        /// The owning user. It is separate from RelationshipId, which points at the entity the
        /// setting refers to.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Stored as a string; how it is read depends on Type.
        /// </summary>
        public string Value { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public UserPreferenceTypes Type { get; set; }
    }
}
