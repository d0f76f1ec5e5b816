using Assemble.Data.Interfaces;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Repositories;

public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
{
}
