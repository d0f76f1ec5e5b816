/*
 * Tests the update path, where the server's model data is synced back into a document through a
 * mocked model processor. Each test builds an UpdateModel over a mocked document and processor,
 * gives its one association a server model with versions, then calls Initialize and Process on a
 * ModelUpdateViewModel. The processor mock's Process callback raises either UploadedModel or
 * UploadFailed, and the test checks the status the view model ends with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Assemble.Api.Publish;
using Assemble.Domain.Entities.Sync;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Models.Update;
using Assemble.Publisher.Common.ViewModels.Transfer.Update;
using Caliburn.Micro;
using Moq;
using Xunit;
using IModelProcessor = Assemble.Publisher.Common.Service.IModelProcessor;

namespace Assemble.Desktop.Tests.PublisherCommon
{
    /// <summary>
    /// Same collection as the other data-folder tests, so XDG_DATA_HOME and the host executor are
    /// never shared concurrently.
    /// </summary>
    [Collection("LocalAppData")]
    public class SyncTests : LocalAppData
    {
        public SyncTests()
        {
            // Installs the shared host executor before any update code runs.
            TestHost.Ensure();
        }

        [Fact]
        public void ModelUpdate_SyncsTheLatestVersionFromTheChosenView()
        {
            var document = PublishTests.CreateDocument();
            var processor = new Mock<IModelProcessor>();
            // InitializeUpdateInfo's return value is what the file row shows as its object count,
            // checked as 5 below.
            processor.Setup(p => p.InitializeUpdateInfo(It.IsAny<ModelVersion>(), It.IsAny<PublisherConfiguration>())).Returns(5);
            // Raising UploadedModel from inside Process is the processor's success signal.
            processor.Setup(p => p.Process(It.IsAny<ModelVersion>(), It.IsAny<PublisherConfiguration>()))
                .Callback(() => processor.Raise(p => p.UploadedModel += null, EventArgs.Empty));
            // The service mock has no setups; this path talks to the processor, not the service.
            var client = new TestClient(new Mock<IPublishRestfulService>());
            // Syncing from a view carries the view's id into the sync settings, as TakeoffViewId
            // 9.
            var update = new UpdateModel("Test Publisher", document.Object, processor.Object, client)
            {
                SyncType = SyncType.View,
                View = new ModelView { ViewId = 9, ViewName = "Level 1" }
            };
            update.Connection.PublisherConfiguration = new PublisherConfiguration();
            // Of the two versions, 101 has the later CreatedDate, so it is the one expected to be
            // synced.
            update.ModelAssociations.Single().AssembleModel = new Model
            {
                Id = 42, ModelName = "Tower", ProjectName = "Acme",
                Versions = new List<ModelVersion>
                {
                    new ModelVersion { Id = 100, ModelVersionName = "v1", CreatedDate = new DateTime(2024, 1, 1) },
                    new ModelVersion { Id = 101, ModelVersionName = "v2", CreatedDate = new DateTime(2024, 2, 1) }
                }
            };
            var viewModel = new ModelUpdateViewModel(update.ModelAssociations.GroupBy(a => a.AssembleModel).Single(), new EventAggregator());

            viewModel.Initialize(update, CancellationToken.None);
            viewModel.Process(update, new PerformanceTimer("sync"), new CancellationTokenSource());

            Assert.Equal(ProcessStatus.Success, viewModel.ProcessStatus);
            Assert.Equal(5, viewModel.Files.Single().ObjectCount);
            // The version handed to the processor must be the latest one, stamped with the model
            // id and Publisher as its source.
            processor.Verify(p => p.Process(It.Is<ModelVersion>(v => v.Id == 101 && v.ModelId == 42 && v.Source == "Publisher"),
                It.Is<PublisherConfiguration>(c => c.SyncInfo.SyncType == SyncType.View && c.SyncInfo.TakeoffViewId == 9)), Times.Once);
        }

        [Fact]
        public void ModelUpdate_FailsWhenTheProcessorReportsAnUploadFailure()
        {
            var document = PublishTests.CreateDocument();
            var processor = new Mock<IModelProcessor>();
            // UploadFailed raised during Process is the processor's failure signal; the exception
            // travels as the event argument.
            processor.Setup(p => p.Process(It.IsAny<ModelVersion>(), It.IsAny<PublisherConfiguration>()))
                .Callback(() => processor.Raise(p => p.UploadFailed += null, new InvalidOperationException("upload refused")));
            var update = new UpdateModel("Test Publisher", document.Object, processor.Object, new TestClient(new Mock<IPublishRestfulService>()));
            update.Connection.PublisherConfiguration = new PublisherConfiguration();
            // A single version leaves only one choice, so the failure can only come from the
            // processor event.
            update.ModelAssociations.Single().AssembleModel = new Model
            {
                Id = 42, ModelName = "Tower",
                Versions = new List<ModelVersion> { new ModelVersion { Id = 100, CreatedDate = new DateTime(2024, 1, 1) } }
            };
            var viewModel = new ModelUpdateViewModel(update.ModelAssociations.GroupBy(a => a.AssembleModel).Single(), new EventAggregator());

            viewModel.Initialize(update, CancellationToken.None);
            viewModel.Process(update, new PerformanceTimer("sync"), new CancellationTokenSource());

            // The failure event alone turns the status to Failure.
            Assert.Equal(ProcessStatus.Failure, viewModel.ProcessStatus);
        }
    }
}
