/*
 * Publishes one Revit document to the server: it finds or creates the server project and model by
 * case-insensitive name, builds a new version record, then runs extraction while a
 * ServiceTransporter uploads in the background. Progress is reported per extracted category
 * through ProgressChanged and TaskChanged. A single cancellation source per call ties together the
 * upload error callback, the runtime model and the final wait. Exceptions during extraction or
 * upload are logged rather than thrown, so the caller continues with its next document.
 */
using System;
using System.Linq;
using System.Threading;
using Elviren.Api.Projects;
using Elviren.Domain.Core;
using Elviren.Domain.Entities;
using Elviren.Domain.Utility;
using Elviren.Publisher.Common;
using Elviren.Publisher.Common.Models;
using Elviren.Publisher.Common.Models.Publish;
using Elviren.Publisher.Common.Service;
using Elviren.Wcf.Contracts;
using Elviren.Wcf.Contracts.Interfaces;
using Elviren.Wcf.Contracts.EventArgs;
using NLog;
using Project = Elviren.Domain.Entities.Project;

namespace Elviren.Publisher.Revit.Services
{
    public class UnattendedRevitAdapter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly PublishModel _model;
        private readonly PublisherConfiguration _publisherConfiguration;

        public bool ApplyVisibilityOverrides { get; set; }

	    public UnattendedRevitAdapter(PublishModel model, PublisherConfiguration publisherConfiguration)
	    {
            _model = model;
	        _publisherConfiguration = publisherConfiguration;
	    }

	    /// <summary>
	    /// UpdateProjectModels runs after the project is selected, so ElvirenProjectModels, which
	    /// UseModel searches, reflects that project.
	    /// </summary>
	    private Project UseProject( ProjectInfo projectInfo )
        {
            // Find or Create Elviren Project
            var project = _model.GetElvirenProjects().FirstOrDefault(p => p.Name.Equals(projectInfo.Name, StringComparison.InvariantCultureIgnoreCase));
            if ( project == null )
            {
                project = new Project { Name = projectInfo.Name };
                _model.AddElvirenProject( project );
            }
            _model.SelectedElvirenProject = project;
            _model.UpdateProjectModels();
            return project;
        }
        /// <summary>
        /// Must run after UseProject, since it searches and creates under SelectedElvirenProject.
        /// </summary>
        private Model UseModel( ModelInfo modelInfo, IDocument document )
        {
            // Find or Create Model
            var model = _model.ElvirenProjectModels.FirstOrDefault(pm => pm.Name.Equals(modelInfo.Name, StringComparison.InvariantCultureIgnoreCase));
            if ( model == null )
            {
                // A new model takes its datasource from the document being published and is tied
                // to the selected project.
                model = new Model
                    {
                        Name = modelInfo.Name,
                        Project = _model.SelectedElvirenProject,
                        Datasource = document.Datasource,
                    };
                _model.AddElvirenModel( model );
            }
            return model;
        }

        public void Publish(IDocument document, ProjectInfo projectInfo, ModelInfo modelInfo)
        {
            var cancellation = new CancellationTokenSource();

            UseProject( projectInfo );
            var model = UseModel( modelInfo, document );
            // Each call creates a new version with a fresh Guid. The version is stamped with the
            // connected user's email and the local time and is parented to the found or created
            // model.
            var modelInfo2 = new ModelVersionDto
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

            using( var perf = new PerformanceTimer( "Publish: " + document.Name ) )
            using (var genericQueue = new ServiceTransporter(_model.ProjectService, perf.Time("Transport"), cancellation.Token))
            {
                var cancel = cancellation;
                var uploadTask = genericQueue.StartAsync(
                    ex =>
                    {
                        Logger.Error("Error uploading data: {0}", ex.Message);
                        // An upload error cancels the shared source, which makes the wait below
                        // throw and ends this publish through the catch.
                        cancel.Cancel();
                    });

                try
                {
                    var runtimeModel = _model.CreateRuntimeModel(document, perf, cancellation.Token, genericQueue).ModelProcessor;

                    var categoryCount = _publisherConfiguration.CategoriesToExtract.Count;
                    var categoriesComplete = 0;
                    runtimeModel.ExtractingCategory += (sender, args) => {
                        categoriesComplete++;
                        // Math.Min caps the fraction at 1 if more categories are reported than are
                        // configured. With 8 configured categories, the third event reports 3 / 8
                        // = 0.375.
                        ProgressChanged?.Invoke(this, (double)Math.Min(categoriesComplete, categoryCount) / categoryCount);
                        TaskChanged?.Invoke(this, "Extracting Category: " + args.CategoryName);
                    };

                    runtimeModel.ErrorUploadingModel += (sender, args) =>
                    {
                        var exception = args.GetException();
                        Logger.Error(exception, "Error uploading Model");
                    };
 
                    runtimeModel.UploadFailed += exception =>
                        {
                            Logger.Error(exception, "Error uploading Model");
                        };

                    runtimeModel.Process(modelInfo2, _publisherConfiguration);

                    TaskChanged?.Invoke(this, "Finalizing Model");
                    // Extraction is completed first; the call then blocks until the upload task
                    // ends or the token is cancelled.
                    runtimeModel.Complete();
                    uploadTask.Wait(cancellation.Token);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error publishing");
                    cancellation.Cancel();
                }
            }
        }

        public event EventHandler<double> ProgressChanged;
		public event EventHandler<string> TaskChanged;
    }
}
