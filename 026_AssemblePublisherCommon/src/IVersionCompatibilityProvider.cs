/*
 * Contract for checking against a project service whether this client runs the current version.
 */
using Assemble.Wcf.Contracts;

namespace Assemble.Publisher.Common
{
    public interface IVersionCompatibilityProvider
    {
        void CheckVersion(IProjectService projectService);
        void CancelVersionCheck();
        public string CurrentVersion { get; }
        public bool IsCurrentVersion { get; }
    }
}
