/*
 * Converts between event identifiers and their parts: a database type letter, a database id and an
 * event number. Identifiers are written as type letter plus database id, a '-', then the event
 * number, e.g. type "u", id 12, event 34 gives "U12-34". Parsing also accepts a bare event number,
 * filling the type and database from the defaults given to the handler's constructor.
 * GetNextUniqueId parses an identifier and rebuilds it with the event number plus one.
 */
namespace Assemble.Common.Services.Events;

public class UniqueEventIdentifier {
    public string DbType { get; set; }
    public int DbId { get; set; }
    public int EventId { get; set; }
    public string UniqueId { get; set; }
}

public class UniqueEventIdHandler {
    private const char UniqueEventSeparator = '-';
    private readonly string _defaultDbType;
    private readonly int _defaultDbId;

    public UniqueEventIdHandler(string dbType, int dbId) {
        _defaultDbType = dbType.ToUpper();
        _defaultDbId = dbId;
    }

    /// <summary>
    /// A null id gives event 0 on the default database. An unparsable id returns null. The empty
    /// string splits into one empty part, fails int parsing and so also returns null.
    /// </summary>
    public UniqueEventIdentifier GetUniqueEventIdentifier(string uniqueId) {
        if (uniqueId == null) {
            //just use the last event
            return new UniqueEventIdentifier {
                UniqueId = GetUniqueEventIdentifier(_defaultDbType, _defaultDbId, 0),
                DbType = _defaultDbType,
                DbId = _defaultDbId,
                EventId = 0
            };
        }
        var uniqueIdSplit = uniqueId.Split(UniqueEventSeparator);
        // No separator means the legacy form, e.g. "57" gives EventId 57 on the default type and
        // database, and UniqueId is kept exactly as passed.
        if (uniqueIdSplit.Length == 1) {
            //assume the legacy format. The string is just the event id
            var eventId = 0;
            if (!int.TryParse(uniqueIdSplit[0], out eventId)) { return null; }
            return new UniqueEventIdentifier {
                UniqueId = uniqueId,
                DbType = _defaultDbType,
                DbId = _defaultDbId,
                EventId = eventId
            };
        }
        //now we assume a new format
        var dbId = 0;
        var eventWithQualifiers = 0;
        // Anything other than exactly one '-' fails here, including a negative event such as
        // "U12--3". The type is taken as the first character only, so "U12-34" gives type "U",
        // DbId 12, EventId 34.
        if (uniqueIdSplit.Length != 2 || !int.TryParse(uniqueIdSplit[0].Substring(1), out dbId) || !int.TryParse(uniqueIdSplit[1], out eventWithQualifiers)) {
            return null;
        }
        return new UniqueEventIdentifier {
            UniqueId = uniqueId,
            DbId = dbId,
            DbType = uniqueIdSplit[0].Substring(0,1).ToUpper(),
            EventId = eventWithQualifiers,
        };
    }

    /// <summary>
    /// dbType is U/B/P for legacy users/projects/both
    /// </summary>
    public string GetUniqueEventIdentifier(string dbType, int dbId, int eventId) {
        // Example: ("b", 5, 0) gives "B5-0".
        return dbType.ToUpper() + dbId.ToString() + UniqueEventSeparator + eventId.ToString();
    }

    public string GetNextUniqueId(string uniqueId) {
        var currentUniqueId = GetUniqueEventIdentifier(uniqueId);
        return GetUniqueEventIdentifier(currentUniqueId.DbType, currentUniqueId.DbId, currentUniqueId.EventId+1);
    }
}
