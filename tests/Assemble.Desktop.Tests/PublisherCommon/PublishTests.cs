/*
 * Drives the model publish path end to end over a mocked publish service. Each test builds a
 * PublishModel from mocked documents, points its associations at one server model, groups them
 * into a ModelPublishViewModel, then calls Initialize and Process in that order and checks what
 * reached the service. The constructor installs the shared host executor before any publish code
 * runs. CreateDocument is also used by the sync tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Publish;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Caliburn.Micro;
using Moq;
using Xunit;

namespace Assemble.Desktop.Tests.PublisherCommon
{
    // A publishing client over a test publish service.
    internal class TestClient : AssemblePublishingClient
    {
        /// <summary>
        /// The mock is made to implement IPublishService as well, so the base client can take it
        /// while the tests set up members of the restful interface on the same object.
        /// </summary>
        public TestClient(Mock<IPublishRestfulService> service) : base(service.As<IPublishService>().Object)
        {
        }
    }

    /// <summary>
    /// Shares the LocalAppData collection, so these tests never run alongside others that change
    /// XDG_DATA_HOME or use the one host executor.
    /// </summary>
    [Collection("LocalAppData")]
    public class PublishTests : LocalAppData
    {
        public PublishTests()
        {
            // Touching TestHost runs its static constructor, which calls HostExecute.Initialize
            // only once per process; a second Initialize throws.
            TestHost.Ensure();
        }

        // A document with one category holding a wall type and a wall that carries a comment.
        internal static Mock<IDocument> CreateDocument()
        {
            // In Mock.Of each equality in the expression sets up the value that member returns.
            var comment = Mock.Of<IParameter>(p => p.Name == "Comments" && p.Value == (object)"north" && p.Type == ParameterType.String);
            // The type object has Id 1 and the wall points at it through TypeId 1, so the two are
            // linked as instance and type.
            var type = Mock.Of<IObject>(o => o.Id == 1 && o.IsType && o.Parameters == new IParameter[0]);
            var wall = Mock.Of<IObject>(o => o.Id == 2 && o.TypeId == 1 && o.Parameters == new[] { comment });
            // GetObjectCount answers 2 for either flag value, counting the wall and its type.
            var walls = Mock.Of<ICategory>(c => c.Id == -2000011 && c.Name == "Walls" && c.Objects == new[] { wall, type }
                && c.Attachments == new IAttachmentInfo[0] && c.GetObjectCount(It.IsAny<bool>()) == 2);
            var document = new Mock<IDocument>();
            // SetupProperty makes Configuration keep whatever the publish code assigns, so a later
            // read returns it.
            document.SetupProperty(d => d.Configuration);
            document.SetupGet(d => d.Categories).Returns(new[] { walls });
            document.SetupGet(d => d.Name).Returns("Tower");
            document.SetupGet(d => d.FileName).Returns("Tower.rvt");
            document.SetupGet(d => d.FilePath).Returns(@"C:\models\Tower.rvt");
            return document;
        }

        [Fact]
        public void ModelPublish_MapsTheDocumentAndUploadsIt_RetryingACategoryWhenTheConnectionDrops()
        {
            var document = CreateDocument();
            // Records every upload call with the sequence number it was given, in call order.
            var uploads = new List<(CategoryDto Category, int Sequence)>();
            var firstAttempt = new ManualResetEventSlim();
            var service = new Mock<IPublishRestfulService>();
            // Chunk size the publisher asks for before splitting categories into uploads.
            service.Setup(s => s.GetCategoryChunkSize()).ReturnsAsync(256L);
            service.Setup(s => s.UploadModel(It.IsAny<ModelVersion>())).Returns(Guid.NewGuid());
            service.Setup(s => s.UploadCategoryAsync(It.IsAny<CategoryDto>(), It.IsAny<int>(), It.IsAny<int>()))
                .Returns((CategoryDto dto, int versionId, int sequence) =>
                {
                    uploads.Add((dto, sequence));
                    // Every call after the first succeeds at once.
                    if (uploads.Count > 1) return Task.FromResult(true);
                    // The first call raises CannotConnect; if a handler marks the args Handled,
                    // the call returns false, which is what prompts the retry.
                    var args = new ConnectionEventArgs { URL = "https://api-acme.example.com" };
                    service.Raise(s => s.CannotConnect += null, args);
                    // Releases the EndTransaction callback, which waits for this signal.
                    firstAttempt.Set();
                    return Task.FromResult(!args.Handled);
                });
            service.Setup(s => s.CompleteModelProcessingAsync(It.IsAny<ModelVersion>())).ReturnsAsync(true);
            // Only once the first attempt has failed does the file's transaction end and the
            // transport complete, so the retry is queued while the transport still accepts it.
            document.Setup(d => d.EndTransaction(true)).Callback(() => firstAttempt.Wait(TimeSpan.FromSeconds(30)));

            var client = new TestClient(service);
            // RevisionName becomes the version name that UploadModel receives, checked below as
            // v1.
            var publish = new PublishModel("Test Publisher", new[] { document.Object }, client, false) { RevisionName = "v1" };
            var connection = new ConnectionInfo { Guid = Guid.NewGuid(), Server = "https://acme.example.com", Email = "ann@acme.example" };
            publish.Connection.SelectedConnection = connection;
            publish.Connection.PublisherConfiguration = new PublisherConfiguration();
            publish.SelectedAssembleProject = new Project { ProjectId = 7 };
            // The document's only association gets server model 42 in project 7, which is the
            // ModelId checked on UploadModel.
            publish.ModelAssociations.Single().AssembleModel = new Model { Id = 42, ProjectId = 7, ModelName = "Tower" };
            // With a single association the grouping by server model yields exactly one group.
            var viewModel = new ModelPublishViewModel(publish.ModelAssociations.GroupBy(a => a.AssembleModel).Single(), new EventAggregator());

            viewModel.Initialize(publish, CancellationToken.None);
            // Initialize must come first; Process then runs the whole publish and the assertions
            // below read its outcome.
            viewModel.Process(publish, new PerformanceTimer("publish"), new CancellationTokenSource());

            Assert.Equal(ProcessStatus.Success, viewModel.ProcessStatus);
            // There is only one category, so two uploads mean the failed attempt plus its retry,
            // which carries the next sequence number, 2.
            Assert.Equal(new[] { 1, 2 }, uploads.Select(u => u.Sequence));
            var category = uploads.Last().Category;
            Assert.Equal("Walls", category.Name.Name);
            // Both the wall (id 2) and its type (id 1) are mapped into the category's objects.
            Assert.Equal(new long[] { 1, 2 }, category.Objects.Keys.OrderBy(k => k));
            Assert.Equal("north", category.Objects[2].ParameterDtos["Comments"].Value);
            service.Verify(s => s.UploadModel(It.Is<ModelVersion>(v => v.ModelId == 42 && v.ModelVersionName == "v1")), Times.Once);
            // Each of these runs only once even though a category upload was repeated.
            service.Verify(s => s.CompleteModelProcessingAsync(It.IsAny<ModelVersion>()), Times.Once);
            // The model chosen for the file is remembered for the next publish.
            Assert.Equal(42, publish.GetAssembleModelId(document.Object));
        }

        [Fact]
        public void ModelPublish_AFileThatFailsDoesNotFailTheFileAfterIt()
        {
            // Both documents come from the same factory, so each has the same wall and type; only
            // the names and paths differ.
            var tower = CreateDocument();
            var annex = CreateDocument();
            annex.SetupGet(d => d.Name).Returns("Annex");
            annex.SetupGet(d => d.FileName).Returns("Annex.rvt");
            annex.SetupGet(d => d.FilePath).Returns(@"C:\models\Annex.rvt");
            var service = new Mock<IPublishRestfulService>();
            service.Setup(s => s.GetCategoryChunkSize()).ReturnsAsync(256L);
            // The first UploadModel call throws and the second returns a guid, so whichever file
            // publishes first fails.
            service.SetupSequence(s => s.UploadModel(It.IsAny<ModelVersion>()))
                .Throws(new InvalidOperationException("upload refused")).Returns(Guid.NewGuid());
            service.Setup(s => s.UploadCategoryAsync(It.IsAny<CategoryDto>(), It.IsAny<int>(), It.IsAny<int>())).ReturnsAsync(true);
            service.Setup(s => s.CompleteModelProcessingAsync(It.IsAny<ModelVersion>())).ReturnsAsync(true);

            var publish = new PublishModel("Test Publisher", new[] { tower.Object, annex.Object }, new TestClient(service), false) { RevisionName = "v1" };
            publish.Connection.SelectedConnection = new ConnectionInfo { Guid = Guid.NewGuid(), Server = "https://acme.example.com", Email = "ann@acme.example" };
            publish.Connection.PublisherConfiguration = new PublisherConfiguration();
            publish.SelectedAssembleProject = new Project { ProjectId = 7 };
            var model = new Model { Id = 42, ProjectId = 7, ModelName = "Tower" };
            // Pointing both files at one server model makes the grouping below produce a single
            // group that holds both.
            foreach (var association in publish.ModelAssociations) association.AssembleModel = model;
            var viewModel = new ModelPublishViewModel(publish.ModelAssociations.GroupBy(a => a.AssembleModel).Single(), new EventAggregator());

            viewModel.Initialize(publish, CancellationToken.None);
            // Process must carry on to the second file after the first one's upload throws.
            viewModel.Process(publish, new PerformanceTimer("publish"), new CancellationTokenSource());

            // Files go by name: the upload of Annex, the first, fails; Tower after it is still published.
            Assert.Equal(2, viewModel.PublishedObjectsCount);
        }
    }
}
