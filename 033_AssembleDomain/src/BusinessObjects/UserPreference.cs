/*
 * Stores a typed user preference, optionally tied to a relationship id; a new instance starts with
 * Value as the empty JSON object "{}".
 */
namespace Assemble.Domain.BusinessObjects
{
    public class UserPreference
    {
        public UserPreference()
        {
            Value = "{}";
        }
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Value { get; set; }
        public int? RelationshipId { get; set; }
        public UserPreferenceTypes Type { get; set; }
    }
}
