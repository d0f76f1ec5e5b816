// Namespaces imported by this part's files that hold no type of their own.
namespace Assemble.Domain.Util { }
namespace Assemble.Domain.Helpers { }
namespace Assemble.Domain.BusinessObjects.Categorization { }
namespace Assemble.Hub.Dto.Models { }
// Imported from upstream parts that declare no type in them yet.
namespace Assemble.Common.Dto.Auditing.BusinessEvents { }
namespace Assemble.Common.Dto.Security { }
namespace Assemble.Common.Dto.ModelVersions { }
namespace Assemble.Common.Dto.VersionAndApp { }
namespace Assemble.Common.Enums { }
namespace Assemble.Public.General { }
namespace Assemble.Public.Units { }
