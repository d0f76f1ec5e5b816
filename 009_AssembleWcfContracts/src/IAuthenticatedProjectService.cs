/*
 * Adds URL validation to the project service contract and the distributed authenticated service
 * contract.
 */
using Assemble.Dto.Contracts;

namespace Assemble.Wcf.Contracts
{
    public interface IAuthenticatedProjectService
        : IProjectService, IDistributedAuthenticatedService
    {
        bool ValidateUrl();
    }
}
