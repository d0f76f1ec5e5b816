/*
 * Tests drive the publishing client and its service locators against an in-memory IPublishService.
 * The fake records, in order, each project and model the client creates, each URL it checks and
 * the completion call, and keeps the uploaded version and categories for inspection. Each publish
 * test builds an AssembleDocument of objects, types, properties and meshes, runs PublishToAssemble
 * once, and compares what reached the fake with the expected calls and payloads. The locator test
 * compares the list of checked URLs with the candidates that should be tried before one is
 * accepted. Every test builds its own fake, so recorded calls never carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Auth;
using Assemble.Api.Publish;
using Datasource = Assemble.Public.Data.Projects.Datasource;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Publish;
using Xunit;
using Model = Assemble.Public.Data.Projects.Model;
using ModelVersion = Assemble.Public.Data.Projects.ModelVersion;
using Project = Assemble.Public.Data.Projects.Project;

namespace Assemble.Desktop.Tests.Client
{
    /// <summary>
    /// Holds only self-contained facts; nothing is shared between tests.
    /// </summary>
    public class PublishingClientTests
    {
        /// <summary>The server side of the publish calls, recording what the client sends.</summary>
        private class FakePublishService : IPublishService
        {
            /// <summary>
            /// Project creations, model creations, checked URLs and completions land in this one
            /// list, so a single assertion checks both which calls happened and their order.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Categories in upload order; the tests sort or search them by name, so the order
            /// itself is never asserted.
            /// </summary>
            public readonly List<CategoryDto> Categories = new List<CategoryDto>();
            /// <summary>
            /// Decides what IsValidUrl accepts; the default rejects every URL, so a locator given a
            /// default fake has to try every candidate.
            /// </summary>
            public Func<Uri, bool> Accepts = _ => false;
            /// <summary>
            /// The last version passed to UploadModel, kept so tests can check its parent model,
            /// creator and Guid.
            /// </summary>
            public ModelVersionDto Version;

            /// <summary>
            /// Handlers are accepted and dropped, because no test raises these events.
            /// </summary>
            public event EventHandler<ConnectionEventArgs> Unauthenticated { add { } remove { } }
            public event EventHandler<ConnectionEventArgs> CannotConnect { add { } remove { } }
            public event EventHandler<ConnectionEventArgs> ServiceVersionMismatch { add { } remove { } }
            public string URL { get; set; }
            /// <summary>
            /// Fixed user value that the first test expects to find as the version's CreatedBy.
            /// </summary>
            public string UserEmail => "me@company.example";
            /// <summary>
            /// Members that throw lie outside what these tests exercise, so a test that reached one
            /// would fail.
            /// </summary>
            public bool LocatePublishService(string siteName) => throw new NotSupportedException();
            /// <summary>
            /// The URL is logged before Accepts is asked, so rejected candidates also appear in
            /// Calls.
            /// </summary>
            public bool IsValidUrl(Uri url) { Calls.Add(url.ToString()); return Accepts(url); }
            public string GetIceLogonUrl() => throw new NotSupportedException();
            public string GetWebApplicationUrl() => throw new NotSupportedException();
            public void SetAuthorization(UserCredential userCredential) { }
            public void SetCredentials(string email, string bearertoken) { }
            public Task<UserCredential> AuthorizeAsync(string email, string password, CancellationToken cancellationToken = default) => throw new NotSupportedException();
            public bool Connect() => true;
            public VersionCheck CheckVersion() => throw new NotSupportedException();
            public PublisherConfiguration GetConfiguration() => throw new NotSupportedException();
            /// <summary>
            /// The only existing project has another name, and the first test expects a project
            /// named Tower to be created; the fake hands back id 7.
            /// </summary>
            public IEnumerable<Project> GetActiveProjects() => new[] { new Project { Id = 3, ProjectName = "Other" } };
            public int? CreateNewProject(Project project) { Calls.Add("project " + project.ProjectName); return 7; }
            /// <summary>
            /// The only existing model named Arch has a different datasource from the one
            /// published, and the first test still expects a new model to be created; the fake
            /// hands back id 9.
            /// </summary>
            public IEnumerable<Model> GetModelsForProject(int projectId) => new[] { new Model { Id = 4, ModelName = "Arch", Datasource = "AutoCad" } };
            public IEnumerable<Model> GetAllModelsForProject(int projectId) => throw new NotSupportedException();
            public int? CreateNewModel(Model model) { Calls.Add($"model {model.ModelName} {model.Datasource} in {model.ProjectId}"); return 9; }
            public IEnumerable<ModelVersion> GetVersionsForModel(int modelId) => throw new NotSupportedException();
            /// <summary>
            /// Returns the version's own Guid, which the first test then expects on every uploaded
            /// category.
            /// </summary>
            public Guid UploadModel(ModelVersionDto modelVersion) { Version = modelVersion; return modelVersion.Guid; }
            /// <summary>
            /// Always reports success.
            /// </summary>
            public Task<bool> UploadCategoryAsync(CategoryDto category, int categorySequenceNum) { Categories.Add(category); return Task.FromResult(true); }
            public Task<bool> CompleteModelProcessingAsync(ModelVersionDto modelVersion) { Calls.Add("complete " + modelVersion.Name); return Task.FromResult(true); }
        }

        /// <summary>
        /// Subclass whose only job is to pass the fake service to the base constructor.
        /// </summary>
        private class TestClient : AssemblePublishingClient
        {
            public TestClient(IPublishService service) : base(service) { }
        }

        /// <summary>
        /// Checks the whole publish path: project and model creation, the version upload, one
        /// upload per category, and completion.
        /// </summary>
        [Fact]
        public void PublishToAssemble_CreatesProjectModelAndVersionAndUploadsEachCategory()
        {
            var service = new FakePublishService();
            var document = new AssembleDocument { Name = "Tower.rvt" };
            // Only the wall has a type, carrying a Width in feet, so only the Walls category
            // should hold a type object.
            var type = new AssembleType { Id = 20, Name = "Basic Wall", Properties = new[] { new AssembleProperty("Width", 0.5, AssembleUnit.Foot) } };
            document.AddObject(new AssembleObject { Id = 1, Name = "Wall 1", CategoryName = "Walls", Type = type, Properties = new[] { new AssembleProperty("Mark", "W1") } });
            document.AddObject(new AssembleObject { Id = 2, Name = "Door 1", CategoryName = "Doors", Properties = new[] { new AssembleProperty("Mark", "D1") } });

            var published = new TestClient(service).PublishToAssemble("Tower", "Arch", new PublishVersion { Name = "v1", SourceDocuments = new[] { document } }, Datasource.Revit);

            Assert.True(published);
            // Expected order: the project is created first (id 7), then the model inside it with
            // the chosen datasource (id 9), then completion once the uploads are done. No URL is
            // checked along the way.
            Assert.Equal(new[] { "project Tower", "model Arch Revit in 7", "complete v1" }, service.Calls);
            // The uploaded version must name the new model 9 as its parent and the fake's user as
            // its creator.
            Assert.Equal((9, "me@company.example"), (service.Version.ParentModelId, service.Version.CreatedBy));
            // Names are sorted before the comparison, so either upload order passes.
            Assert.Equal(new[] { "Doors", "Walls" }, service.Categories.Select(c => c.Name.Name).OrderBy(n => n));
            Assert.All(service.Categories, c => Assert.Equal(service.Version.Guid, c.ModelVersionGuid));
            var wall = service.Categories.Single(c => c.Name.Name == "Walls").Objects;
            // Objects are keyed by source id, so wall[1] is the object with Id 1, and its Mark
            // property still reads W1.
            Assert.Equal("W1", wall[1].ParameterDtos.Values.Single(p => p.Name == "Mark").Value);
            // The type becomes an object of its own flagged IsType, with its unit sent as the name
            // Foot.
            Assert.Contains(wall.Values, o => o.IsType && o.ParameterDtos.Values.Any(p => p.Name == "Width" && p.UnitType == "Foot"));
        }

        /// <summary>
        /// Both doors get separate AssembleType instances that share Id 0 and the name Generic.
        /// </summary>
        [Fact]
        public void PublishToAssemble_MergesNullTypesOfOneNameIntoOneTypeObject()
        {
            var service = new FakePublishService();
            var document = new AssembleDocument { Name = "Tower.rvt" };
            var none = new AssembleProperty[0];
            document.AddObject(new AssembleObject { Id = 1, Name = "Door 1", CategoryName = "Doors", Type = new AssembleType { Id = 0, Name = "Generic", Properties = none }, Properties = none });
            document.AddObject(new AssembleObject { Id = 2, Name = "Door 2", CategoryName = "Doors", Type = new AssembleType { Id = 0, Name = "Generic", Properties = none }, Properties = none });

            new TestClient(service).PublishToAssemble("Tower", "Arch", new PublishVersion { Name = "v1", SourceDocuments = new[] { document } }, Datasource.Revit);

            var doors = service.Categories.Single(c => c.Name.Name == "Doors").Objects;
            // Single requires exactly one type object in Doors, so two unmerged type objects would
            // fail here.
            var typeId = doors.Single(o => o.Value.IsType).Key;
            // Each door's TypeId parameter must hold the key of that one type object.
            Assert.All(new[] { doors[1], doors[2] }, o => Assert.Equal(typeId, o.ParameterDtos["TypeId"].Value));
        }

        [Fact]
        public void PublishToAssemble_SendsWithEachCategoryOnlyTheGeometryOfItsOwnObjects()
        {
            var service = new FakePublishService();
            var document = new AssembleDocument { Name = "Tower.rvt" };
            var none = new AssembleProperty[0];
            // AddObject with a mesh returns the mesh id. Door 1 reuses that id with an identity
            // transform, so one mesh is shared by objects of two categories.
            var meshId = document.AddObject(new AssembleObject { Id = 1, Name = "Wall 1", CategoryName = "Walls", Properties = none }, new Assemble.Public.Data.Geometry.Mesh());
            document.AddObject(new AssembleObject { Id = 2, Name = "Door 1", CategoryName = "Doors", Properties = none }, meshId, System.Numerics.Matrix4x4.Identity);
            document.AddObject(new AssembleObject { Id = 3, Name = "Door 2", CategoryName = "Doors", Properties = none }, new Assemble.Public.Data.Geometry.Mesh());

            new TestClient(service).PublishToAssemble("Tower", "Arch", new PublishVersion { Name = "v1", SourceDocuments = new[] { document } }, Datasource.Revit);

            // Walls must carry only instance 1, even though the shared mesh also has the instance
            // of door 2.
            Assert.Equal(new long[] { 1 }, service.Categories.Single(c => c.Name.Name == "Walls").Geometry.SelectMany(g => g.Instances).Select(i => i.SourceId));
            // Doors get instance 2 from the shared mesh and instance 3 from their own mesh.
            Assert.Equal(new long[] { 2, 3 }, service.Categories.Single(c => c.Name.Name == "Doors").Geometry.SelectMany(g => g.Instances).Select(i => i.SourceId));
        }

        [Fact]
        public void Locators_TryCandidatesInOrderAndStopAtTheFirstAccepted()
        {
            var service = new FakePublishService();
            // Every candidate is rejected, so GetApiUrl returns null after trying the bare site
            // name over https and then three derived api hosts, each over https before http.
            Assert.Null(new PublisherServiceLocator(service).GetApiUrl("mysite"));
            Assert.Equal(new[] { "https://mysite/", "https://api-mysite.fenmero.com/", "http://api-mysite.fenmero.com/", "https://api-mysite.stg.fensafen.com/",
                "http://api-mysite.stg.fensafen.com/", "https://api-mysite.fensafen.com/", "http://api-mysite.fensafen.com/" }, service.Calls);

            // Only port 3000 is accepted, so a full URL given as input is tried after two
            // localhost candidates, and the search stops there with nothing tried afterwards.
            service = new FakePublishService { Accepts = u => u.Port == 3000 };
            Assert.Equal("http://localhost:3000/", new PublisherServiceLocator(service).GetApiUrl("http://localhost:3000").ToString());
            Assert.Equal(new[] { "http://localhost:8735/", "https://localhost/", "http://localhost:3000/" }, service.Calls);

            // The WCF locator has a different candidate list; accepting its second entry ends the
            // search after two checks.
            var wcf = new FakePublishService { Accepts = u => u.Host == "api-mysite.trial.example" };
            Assert.Equal("https://api-mysite.trial.example/", new PublisherWcfServiceLocator(wcf).GetApiUrl("mysite").ToString());
            Assert.Equal(new[] { "https://mysite/", "https://api-mysite.trial.example/" }, wcf.Calls);
        }
    }
}
