/*
 * Publishes one Revit document as a new version of a model in a server project, using a
 * PublishModel that already holds a connection. Publish first resolves or creates the project and
 * then the model, builds a ModelVersion record, and runs the model processor while a
 * ServiceTransporter uploads in the background. One cancellation source ties the two together: an
 * upload error or a processing failure cancels it. The processor's category events become progress
 * and task text for the caller.
 */
using Assemble.Api.Projects;
using Assemble.Domain.Utility;
using Assemble.Dto;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Autodesk.Revit.DB;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Service;
using EventArgs = System.EventArgs;

namespace Assemble.Publisher.Revit.Services
{
    public class UnattendedRevitAdapter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<double> ProgressChanged;
        public event EventHandler<string> TaskChanged;

        private readonly PublishModel _model;
        private readonly PublisherConfiguration _publisherConfiguration;

        public bool ApplyVisibilityOverrides { get; set; }

        public UnattendedRevitAdapter(PublishModel model, PublisherConfiguration publisherConfiguration)
        {
            _model = model;
            _publisherConfiguration = publisherConfiguration;
        }

        /// <summary>
        /// Picks the first non-archived project whose name matches exactly, case-sensitive, and
        /// creates it when none exists. A failed creation throws out of Wait, wrapped in an
        /// AggregateException, and leaves Publish before any upload starts. Selecting the project
        /// before UpdateProjectModels is what makes AssembleProjectModels, which UseModel reads,
        /// refer to this project.
        /// </summary>
        private Project UseProject(ProjectInfo projectInfo)
        {
            Logger.Info("Getting projects");
            var projects = _model.GetAssembleProjects();
            Logger.Info($"There are {projects.Count()} defined, finding {projectInfo.Name}");
            var project = projects.FirstOrDefault(x => x.ProjectName == projectInfo.Name && !x.IsArchived);
            if (project == null)
            {
                Logger.Info("Did not find project " + projectInfo.Name + ", creating it");
                project = new Project{ ProjectName = projectInfo.Name };

                Task.Run(async () =>
                {
                    if (!await _model.AddAssembleProject(project))
                    {
                        throw new Exception("Unable to create " + projectInfo.Name + ", exiting...");
                    }
                }).Wait();
            }

            Logger.Info($"Updating project models, Project Id = {project.Id}");
            _model.SelectedAssembleProject = project;
            _model.UpdateProjectModels();
            return project;
        }

        /// <summary>
        /// Matches model names ignoring case; a newly added model takes its datasource from the
        /// document.
        /// </summary>
        private Model UseModel(ModelInfo modelInfo, IDocument document)
        {
            var model = _model.AssembleProjectModels.FirstOrDefault(pm => pm.ModelName.Equals(modelInfo.Name, StringComparison.InvariantCultureIgnoreCase));
            if (model == null)
            {
                Logger.Info("Adding new model " + modelInfo.Name);
                model = new Model {ModelName = modelInfo.Name, Datasource = document.Datasource.ToString()};
                _model.AddAssembleModel(model);
            }

            return model;
        }

        public void Publish(IDocument document, ProjectInfo projectInfo, ModelInfo modelInfo)
        {
            // Shared by the upload error callback, the processor and the final wait, so cancelling
            // it from either side stops the other.
            var cancellation = new CancellationTokenSource();

            var project = UseProject(projectInfo);
            var model = UseModel(modelInfo, document);

            var modelVersion = new ModelVersion
            {
                Guid = Guid.NewGuid(),
                IsMerged = false,
                ModelVersionName = modelInfo.Version.Name,
                Comments = modelInfo.Version.Comments,
                Source = "Publisher",
                CreatedBy = _model.Connection.EmailAddress,
                CreatedDate = DateTime.Now,    
                ModelName = model.ModelName,
                ModelId = model.Id,
                ProjectId = project.Id,
                ProjectName = project.ProjectName,
                Datasource = Datasource.RevitNative.ToString()
            };

            using (var measure = new PerformanceTimer("Publish: " + document.Name))
            {
                Logger.Error("Creating publish transporter");
                using (var transporter = new ServiceTransporter(_model.AssemblePublisher, measure.Time("Transport"), cancellation.Token))
                {
                    // The uploader is started before the runtime model is created with this
                    // transporter. An upload error logs the error and cancels the shared token.
                    var uploader = transporter.StartAsync(ex =>
                    {
                        Logger.Error("Error uploading data: {0}", ex.Message);
                        cancellation.Cancel();
                    });
                    try
                    {
                        var processor = _model.CreateRuntimeModel(document, measure, cancellation.Token, transporter).ModelProcessor;
                        var categoryCount = _publisherConfiguration.CategoriesToExtract.Count;
                        var categoriesComplete = 0;

                        processor.ExtractingCategory += (sender, args) =>
                        {
                            categoriesComplete++;
                            // Example: 3 of 10 configured categories done reports 0.3; Math.Min
                            // holds the value at 1.0 if more categories are reported than
                            // configured.
                            ProgressChanged?.Invoke(this, Math.Min(categoriesComplete, categoryCount) / (double) categoryCount);
                            TaskChanged?.Invoke(this, "Extracting Category: " + args.CategoryName);
                        };

                        processor.ErrorUploadingModel += (sender, args) =>
                        {
                            Logger.Error(args.GetException(), "Error uploading Model");
                        };

                        processor.UploadFailed += e =>
                        {
                            Logger.Error(e, "Error uploading Model");
                        };

                        processor.Process(modelVersion, _publisherConfiguration);

                        TaskChanged?.Invoke(this, "Uploading Model Data");
                        // Complete follows Process, then the uploader is awaited with the shared
                        // token, and FinalizeModel runs only after that. If the token was
                        // cancelled, Wait throws OperationCanceledException and finalizing is
                        // skipped.
                        processor.Complete();
                        uploader.Wait(cancellation.Token);

                        TaskChanged?.Invoke(this, "Finalizing Model");
                        processor.FinalizeModel();
                    }
                    catch (Exception e)
                    {
                        // The error is logged and not rethrown, so the caller sees a normal return
                        // and moves on to its next document.
                        Logger.Error(e, "Error publishing");
                        cancellation.Cancel();
                    }
                }
            }
        }
    }
}
