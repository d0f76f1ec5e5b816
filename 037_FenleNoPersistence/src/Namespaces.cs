// Namespaces imported by this part's files that hold no type of their own.
namespace Assemble.Common.Core.Converters { }
namespace Assemble.Domain.Extensions { }
namespace Assemble.Domain.Transport { }
namespace Assemble.Dto.Contracts.Core { }
