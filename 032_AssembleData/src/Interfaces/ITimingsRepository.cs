/*
 * Stores a Timing and lists the stored ones.
 */
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Interfaces;

public interface ITimingsRepository
{
    bool Insert(Timing timing);
    IEnumerable<Timing> List();
}
