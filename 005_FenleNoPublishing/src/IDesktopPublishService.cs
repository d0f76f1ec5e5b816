/*
 * Declares the contract for running a desktop publish of one model version, tracked by a progress
 * job id and cancellable through the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Tenant;

namespace FenleNo.Publishing
{
    public interface IDesktopPublishService
    {
        Task ProcessDesktopPublishAsync(Guid progressJobId, int organizationId, ModelVersion modelVersion, AppTenant tenant,
            string HubserviceUrl, string modelName, string userEmail, int userProfileId, CancellationToken cancellation);
    }
}
