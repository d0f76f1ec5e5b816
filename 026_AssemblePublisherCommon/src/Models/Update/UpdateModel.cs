/*
 * Sets up an update run for a single document. The constructor gives the base process model a
 * one-element document array with batch publishing turned off, and keeps the model processor for
 * later use. CreateRuntimeModel builds the runtime model from the inherited project service and
 * configuration provider; it names the model after the document and uses the file path as the
 * handle that keys stored model cookies. GetAssembleViews fetches the views of the one associated
 * model.
 */
#region Namespace Declarations

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Assemble.Api.Publish;
using Assemble.Api.Services;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Domain.Entities.Sync;

#endregion

namespace Assemble.Publisher.Common.Models.Update
{
    public class UpdateModel : AssembleProcessModel, IUpdateSourceModel
    {
        private readonly Assemble.Publisher.Common.Service.IModelProcessor _processor;

        #region Construction

        public UpdateModel(
            string applicationName, 
            Assemble.Dto.Contracts.Interfaces.IDocument document, 
            Assemble.Publisher.Common.Service.IModelProcessor processor,
            AssemblePublishingClient publishingClient
            ) 
            : base(
                  applicationName,
                  new[] {document}, 
                  assembleClient: publishingClient,
                  batchPublish: false)
        {
            _processor = processor;
        }
        #endregion

        #region Overrides of AssembleProcessModel

        public override RuntimeModel CreateRuntimeModel(
            IDocument document, 
            Assemble.Domain.Utility.PerformanceTimer timer,
            CancellationToken cancellation,
            Assemble.Publisher.Common.Service.IModelTransporter transporter = null)
        {
            return new RuntimeModel(ApplicationName, document.Name, this.ProjectService, cancellation, this.ConfigurationProvider, _processor)
                       {
                           ModelHandle = document.FilePath
                       };
        }

        #endregion

        public SyncType SyncType { get; set; }
        public SyncFromViewType ViewSyncType { get; set; }

        public ModelView View { get; set; }

        public IEnumerable<ModelView> GetAssembleViews()
        {
            // Single throws unless there is exactly one model association. .Result blocks the
            // calling thread until the views arrive and wraps any failure in an
            // AggregateException.
            return this.AssemblePublisher.GetViewsForModelAsync(this.ModelAssociations.Single().AssembleModel.Id).Result;
        }
    }
}
