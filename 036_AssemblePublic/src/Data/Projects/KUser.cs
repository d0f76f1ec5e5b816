/*
 * Describes a participant by object id, name and participant id, with flags for group and
 * external. The empty constructor leaves strings null and flags false. The other constructor sets
 * all five, with both flags false unless passed.
 */
using Newtonsoft.Json;

namespace Assemble.Public.Data.Projects
{
    public class KUser
    {
        public KUser()
        {

        }

        public KUser(string objectId, string name, string participantUniqueID, bool isGroup = false, bool isExternal = false)
        {
            ObjectId = objectId;
            Name = name;
            ParticipantUniqueID = participantUniqueID;
            IsGroup = isGroup;
            IsExternal = isExternal;
        }

        public string ObjectId { get; set; }
        public string Name { get; set; }

        public bool IsGroup { get; set; }
        public string ParticipantUniqueID { get; set; }
        public bool IsExternal { get; set; }
    }
}
