/*
 * Bundles a publishing service with its batch information so both can be passed around as one
 * object; the constructor is the only place either value is assigned.
 */
using Assemble.Api.Publishing;
using Assemble.Api.Services;

namespace Assemble.Publisher.Common.Models.Publish
{
    public class AutomatedPublishModel
    {
        public AutomatedPublishModel(
            IPublishingService publishingService,
            BatchInfo batchInfo
            )
        {
            this.PublishingService = publishingService;
            this.BatchInfo = batchInfo;
        }

        public BatchInfo BatchInfo { get; private set; }
        public IPublishingService PublishingService { get; private set; }
    }
}
