/*
 * Syncs one model, whose files come grouped under it, by running each file through a runtime model
 * processor created by the UpdateModel. Initialize writes the chosen sync type and optional view
 * into the connection's shared publisher configuration and points every file's document at that
 * configuration. Process takes the model's newest version, builds a copy of it tagged with source
 * "Publisher", and hands that copy to each file's processor in turn, forwarding per-object
 * progress as ProgressEvents. Success is set in CompleteProcess once a processor raises
 * UploadedModel; any failure marks the model failed and cancels the shared token source, which
 * also aborts the processors registered on it.
 */
using System;
using System.Linq;
using Assemble.Domain.Utility;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Models.Update;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Service;
using Assemble.Publisher.Common.ViewModels.Transfer;
using System.Threading;
using Assemble.Publisher.Common.Events;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Update
{
    public class ModelUpdateViewModel : ModelProcessViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each instance covers the associations grouped under one model key.
        /// </summary>
        public ModelUpdateViewModel(System.Linq.IGrouping<Model, ModelAssociation> model, IEventAggregator eventAggregator)
            : base(model, eventAggregator, true)
        {
        }

        public override void Initialize(AssembleProcessModel processModel, CancellationToken cancellation)
        {
            // Only an UpdateModel is accepted; any other process model throws before any state
            // changes.
            if (processModel is not UpdateModel updateModel) {
                throw new ArgumentOutOfRangeException($"Unexpected updateModel: {processModel}");
            }

            // Synchronize settings with all files of same model
            PublisherConfiguration config = updateModel.Connection.PublisherConfiguration;
            
            // A new SyncInfo replaces any earlier one, so view fields left over from an earlier
            // view sync never carry into a model sync.
            config.SyncInfo = new Domain.Entities.Sync.SyncInfo();
            config.SyncInfo.SyncType = updateModel.SyncType;
            config.SyncInfo.SyncFromViewType = updateModel.ViewSyncType;
            // updateModel.View is read only for view syncs; the view-selection step assigns it
            // whenever the sync type is not Model.
            if (updateModel.SyncType == Assemble.Domain.Entities.Sync.SyncType.View)
            {
                config.SyncInfo.TakeoffViewId = updateModel.View.ViewId;
                config.SyncInfo.TakeoffViewName = updateModel.View.ViewName;
            }

            // All files of the model share this one configuration object, so they sync with the
            // same settings.
            foreach (var modelAssociation in Model)
            {
                modelAssociation.Document.Configuration = config;
            }

            CurrentStatus = "Analyzing";
            // The first file shows one object and the analyzing status until processing sets its
            // real object count.
            Files[0].ObjectCount = 1;
            Files[0].CurrentStatus = CurrentStatus;
        }

        protected override double ProgressBufferRatio => 1.05;

        public override void Process(AssembleProcessModel processModel, PerformanceTimer timer, CancellationTokenSource cancellation)
        {
            ProcessStatus = ProcessStatus.Processing;

            // A null result is thrown inside the try below, so it ends as a logged "Sync Failed"
            // and does not escape.
            UpdateModel updateModel = processModel as UpdateModel;

            // Update progress bar
            EventAggregator.PublishOnUIThreadAsync(new ProgressEvent(this));

            try
            {
                if (updateModel == null)
                    throw new ArgumentOutOfRangeException($"Unexpected updateModel: {processModel}");

                // Runs before Model.Single() below reads the AssembleModel.
                if (Model.Key.Id == 0) // New model to Assemble
                {
                    updateModel.AddAssembleModel(Model.Key);
                }

                // Single() requires the group to hold exactly one association; any other count
                // throws and is reported as a failed sync.
                Assemble.Public.Data.Projects.Model assembleModel = Model.Single().AssembleModel;

                // The newest version is chosen by CreatedDate; a model with no versions throws and
                // ends as "Sync Failed".
                var version = assembleModel.Versions.OrderByDescending(x => x.CreatedDate).FirstOrDefault();
                if (version == null) {
                    throw new Exception("Could not locate completed version for syncing.");
                }

                // Copies the newest version's id, name, comments, author and date, tags it with
                // source "Publisher" and adds the model's id and names; the processor receives
                // this copy in place of the stored version.
                var fakeVersion = new ModelVersion
                {
                    Id = version.Id,
                    ModelVersionName = version.ModelVersionName,
                    Comments = version.Comments,
                    Source = "Publisher",
                    CreatedBy = version.CreatedBy,
                    CreatedDate = version.CreatedDate,
                    ModelId = assembleModel.Id,
                    ModelName = assembleModel.ModelName,
                    ProjectName = assembleModel.ProjectName
                };

                // Set by the UploadFailed handler and rethrown after Process returns, because the
                // processor reports upload failures through an event.
                Exception error = null;

                using(timer.Time("Files"))
                foreach (var file in Files)
                {
                    // Checked before each file. A cancel marks the model failed and returns
                    // directly, skipping the outer catch, so the source is not cancelled again.
                    if (cancellation.IsCancellationRequested)
                    {
                        ProcessStatus = ProcessStatus.Failure;
                        CurrentStatus = "Sync Cancelled";
                        ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                        return;
                    }
                    
                    CurrentFile = file;
                    CurrentFile.IsProcessing = true;
                    // With 3 files the second shows "Syncing (2 of 3)"; a single file shows just
                    // "Syncing".
                    CurrentStatus = Files.Count > 1 ? $"Syncing ({Files.IndexOf(CurrentFile) + 1} of {Files.Count})" : "Syncing";

                    try {

                        var runtimeModel = updateModel.CreateRuntimeModel(file.Document, timer, cancellation.Token);
                        var processor = runtimeModel.ModelProcessor;
                        
                        // Cancelling the shared source calls this processor's Abort.
                        cancellation.Token.Register(processor.Abort);

                        // Load document
                        processor.ExtractingCategory += OnCategoryChanged;
                        processor.ExtractingObject += OnObjectChanged;
                        processor.UploadFailed += (e) => error = e;
                        // When the upload ends, the progress handlers are detached, the file's
                        // counter jumps to its total and CompleteProcess chooses between success
                        // and cancel.
                        processor.UploadedModel += (sender, args) =>
                        {
                            processor.ExtractingCategory -= OnCategoryChanged;
                            processor.ExtractingObject -= OnObjectChanged;

                            // With an ObjectCount of 200, CurrentObject becomes 200, so the file
                            // shows as complete.
                            CurrentFile.CurrentObject = CurrentFile.ObjectCount;

                            CurrentStatus = cancellation.IsCancellationRequested ? "Cancelling..." : "Completing...";
                            CompleteProcess(updateModel, cancellation);
                        };

                        // Initialize UI
                        CurrentFile.ObjectCount = processor.InitializeUpdateInfo(fakeVersion, updateModel.Connection.PublisherConfiguration);

                        // Send data to Assemble
                        processor.Process(fakeVersion, updateModel.Connection.PublisherConfiguration);

                        // Turns an upload failure reported during Process into an exception, so
                        // the file gets the x image and the whole sync fails.
                        if (error != null) {
                            throw error;
                        }

                        CurrentFile.ResultImage = "/Assemble.Publisher.Common;component/Resources/check.png";
                    }
                    catch (Exception ex) {
                        Logger.Error(ex, "Error syncing file: " + file.DisplayName);
                        CurrentFile.ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                        // Rethrown so the outer catch marks the model failed and cancels the
                        // remaining work.
                        throw;
                    }
                    finally {
                        // Runs on both success and failure, clearing the per-file busy state and
                        // status.
                        CurrentFile.IsProcessing = false;
                        CurrentFile.CurrentStatus = null;
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Logged as a warning here, after the per-file error entry.
                Logger.Warn(ex, "Error synchronizing model: " + Model.Key.ModelName);
                ProcessStatus = ProcessStatus.Failure;
                CurrentStatus = "Sync Failed";
                if (CurrentFile != null)
                    CurrentFile.ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                // Cancelling the shared source aborts every processor registered on its token.
                cancellation.Cancel();
            }
        }

        public override string ResultsLabel => "View Log";

        /// <summary>
        /// The results link points at the parameter-updates log file from LogUtil.
        /// </summary>
        public override string GetResultsPath(AssembleProcessModel processModel) 
            => LogUtil.ParameterUpdatesLogFile;

        private void CompleteProcess(UpdateModel updateModel, CancellationTokenSource cancellation)
        {
            lock (this) { // Only happens once...
                // Returns early once the model has finished, with success or failure, so repeated
                // calls change nothing.
                if (ProcessStatus == ProcessStatus.Success || ProcessStatus == ProcessStatus.Failure)
                    return;

                // A cancel that arrives during the upload ends in Cancel() instead of Success,
                // still followed by a final ProgressEvent.
                if (cancellation.IsCancellationRequested) {
                    Cancel();
                    EventAggregator.PublishOnCurrentThreadAsync(new ProgressEvent(this, true));
                    return;
                }

                ProcessStatus = ProcessStatus.Success;
                CurrentStatus = null;
                ResultImage = "/Assemble.Publisher.Common;component/Resources/check.png";
                EventAggregator.PublishOnCurrentThreadAsync(new ProgressEvent(this, true));
            }
        }

        private void OnObjectChanged(object sender, EventArgs e)
        {
            // Each extracted object advances the current file's counter by one and publishes a
            // progress update.
            CurrentFile.CurrentObject++;
            EventAggregator.PublishOnCurrentThreadAsync(new ProgressEvent(this));
        }
    }
}
