/*
 * Configures the shared AutoMapper setup at most once, from the profiles in the assembly that
 * holds UserProfile, and returns the mapper. GetInstance does not call Configure itself, so
 * callers must order the two.
 */
using System.Reflection;
using Assemble.Common.Core.Plumbing;
using Assemble.Domain.AutoMapper.Profiles;
using AutoMapper;

namespace Assemble.Dto.Contracts.AutoMapper
{
    public static class AutoMapperConfiguration
    {
        private static object _thisLock = new object();
        private static bool _initialized = false;

        public static void Configure()
        {
            lock (_thisLock)
            {
                if (!_initialized)
                {
                    MappingUtility.Configure(new[] { typeof(UserProfile).Assembly });
                    // The flag is set only after Configure returns, so if setup throws the flag
                    // stays false and the next call retries.
                    _initialized = true;
                }
            }
        }

        public static IMapper GetInstance()
        {
            return MappingUtility.GetInstance();
        }
    }
}
