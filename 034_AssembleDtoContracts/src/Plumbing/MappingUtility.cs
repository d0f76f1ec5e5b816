using System.Reflection;
using Assemble.Dto.Contracts.AutoMapper;
using AutoMapper;

namespace Assemble.Common.Core.Plumbing
{
    /// <summary>
    /// The one AutoMapper mapper, built from the profiles of the scanned assemblies.
    /// </summary>
    public static class MappingUtility
    {
        private static IMapper _instance;

        public static void Configure(Assembly[] assemblies)
        {
            _instance = new MapperConfiguration(cfg =>
            {
                // Generic LINQ extension methods are not mapped: on .NET 7 and later, closing them over
                // a source's element type fails for methods such as Enumerable.MaxFloat.
                cfg.ShouldMapMethod = m => !m.IsGenericMethodDefinition;
                // Audit DTO members that the sender fills after mapping.
                cfg.AddGlobalIgnore("ElapsedTime");
                cfg.AddGlobalIgnore("PassThrough");
                cfg.AddMaps(assemblies);
            }).CreateMapper();
        }

        /// <summary>
        /// Configures the mapper through AutoMapperConfiguration on first use.
        /// </summary>
        public static IMapper Instance
        {
            get
            {
                if (_instance == null) AutoMapperConfiguration.Configure();
                return _instance;
            }
        }

        public static IMapper GetInstance() => Instance;
    }
}
