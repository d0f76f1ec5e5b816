/*
 * Publishes one model, made of a group of document associations, to the Assemble service.
 * Initialize gives every document the publisher configuration and optional alignment coordinates,
 * starts a transaction on each, and analyzes the files for their object counts. Process then runs
 * a model processor for each file under one shared model version, while a background
 * ServiceTransporter uploads the data. Each document's transaction is ended as its file finishes,
 * and the last processor is then completed and finalized before CompleteProcess records the
 * outcome. Process ends the transactions Initialize starts and skips files whose ObjectCount is
 * zero, so it relies on Initialize having run first.
 */
using Assemble.Api.Publish;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Service;
using Caliburn.Micro;
using Assemble.Public.Data.Projects;
using ModelVersion = Assemble.Public.Data.Projects.ModelVersion;
using NLog;
using LogManager = NLog.LogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.ServiceModel;
using System.Threading;
using System.Windows.Input;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public class ModelPublishViewModel : ModelProcessViewModel, ICanSkipDetailItems, ICanEvaluateBlockInserts, ICanIgnoreElementTransform
    {
        public bool SkipDetailItems { get; set; }
        public bool EvaluateBlockInserts { get; set; }
        public bool IgnoreElementTransform { get; set; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The grouping's key is the model being published, and its elements are the document
        /// associations that Initialize and CompleteProcess iterate.
        /// </summary>
        public ModelPublishViewModel(IGrouping<Assemble.Public.Data.Projects.Model, ModelAssociation> model, IEventAggregator eventAggregator)
            : base(model, eventAggregator, false)
        {
        }

        public override void Initialize(AssembleProcessModel processModel, CancellationToken cancellation)
        {
            // The busy indicator is reset in the finally block, so it also clears when the type
            // check below throws.
            IsIndeterminate = true;
            try
            {
                // Only a PublishModel is accepted, and any other type throws before any document
                // is touched.
                if (processModel is not PublishModel publishModel)
                {
                    throw new ArgumentOutOfRangeException("Unexpected publishModel: " + processModel);
                }

                // Set all publish configuration
                var configuration = publishModel.Connection.PublisherConfiguration;
                // Stays null when the project has no alignment, so every document then gets null
                // PublishCoordinates.
                Coordinates coordinates = null;
                Logger.Info($"UserPublishAlignment: {processModel.SelectedAssembleProject.UserPublishAlignment}");

                // Set the alignment coordinates
                if (processModel.SelectedAssembleProject.UserPublishAlignment != null)
                {
                    // Each translation component is converted to float for the Vector3, and the
                    // rotation is copied unchanged. For example, a translation of [1.5, 0, -2]
                    // gives an origin of (1.5f, 0f, -2f).
                    coordinates = new Coordinates()
                    {
                        Origin = new Vector3(Convert.ToSingle(processModel.SelectedAssembleProject.UserPublishAlignment.Translation[0]),
                            Convert.ToSingle(processModel.SelectedAssembleProject.UserPublishAlignment.Translation[1]),
                            Convert.ToSingle(processModel.SelectedAssembleProject.UserPublishAlignment.Translation[2])),
                        Rotation = processModel.SelectedAssembleProject.UserPublishAlignment.Rotation
                    };
                }


                // Every document in the group gets the same configuration and coordinates and an
                // open transaction, which Process later ends one file at a time.
                foreach (var modelAssociation in Model)
                {
                    modelAssociation.Document.Configuration = configuration;
                    modelAssociation.Document.PublishCoordinates = coordinates;
                    modelAssociation.Document.StartTransaction();
                }

                // A cancellation requested later, during analysis or processing, updates the
                // displayed status through SetCancellingStatus.
                cancellation.Register(SetCancellingStatus);

                CurrentStatus = "Analyzing";
                var start = DateTime.Now;
                // TakeWhile stops initializing the remaining files as soon as cancellation is
                // requested, so files after that point are not analyzed.
                Files.TakeWhile(f => !cancellation.IsCancellationRequested).ForEach(f =>
                   f.Initialize(configuration, publishModel.ApplyVisibilityOverrides, cancellation));
                var stop = DateTime.Now;
                // The sum covers every file, including any that were not initialized because of
                // cancellation.
                Logger.Trace("Retrieved object count for {0} of {1} in {2} seconds", Model.Key.ModelName, Files.Sum(f => f.ObjectCount), (stop - start).TotalSeconds);
                CurrentStatus = "Queued";

            }
            finally
            {
                IsIndeterminate = false;
            }
        }

        public int PublishedObjectsCount { get; private set; }


        public override void Process(AssembleProcessModel processModel, PerformanceTimer timer, CancellationTokenSource cancellation)
        {
            ProcessStatus = ProcessStatus.Processing;
            EventAggregator.PublishOnUIThreadAsync(new ProgressEvent(this, false));
            try
            {
                if (processModel is not PublishModel publishModel)
                {
                    throw new ArgumentOutOfRangeException("Unexpected publishModel: " + processModel);
                }

                // An Id of 0 means the model does not exist on the service yet, so it takes its
                // datasource from the first document and is registered with the publish model
                // before ModelId is read below.
                if (Model.Key.Id == 0)
                {
                    // This is a new model, use model name temporarily -- this will get overwritten upon upload with final model name
                    Model.Key.Datasource = Model.First().Document.Datasource.ToString();
                    publishModel.AddAssembleModel(Model.Key);
                }

                // A single version is shared by every file of this model, so all their data is
                // processed under the same Guid and revision name.
                var modelVersion = new ModelVersion()
                {
                    Guid = Guid.NewGuid(),
                    ModelVersionName = publishModel.RevisionName,
                    Comments = publishModel.RevisionComment,
                    Source = DesktopPublisher.Rhino7.ToString(),
                    CreatedBy = publishModel.Connection.SelectedConnection.Email,
                    CreatedDate = DateTime.Now,
                    ModelId = Model.Key.Id,
                    IsMerged = IsMerged,
                    Datasource = Model.Key.Datasource
                };
                // Shared by every file's handlers; cleared at the start of each file, so an error
                // is only rethrown for the file that raised it.
                Exception error = null;
                // Reset at the start of each file. After the loop it holds the processor of the
                // last file, and it is null when that file was empty or failed before its
                // processor was created, in which case Complete and FinalizeModel are skipped.
                IModelProcessor modelProcessor = null;

                using (var filesTimer = timer.Time("Files"))
                {
                    // The transporter shares the cancellation token. An upload error is logged
                    // with a friendly message and cancels the whole publish, which the file loop
                    // sees at its next check.
                    using (var httpClientProxy = new ServiceTransporter(processModel.AssemblePublisher, timer.Time("Transport"), cancellation.Token))
                    {
                        //start task in background to upload all completed data to service
                        var task = httpClientProxy.StartAsync(ex =>
                        {
                            Log.AddEntry(new LogEntry(LogSeverity.Error, "Error uploading data: {0}", GetFriendlyErrorMessage(ex)) { Details = ex.ToString() });
                            cancellation.Cancel();
                        });
                        foreach (var f in Files)
                        {
                            using (var t2 = filesTimer.Time(f.DisplayName))
                            {

                                // A cancellation returns straight out of Process, skipping
                                // Complete, FinalizeModel and CompleteProcess; only the using
                                // blocks dispose the transporter and timers.
                                if (cancellation.IsCancellationRequested)
                                {
                                    ProcessStatus = ProcessStatus.Failure;
                                    CurrentStatus = "Cancelled";
                                    ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                                    return;
                                }
                                // Both are cleared per file so that a previous file's processor or
                                // error cannot affect this one.
                                modelProcessor = null;
                                error = null;
                                CurrentFile = f;
                                CurrentFile.IsProcessing = true;
                                // For example, the second of three files shows "Publishing (2 of
                                // 3)".
                                CurrentStatus = Files.Count > 1 ? $"Publishing ({Files.IndexOf(CurrentFile) + 1} of {Files.Count})" : "Publishing";
                                // An empty file gets the failure icon and has its transaction
                                // closed, and no runtime model or processor is created for it.
                                if (CurrentFile.ObjectCount == 0)
                                {
                                    CurrentFile.ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                                    CurrentFile.IsProcessing = false;
                                    CurrentFile.CurrentStatus = "(empty)";
                                    CurrentFile.Document.EndTransaction(true);
                                    continue;
                                }
                                try
                                {
                                    var model = publishModel.CreateRuntimeModel(CurrentFile.Document, t2, cancellation.Token, httpClientProxy);
                                    modelProcessor = model.ModelProcessor;

                                    modelProcessor.ExtractingCategory += OnCategoryChanged;
                                    modelProcessor.ExtractingObject += OnObjectChanged;
                                    // Both handlers only record the exception. It is checked once
                                    // Process returns and rethrown, so the catch below marks the
                                    // file as failed.
                                    modelProcessor.ErrorUploadingModel += (sender, args) =>
                                    {
                                        error = args.GetException();
                                    };

                                    modelProcessor.UploadFailed += e =>
                                    {
                                        error = e;
                                    };
                                    modelProcessor.Process(modelVersion, CurrentFile.Document.Configuration);
                                    // Only the object handler is detached here. The category
                                    // handler of the last processor is detached in the finally
                                    // block after completion.
                                    modelProcessor.ExtractingObject -= OnObjectChanged;

                                    if (error != null)
                                    {
                                        throw error;
                                    }

                                    // Only files that finish without an error add to the count
                                    // that decides success in CompleteProcess. A file finished
                                    // while cancelling still counts but shows the failure icon.
                                    PublishedObjectsCount += CurrentFile.ObjectCount;
                                    CurrentFile.ResultImage = cancellation.IsCancellationRequested ? "/Assemble.Publisher.Common;component/Resources/x.png" : "/Assemble.Publisher.Common;component/Resources/check.png";
                                }
                                catch (Exception e)
                                {

                                    // A failed file is logged and marked, and the loop continues
                                    // with the next file without increasing PublishedObjectsCount.
                                    Logger.Error(e, "Failed process file " + f.DisplayName);
                                    CurrentFile.ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                                }
                                finally
                                {
                                    // The transaction is ended whether the file succeeded or
                                    // failed.
                                    CurrentFile.Document.EndTransaction(true);
                                    CurrentFile.IsProcessing = false;
                                    CurrentFile.CurrentStatus = null;
                                }
                                // Drops the timings of categories that extracted no objects,
                                // keeping the timer report short.
                                t2.Remove(a => a.Name.StartsWith("Extract category:") && a.TotalCount == 0);
                            }
                        }
                        CurrentStatus = cancellation.IsCancellationRequested ? "Cancelling..." : "Uploading model data...";
                        IsIndeterminate = true;
                        try
                        {
                            using (var t1 = timer.Time("Complete Publish"))
                            {
                                if (modelProcessor != null)
                                {
                                    // Complete comes first, and then the background upload task is
                                    // awaited. Its errors are already handled by the callback
                                    // passed to StartAsync.
                                    modelProcessor.Complete();

                                    task.Wait();
                                }

                                CurrentStatus = cancellation.IsCancellationRequested ? "Cancelling..." : "Finalizing...";

                                modelProcessor?.FinalizeModel();

                                // Runs even after a cancellation at this stage, because
                                // CompleteProcess handles the cancelled case itself.
                                CompleteProcess(publishModel, cancellation);
                            }
                        }
                        finally
                        {
                            if (modelProcessor != null)
                            {
                                modelProcessor.ExtractingCategory -= OnCategoryChanged;
                            }
                            IsIndeterminate = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any error outside the per-file catch, including the type check, marks the whole
                // model as failed and cancels the shared token, which every other user of that
                // token will observe.
                Logger.Warn(ex, "Error publishing model: " + Model.Key.ModelName);
                ProcessStatus = ProcessStatus.Failure;
                CurrentStatus = "Failed";
                ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                cancellation.Cancel();
            }

        }

        /// <summary>
        /// Timeouts and WCF communication errors get a fixed, user-facing message, and every other
        /// exception shows its own Message.
        /// </summary>
        private static string GetFriendlyErrorMessage(Exception ex)
        {
            if (ex is TimeoutException or CommunicationException)
            {
                return "Oops, our conversation with the website was interrupted. Please check that you can view your Assemble website and try to publish again.";
            }
            return ex.Message;
        }

        public override string ResultsLabel
        {
            get { return "View Model"; }
        }

        public override string GetResultsPath(AssembleProcessModel processModel)
        {
            string url = $"Projects/{Model.Key.ProjectId}";
            // Uses relative URI resolution. A base ending in "/app/" with ProjectId 42 gives
            // ".../app/Projects/42", while a base ending in "/app" replaces that segment and gives
            // ".../Projects/42".
            return new Uri(new Uri(processModel.Connection.WebAppUrl), url).ToString();
        }
        protected override double ProgressBufferRatio => 1.15; //account for upload after processing

        private void CompleteProcess(PublishModel publishModel, CancellationTokenSource cancellation)
        {
            // The lock and the IsProcessed check ensure the outcome is recorded only once, even if
            // this runs more than once.
            lock (this)
            {
                if (IsProcessed)
                    return;

                // When cancelled, the model is marked cancelled, no model cookies are saved, and
                // only the final progress event is sent.
                if (cancellation.IsCancellationRequested)
                {
                    Cancel();
                    EventAggregator.PublishOnCurrentThreadAsync(new ProgressEvent(this, true));
                    return;
                }
                foreach (var modelAssociation in Model)
                {
                    // Cookies are saved for every association before the status is set, including
                    // when nothing was published.
                    publishModel.SaveModelCookie(modelAssociation);
                }
                // Success requires at least one published object, so a model whose files were all
                // empty or all failed ends as a failure with no status text.
                if (PublishedObjectsCount > 0)
                {
                    ProcessStatus = ProcessStatus.Success;
                    ResultImage = "/Assemble.Publisher.Common;component/Resources/check.png";
                    CurrentStatus = "Uploaded";
                }
                else
                {
                    ProcessStatus = ProcessStatus.Failure;
                    ResultImage = "/Assemble.Publisher.Common;component/Resources/x.png";
                    CurrentStatus = null;
                }
                EventAggregator.PublishOnCurrentThreadAsync(new ProgressEvent(this, true));
            }
        }

        /// <summary>
        /// Called once per extracted object for the current file, so CurrentObject counts up toward
        /// that file's ObjectCount and each step sends a progress event.
        /// </summary>
        private void OnObjectChanged(object sender, EventArgs e)
        {
            CurrentFile.CurrentObject++;

            EventAggregator.PublishOnCurrentThreadAsync(new ProgressEvent(this, false));
        }

    }
}
