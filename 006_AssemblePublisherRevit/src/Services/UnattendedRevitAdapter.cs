/*
 * Publishes one wrapped document as a new version of a named model in a named project, through a
 * PublishModel shared by all adapters of a model. Publish first selects or creates the project.
 * That refreshes the project's model list, which the model lookup then searches, so the two
 * lookups must run in that order. It then builds a version record and starts a background
 * transporter that uploads extracted data. Next it runs the model processor over the configured
 * categories and waits for the upload to end. A single cancellation source ties together errors
 * from either side.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api;
using Assemble.Api.Projects;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Service;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.EventArgs;
using Assemble.Wcf.Contracts.Interfaces;
using NLog;

namespace Assemble.Publisher.Revit.Services
{
    public class UnattendedRevitAdapter
    {
        public bool ApplyVisibilityOverrides { get; set; }

        private readonly PublishModel _model;
        private readonly PublisherConfiguration _publisherConfiguration;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public UnattendedRevitAdapter(PublishModel model, PublisherConfiguration publisherConfiguration)
        {
            _model = model;
            _publisherConfiguration = publisherConfiguration;
        }

        /// <summary>
        /// Matches existing projects by name, ignoring case, and creates and adds a missing one.
        /// The project is then selected so that UpdateProjectModels loads that project's models.
        /// </summary>
        private Project UseProject(ProjectInfo projectInfo)
        {
            Project project = _model.GetAssembleProjects().FirstOrDefault(p => p.Name.Equals(projectInfo.Name, StringComparison.InvariantCultureIgnoreCase));
            if (project == null)
            {
                project = new Project { Name = projectInfo.Name };
                _model.AddAssembleProject(project);
            }

            _model.SelectedAssembleProject = project;
            _model.UpdateProjectModels();

            return project;
        }

        /// <summary>
        /// Searches the models loaded by UseProject. A new model takes its datasource from the
        /// document and belongs to the selected project.
        /// </summary>
        private Model UseModel(ModelInfo modelInfo, IDocument document)
        {
            Model model = _model.AssembleProjectModels.FirstOrDefault(pm => pm.Name.Equals(modelInfo.Name, StringComparison.InvariantCultureIgnoreCase));
            if (model == null)
            {
                model = new Model { Name = modelInfo.Name, Project = _model.SelectedAssembleProject, Datasource = document.Datasource};
                _model.AddAssembleModel(model);
            }
            return model;
        }

        public void Publish(IDocument document, ProjectInfo projectInfo, ModelInfo modelInfo)
        {
            // Shared by the transporter and the runtime model. An upload error cancels it, which
            // makes the final Wait throw OperationCanceledException.
            CancellationTokenSource cancellation = new CancellationTokenSource();

            UseProject(projectInfo);
            Model model = UseModel(modelInfo, document);

            ModelVersionDto version = new ModelVersionDto
            {
                Guid = Guid.NewGuid(),
                Name = modelInfo.Version.Name,
                Comments = modelInfo.Version.Comments,
                Source = "Publisher",
                CreatedBy = _model.Connection.EmailAddress,
                CreatedDate = DateTime.Now,
                ParentModelId = model.Id,
                Version = "4.21.0"
            };

            using (var timer = new PerformanceTimer("Publish: " + document.Name))
            using (ServiceTransporter serviceTransporter = new ServiceTransporter(_model.ProjectService, timer.Time("Transport"), cancellation.Token))
            {
                // This callback runs when an upload fails; it logs the error and cancels the
                // shared source instead of throwing.
                Task transportTask = serviceTransporter.StartAsync(ex =>
                {
                    Logger.Error("Error uploading data: {0}", ex.Message);
                    cancellation.Cancel();
                });

                try
                {
                    var runtime = _model.CreateRuntimeModel(document, timer, cancellation.Token, serviceTransporter);
                    IModelProcessor processor = runtime.ModelProcessor;

                    int categoryCount = _publisherConfiguration.CategoriesToExtract.Count;
                    int categoriesComplete = 0;
                    // Each category event advances progress. The count is clamped, so extra events
                    // stay at 1.0: with 4 configured categories, a fifth event still reports 4 /
                    // 4.
                    processor.ExtractingCategory += (sender, args) =>
                    {
                        categoriesComplete++;
                        ProgressChanged?.Invoke(this,
                            Math.Min(categoriesComplete, categoryCount) / (double)categoryCount);
                        TaskChanged?.Invoke(this, "Extracting Category: " + args.CategoryName);
                    };

                    processor.ErrorUploadingModel += (sender, args) => { Logger.Error(args.GetException(), "Error uploading Model"); };
                    processor.UploadFailed +=e => Logger.Error(e, "Error uploading Model");

                    processor.Process(version, _publisherConfiguration);

                    TaskChanged?.Invoke(this, "Finalizing Model");
                    processor.Complete();

                    // Blocks until the transporter finishes, so Publish returns only after the
                    // upload ends or is cancelled.
                    transportTask.Wait(cancellation.Token);
                }
                catch (Exception e)
                {
                    // Errors are logged and not rethrown, so the caller's loop goes on to the next
                    // document.
                    Logger.Error(e, "Error publishing");
                    cancellation.Cancel();
                }
            }
        }

        public event EventHandler<double> ProgressChanged;
        public event EventHandler<string> TaskChanged;
    }
}
