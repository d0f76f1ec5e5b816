/*
 * Publishes source documents to the Assemble service through an IPublishService. It finds or
 * creates the project and the model, uploads a new model version, then sends each document's
 * objects as per-category DTOs and finally asks the service to finish processing. Every public
 * constructor passes through the protected one, which installs the service and may build the
 * shared AutoMapper mapper; the credential constructors also set authorization. The blocking
 * lookups are wrapped with ThreadExtensions.RunAsThread to give Task-based versions. The steps
 * must run project, then model, then publish, since each needs the previous result;
 * PublishToAssemble chains them for callers that block.
 */
using Assemble.Api.Auth;
using Assemble.Common.Extensions;
using Assemble.Public.Data.Geometry;
using Assemble.Public.Data.Projects;
using Assemble.Public.Publish;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using AutoMapper;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Api.Publish
{
    public class AssemblePublishingClient : IAssemblePublishingClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string IdentityPropertyGroup = "Identity Data";


        /// <summary>
        /// Just so data only gets setup a single time during the life of the app.
        /// </summary>
        public static bool AutoMapperInitialized { get; set; }

        /// <summary>
        /// Static and internal, so every client instance shares whichever mapper was built last.
        /// </summary>
        internal static IMapper Mapper { get; private set; }

        /// <summary>
        /// Do not call this version of the constructor, but rather pass an instance of IPublishService
        /// For testing or other purposes
        /// </summary>
        /// <param name="publishService"></param>
        protected AssemblePublishingClient(IPublishService publishService)
        {
            // While the flag is false, each new client rebuilds Mapper from
            // PublisherDomainMappingProfile and replaces the shared instance.
            if (!AutoMapperInitialized)
            {
                Mapper = new MapperConfiguration(cfg => cfg.AddProfile<PublisherDomainMappingProfile>()).CreateMapper();
            }

            PublishService = publishService;
        }

        /// <summary>
        /// Use this version for production. it will use the production url
        /// </summary>
        public AssemblePublishingClient()
            : this(new DtoPublishService())
        { }

        /// <summary>
        /// Publisher constructor for testing, will use the urls you pass in
        /// </summary>
        public AssemblePublishingClient(Uri siteUrl, Uri serviceUrl)
            : this(new DtoPublishService(siteUrl, serviceUrl))
        { }

        public AssemblePublishingClient(Uri siteUrl)
            : this(new DtoPublishService(siteUrl))
        { }

        /// <summary>
        /// The publishers' constructor: the host the add-in runs in and the add-in's file version.
        /// </summary>
        public AssemblePublishingClient(Common.Publisher.AddInHostInfo hostInfo, string version)
            : this(new DtoPublishService())
        {
            // Only this constructor sets HostInfo and Version; the other constructors leave them
            // null.
            HostInfo = hostInfo;
            Version = version;
        }

        public Common.Publisher.AddInHostInfo HostInfo { get; private set; }

        public string Version { get; private set; }

        /// <summary>
        /// This is null when PublishService does not also implement IPublishRestfulService.
        /// GetIsAtOrOverLicenseAsync and GetViewsForModelAsync both call through it.
        /// </summary>
        public IPublishRestfulService PublishRestfulService => PublishService as IPublishRestfulService;

        /// <summary>
        /// Initializes the client with credential for Authorization
        /// </summary>
        /// <param name="credential"></param>
        public AssemblePublishingClient(UserCredential credential)
            : this(new DtoPublishService(credential))
        {
            // The service already received the credential in its constructor; this call also
            // creates the Assemble client.
            SetAuthorization(credential);
        }

        public AssemblePublishingClient(UserCredential credential, string serviceUrl)
            : this(new DtoPublishService(credential, serviceUrl))
        {
            this.SetAuthorization(credential);
        }

        public IPublishService PublishService { get; private set; }

        public bool IsValidUrl(Uri publishUrl)
        {
            return PublishService.IsValidUrl(publishUrl);
        }

        /// <summary>
        /// Calling this again switches users: the service gets the new credential and Assemble is
        /// replaced. Until some call reaches here, Assemble is null.
        /// </summary>
        public void SetAuthorization(UserCredential userCredential)
        {
            this.PublishService.SetAuthorization(userCredential);
            this.Assemble = new AssembleClient(userCredential);
        }

        public AssembleClient Assemble { get; private set; }

        public async Task<UserCredential> AuthorizeAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await PublishService.AuthorizeAsync(email, password, cancellationToken);
        }

        #region Project and Model Methods

        /// <summary>
        /// RunAsThread wraps the blocking lookup-or-create so that callers get a Task.
        /// </summary>
        public async Task<IAssembleProject> GetOrCreateProjectAsync(string projectName)
        {
            return await ThreadExtensions.RunAsThread(() => this.GetOrCreateProject(projectName));
        }

        public async Task<IAssembleProject> GetOrCreateProjectAsync(string projectName, string projectJobCode, string projectDescription)
        {
            return await ThreadExtensions.RunAsThread(() => this.GetOrCreateProject(projectName, projectJobCode, projectDescription));
        }

        public Task<bool> GetIsAtOrOverLicenseAsync()
        {
            return ThreadExtensions.RunAsThread(() => PublishRestfulService.GetIsAtOrOverLicense());
        }

        public Task<IEnumerable<ModelView>> GetViewsForModelAsync(int modelId)
        {
            return ThreadExtensions.RunAsThread(() => PublishRestfulService.GetViewsForModel(modelId));
        }

        /// <summary>
        /// Matches an exact, case-sensitive name among active projects only. If none matches, it
        /// creates a project and throws when the service returns no id, so it never returns null.
        /// </summary>
        private IAssembleProject GetOrCreateProject(string projectName, string projectJobCode = null, string projectDescription = null)
        {
            var project = PublishService.GetActiveProjects().FirstOrDefault(x => x.ProjectName == projectName);
            if (project == null)
            {
                project = new Project
                {
                    ProjectName = projectName,
                    JobCode = projectJobCode,
                    Description = projectDescription,
                };

                var result = PublishService.CreateNewProject(project);

                if (result.HasValue)
                {
                    project.Id = result.Value;
                }
                else
                {
                    throw new Exception("Unable to create project " + projectName);
                }
            }

            return new AssembleApiProject(project);
        }

        public async Task<IAssembleModel> GetOrCreateModelAsync(IAssembleProject project, string modelName,
            Datasource modelDatasource, bool includeCloudModels = false)
        {
            return await ThreadExtensions.RunAsThread(() => this.GetOrCreateModel(project, modelName, modelDatasource, includeCloudModels));
        }

        /// <summary>
        /// Looks for a model with this exact name and datasource. includeCloudModels widens the
        /// search from GetModelsForProject to GetAllModelsForProject.
        /// </summary>
        private IAssembleModel GetOrCreateModel(IAssembleProject project, string modelName,
            Datasource modelDatasource, bool includeCloudModels = false)
        {
            IEnumerable<Model> findModel;
            if (includeCloudModels)
            {
                findModel = PublishService.GetAllModelsForProject(project.Id)
                    .Where(m => m.Datasource == modelDatasource.ToString())
                    .OrderBy(m => m.ModelName);
            }
            else
            {
                findModel = PublishService.GetModelsForProject(project.Id)
                    .Where(m => m.Datasource == modelDatasource.ToString())
                    .OrderBy(m => m.ModelName);
            }

            // OrderBy is stable, so when names repeat, the first such model the service listed is
            // used.
            var model = findModel.FirstOrDefault(x => x.ModelName == modelName);

            if (model == null)
            {
                // The new model is stamped with the current UTC time and the service's user email.
                model = new Model
                {
                    ModelName = modelName,
                    Datasource = modelDatasource.ToString(),
                    CreatedDate = DateTime.UtcNow,
                    CreatedBy = PublishService.UserEmail,
                    ProjectId = project.Id,
                    ProjectName = project.Name 
                };

                var result = PublishService.CreateNewModel(model);

                if (result.HasValue)
                {
                    // An id of 0 is treated as created but unnumbered, so the model is looked up
                    // again by name. That second search uses only GetModelsForProject, even when
                    // includeCloudModels is true.
                    if (result.Value == 0)
                    {
                        //the web service was updated but the API was not, so just find the model
                        findModel = PublishService.GetModelsForProject(project.Id)
                            .Where(m => m.Datasource == modelDatasource.ToString())
                            .OrderBy(m => m.ModelName);
                        model = findModel.FirstOrDefault(x => x.ModelName == modelName);

                        if (model == null)
                        {
                            throw new Exception("Unable to create model " + modelName);
                        }
                    }
                    else
                    {
                        // Both Id and ModelId receive the new id.
                        model.Id = result.Value;
                        model.ModelId = result.Value;
                    }
                }
                else
                {
                    throw new Exception("Unable to create model " + modelName);
                }
            }

            return new AssembleApiModel(model);
        }

        /// <summary>
        /// Each call runs the version query for the model's Id through RunAsThread.
        /// </summary>
        public async Task<IEnumerable<ModelVersion>> GetVersions(IAssembleModel model)
        {
            return await ThreadExtensions.RunAsThread(() => PublishService.GetVersionsForModel(model.Id));
        }

        #endregion Project and Model Methods

        #region IAssemblePublishingClient Implementation

        /// <summary>
        /// Exceptions raised while publishing are not rethrown. Cancellation reports Canceled and
        /// returns false; any other failure reports Failed and returns false. It returns true only
        /// when finalization succeeds.
        /// </summary>
        public async Task<bool> PublishToAssembleAsync(IAssembleModel model, PublishVersion publishVersion,
            IProgress<PublishProgress> progress = null, CancellationToken cancel = default(CancellationToken))
        {
            var publishProgress = new PublishProgress();

            try
            {
                // Initialize progress
                if (progress != null)
                {
                    // The sum of the per-document estimates; it is computed only when a progress
                    // listener exists, since it walks every object.
                    publishProgress.Maximum = publishVersion.SourceDocuments.Sum(GetEstimatedObjectCount);
                }
                // Start
                progress?.Report(publishProgress.Start());

                progress?.Report(publishProgress.CreateModelVersion(model.Name));
                // The DTO carries a fresh Guid; UploadModel then returns the guid that each
                // uploaded category must be stamped with.
                var mvDto = CreateModelVersionDto(model, publishVersion);

                var modelVersionGuid = PublishService.UploadModel(mvDto);

                foreach (var sourceDocument in publishVersion.SourceDocuments)
                {
                    // Handle cancellation (throws if canceled)
                    cancel.ThrowIfCancellationRequested();

                    // New document
                    progress?.Report(publishProgress.NewDocument(sourceDocument.Name));

                    // Numbering restarts at 0 for every document; categoryNum++ passes the current
                    // value and then increments.
                    var categoryNum = 0;
                    // GetCategories is an iterator, so each category is built only when this loop
                    // asks for it, after the previous upload has finished. Building and uploading
                    // alternate, and cancellation raised inside the iterator surfaces here.
                    foreach (var category in GetCategories(sourceDocument, cancel, publishProgress, progress))
                    {
                        // Handle cancellation (throws if canceled)
                        cancel.ThrowIfCancellationRequested();

                        // Stamping each category with the guid from UploadModel ties it to this
                        // model version.
                        category.ModelVersionGuid = modelVersionGuid;

                        Logger.Info($"Uploading Category, '{category.Name}' for model version with guid '{modelVersionGuid}'");
                        await PublishService.UploadCategoryAsync(category, categoryNum++);
                    }
                }

                // Reached only after every document's categories have been uploaded.
                return await FinalizePublishAsync(mvDto, publishProgress, progress);
            }
            catch (OperationCanceledException)
            {
                // ThrowIfCancellationRequested, whether here or inside GetCategories, ends up in
                // this handler.
                progress?.Report(publishProgress.Canceled());
                return false;
            }
            catch (Exception ex)
            {
                progress?.Report(publishProgress.Failed(ex));
                return false;
            }
        }

        /// <summary>
        /// Catches its own errors so that the caller's progress receives one final Success or
        /// Failed report.
        /// </summary>
        private async Task<bool> FinalizePublishAsync(ModelVersionDto modelVersion, PublishProgress publishProgress,
            IProgress<PublishProgress> progress = null)
        {
            try
            {
                progress?.Report(publishProgress.Finalizing());

                var complete = await PublishService.CompleteModelProcessingAsync(modelVersion);

                // A false result from the service is reported as a failure with its own message.
                progress?.Report(complete ? publishProgress.Success() : publishProgress.Failed(new Exception("Error during finalization")));

                return complete;
            }
            catch (Exception ex)
            {
                progress?.Report(publishProgress.Failed(ex));

                return false;
            }
        }

        /// <summary>
        /// Every call creates a new Guid and timestamp, so two calls for the same model describe
        /// different versions.
        /// </summary>
        public ModelVersionDto CreateModelVersionDto(IAssembleModel model, PublishVersion publishVersion)
        {
            return new ModelVersionDto
            {
                Guid = Guid.NewGuid(),
                IsMerged = false,
                Name = publishVersion.Name,
                Comments = publishVersion.Comments,
                CreatedDate = DateTime.UtcNow,
                CreatedBy = PublishService.UserEmail,
                Version = "4.21.0",
                ParentModelId = model.Id,
                Source = "Console Client"
            };
        }

        /// <summary>
        /// Copies the fields of a newly built DTO into a ModelVersion, so its Guid is freshly
        /// generated on each call.
        /// </summary>
        public ModelVersion CreateModelVersion(IAssembleModel model, PublishVersion publishVersion)
        {
            var dto = CreateModelVersionDto(model, publishVersion);
            return new ModelVersion { Guid = dto.Guid, IsMerged = dto.IsMerged, ModelVersionName = dto.Name, Comments = dto.Comments, CreatedDate = dto.CreatedDate,
                CreatedBy = dto.CreatedBy, ModelId = dto.ParentModelId, Source = dto.Source };
        }

        /// <summary>
        /// A blocking wrapper that chains the project, model and publish steps, searching non-cloud
        /// models only. Wait(cancel) throws OperationCanceledException if cancel fires while
        /// waiting. A failed project or model step surfaces from Wait as an AggregateException,
        /// while the publish step reports its failures through the bool it returns.
        /// </summary>
        public bool PublishToAssemble(string projectName, string modelName, PublishVersion version,
            Datasource modelDatasource, IProgress<PublishProgress> progress = null, CancellationToken cancel = default(CancellationToken))
        {
            var projectOp = GetOrCreateProjectAsync(projectName);
            projectOp.Wait(cancel);

            var modelOp = GetOrCreateModelAsync(projectOp.Result, modelName, modelDatasource);
            modelOp.Wait(cancel);

            var publishOp = PublishToAssembleAsync(modelOp.Result, version, progress, cancel);
            publishOp.Wait(cancel);

            return publishOp.Result;
        }

        #endregion IAssemblePublishingClient Implementation

        // Utility methods

        #region protected utility methods

        private static int GetEstimatedObjectCount(ISourceDocument sourceDocument)
        {
            // Estimates the progress steps for each category as its object count plus the number
            // of distinct non-null type names. This roughly follows GetCategories, which reports
            // one step per object and one per newly seen type. Example: a category with three
            // objects, two of type A and one of type B, counts 3 + 2 = 5.
            var evaluatedCount = 0;

            foreach (var typeGroup in from obj in sourceDocument.Objects group obj by obj.CategoryName)
            {
                // Estimated count for non-types is #objects
                var objectCount = typeGroup.Count();

                // Estimated count for types is #elemTypes
                var typeCount = (from obj in typeGroup where obj.Type != null select obj.Type.Name).Distinct().Count();

                evaluatedCount += objectCount + typeCount;
            }

            return evaluatedCount;
        }

        /// <summary>
        /// Each read of NextId decrements first, so reads yield long.MaxValue - 1, then
        /// long.MaxValue - 2, and so on; merely reading the property uses up an id.
        /// </summary>
        private class IdGenerator
        {
            public long NextId => --_currentId;
            private long _currentId = long.MaxValue;
        }

        /// <summary>
        /// Lazily yields the document's categories and yields nothing when Objects is null. One
        /// IdGenerator serves the whole document, so synthetic type ids stay distinct across its
        /// categories. Progress steps are reported as each object is processed.
        /// </summary>
        private static IEnumerable<CategoryDto> GetCategories(ISourceDocument sourceDocument, CancellationToken cancel, PublishProgress publishProgress, IProgress<PublishProgress> progress = null)
        {
            if (sourceDocument.Objects == null) yield break;

            Logger.Info($"GetCategories: Cnt={sourceDocument.Objects.Count()}");

            // Any attachments come first, in one extra category named "Sheets Views" that carries
            // only their data.
            if (sourceDocument.Attachments != null && sourceDocument.Attachments.Any())
                yield return new CategoryDto
                {
                    Name = new ApplicationCategory("Sheets Views"),
                    Attachments = new List<AttachmentDto>(sourceDocument.Attachments.Select(sa => new AttachmentDto
                    {
                        Data = sa.Data
                    }))
                };

            var typeIds = new IdGenerator();

            var propertyMapper = new PropertyMapper();

            // GroupBy keeps categories in the order in which their first object appears.
            foreach (var group in from obj in sourceDocument.Objects group obj by obj.CategoryName)
            {
                // Get category name from the source document grouping
                var catName = group.Key;

                // New category
                progress?.Report(publishProgress.NewCategory(catName));

                // Get the objects from the source document grouping
                var objects = new Dictionary<long, ObjectDto>();
                var geometryDefinitions = new List<GeometryDefinition>();

                // Made anew for each category, so a category sends only the definitions its own
                // objects use, each with only its own instances.
                var geomDefMap = new Dictionary<long, GeometryDefinition>();

                foreach (var obj in group)
                {
                    // Handle cancellation (throws if canceled)
                    cancel.ThrowIfCancellationRequested();

                    // Objects without a type are sent on their own, with no type entry.
                    if (obj.Type != null)
                    {
                        // Must run before the ContainsKey check because it may replace a
                        // non-positive Id, and that Id becomes the key. The new Id is written onto
                        // the type object itself, so later objects sharing the same instance reuse
                        // it.
                        var isNullType = SetTypeIdForNullType(obj.Type, objects, typeIds);

                        // Only add the first time
                        if (!objects.ContainsKey(obj.Type.Id))
                        {
                            // The type entry is keyed by the type's Id and counts as one progress
                            // step, in line with the type term in GetEstimatedObjectCount.
                            objects[obj.Type.Id] = new ObjectDto
                            {
                                IsType = true,
                                IsNullType = isNullType,
                                ParameterDtos = propertyMapper.GetParameters(sourceDocument, obj.Type)
                            };

                            // New Object
                            progress?.Report(publishProgress.NewObject());
                        }
                    }

                    // Always add parameters
                    objects[obj.Id] = new ObjectDto
                    {
                        IsType = false,
                        ParameterDtos = propertyMapper.GetParameters(sourceDocument, obj)
                    };

                    // New Object
                    progress?.Report(publishProgress.NewObject());

                    // Handle geometry
                    if (obj.GeometryId != 0 && sourceDocument.Geometries.TryGetValue(obj.GeometryId, out var mesh))
                    {
                        // A GeometryId of 0, or one missing from Geometries, sends the object
                        // without geometry. Otherwise a definition is made the first time an id
                        // appears in this category, and later objects with that id add instances
                        // to it.
                        if (!geomDefMap.TryGetValue(obj.GeometryId, out var gd))
                        {
                            gd = new GeometryDefinition
                            {
                                Renderables = new List<Renderable> { mesh }
                            };
                        }

                        // Each instance records the document id, the object id and the object's
                        // own transform, so one mesh can be placed many times.
                        gd.Instances.Add(new GeometryInstance
                        {
                            SourceDocumentId = sourceDocument.Id,
                            SourceId = obj.Id,
                            Transform = obj.Transform
                        });

                        // Needed to store a newly created definition; for an existing one it
                        // writes back the same reference.
                        geomDefMap[obj.GeometryId] = gd;
                    }
                }

                // Holds the definitions used by this category's objects.
                foreach (var geomDef in geomDefMap.Values) geometryDefinitions.Add(geomDef);

                // Each object category carries an empty attachment list along with its own objects
                // and geometry definitions.
                yield return new CategoryDto
                {
                    Name = new ApplicationCategory(catName),
                    Attachments = new List<AttachmentDto>(),
                    Objects = objects,
                    Geometry = geometryDefinitions
                };
            }
        }

        /// <summary>
        /// A type whose Id is 0 or less counts as a null type. It takes the TypeId() of an earlier
        /// null-type entry with the same TypeName(), otherwise a new id from typeIds. Only this
        /// category's objects dictionary is searched, so same-named null types in different
        /// categories get separate ids.
        /// </summary>
        private static bool SetTypeIdForNullType(IAssembleType assembleType, Dictionary<long, ObjectDto> objects, IdGenerator typeIds)
        {
            var isNullType = assembleType.Id <= 0;

            if (isNullType)
            {
                // Was a Null Type instance already created, if so use that type id
                var foundNullTypeInstance =
                    objects.Values.FirstOrDefault(objDto => objDto.IsNullType && objDto.TypeName() == assembleType.Name);
                assembleType.Id = foundNullTypeInstance?.TypeId() ?? typeIds.NextId;
            }

            return isNullType;
        }

        /// <summary>
        /// Builds a name-keyed map, so a later property with a repeated name replaces the earlier
        /// one; null input yields an empty map. The numeric PropertyType value is cast directly to
        /// ParameterType, and the unit's enum name is passed through SplitCamelCase.
        /// </summary>
        private static Dictionary<string, ParameterDto> GetParameters(IEnumerable<IAssembleProperty> properties)
        {
            var dict = new Dictionary<string, ParameterDto>();

            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    dict[prop.Name] = new ParameterDto
                    {
                        Name = prop.Name,
                        Value = prop.Value,
                        Type = (Domain.Interfaces.ParameterType)prop.Type,
                        UnitType = prop.Unit.ToString().SplitCamelCase(),
                        SourceParameterGroup = prop.Group
                    };
                }
            }

            return dict;
        }

        #endregion protected utility methods
    }
}
