/*
 * Issues unique long ids counting up from 1,048,576 on the first call, and passes over any id
 * already registered, such as type ids.
 */
using System.Collections.Generic;

namespace Assemble.Publisher.Navisworks.Extractors;

public class IdGenerator
{
    private HashSet<long> _ids = new HashSet<long>();

    public long LastGeneratedId { get; set; } = 1_048_575;

    public long GenerateId()
    {
        do
        {
            LastGeneratedId++;
        } while (!RegisterId(LastGeneratedId));

        return LastGeneratedId;
    }

    /// <summary>
    /// Returns false and changes nothing when the id is already taken.
    /// </summary>
    public bool RegisterId(long id)
    {
        if (_ids.Contains(id)) return false;

        _ids.Add(id);
        return true;
    }
}
