/*
 * Runs unattended batch publishing inside Revit. PublishAsync walks every model of every project
 * in a batch on the host thread. For each model it opens the file, wraps it and its loaded links,
 * connects to the batch's site, and hands each wrapper that the model or its linked models list to
 * an UnattendedRevitAdapter. Revit dialogs are answered automatically while the batch runs, and a
 * background loop calls PreventIdle every 30 seconds. Progress is reported as a fraction of the
 * whole batch, and task names are forwarded from the adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Projects;
using Assemble.Api.Publishing;
using Assemble.Api.Services;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Service;
using Assemble.Publisher.Revit.Wrappers;
using Assemble.Wcf.Client;
using Assemble.Wcf.Contracts.Interfaces;
using Assemble.Wcf.Contracts;
using Autodesk.Revit.UI;
using NLog;
using Assemble.Api;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;

namespace Assemble.Publisher.Revit.Services
{
    public class RevitPublishingService : IPublishingService
    {
        private readonly UIControlledApplication _application;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public RevitPublishingService(UIControlledApplication application)
        {
            _application = application;
        }

        /// <summary>
        /// Resolved through reflection on every access; Publish uses its Application to open model
        /// files.
        /// </summary>
        private UIApplication UIApplication
        {
            get
            {
                // UIControlledApplication has an internal property UIApplication
                // we need to fetch it since we need it and it does not appear any other way
                // to retrieve it.
                return (UIApplication)_application.GetType().GetMethod("getUIApplication", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_application, null);
            }
        }

        public event EventHandler<double> ProgressChanged;
        public event EventHandler<string> TaskChanged;
        /// <summary>
        /// Carries the number of models visited so far, including ones skipped as already
        /// published.
        /// </summary>
        public event EventHandler<int> ModelCompleted;

        public Task PublishAsync(BatchInfo batch, CancellationToken cancellation)
        {
            return HostExecute.InvokeAsync(() =>
            {
                // Subscribed for the whole batch and removed in the finally block, so every dialog
                // raised while models open or publish goes through SuppressDialogs.
                _application.DialogBoxShowing += SuppressDialogs;

                ProgressChanged?.Invoke(this, 0);

                // needs to stop if publishing is stopped from the server side. this will not throw cancel.

                var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The delay waits on the linked source, so cancelling that source in finally
                // throws TaskCanceledException and ends the loop. The loop condition itself only
                // checks the outer token.
                Task.Run(async () =>
                {
                    while (!cancellation.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(30000, cancellationSource.Token);
                            DialogUtilities.PreventIdle();
                        }
                        catch (TaskCanceledException)
                        {
                            // break.  this will only happen if the cancellation source is cancelled
                            break;
                        }
                    }
                }, cancellation);

                try
                {
                    List<FileInfo> published = new List<FileInfo>();
                    foreach (ProjectInfo project in batch.Projects)
                    {
                        foreach (ModelInfo info in project.Models)
                        {
                            // Checked only between models, so a cancellation raised during one
                            // model's publish takes effect before the next model.
                            cancellationSource.Token.ThrowIfCancellationRequested();
                            // Publish logs and swallows its own errors, so one failing model does
                            // not stop the rest of the batch.
                            Publish(batch, project, info, published, cancellationSource.Token);
                            ModelCompleted?.Invoke(this, published.Count);
                        }
                    }


                    ProgressChanged?.Invoke(this, 1);
                }
                catch
                {
                    // An exception here, such as the cancellation thrown above, is absorbed and
                    // not rethrown, so the returned task still completes normally. In that case
                    // ProgressChanged never reports 1.
                    cancellationSource.Cancel();
                }
                finally
                {
                    // Runs on the success path too, which is what stops the keep-alive loop after
                    // a normal finish.
                    cancellationSource.Cancel();
                    _application.DialogBoxShowing -= SuppressDialogs;
                }
            });
        }

        private void Publish(BatchInfo batch, ProjectInfo project, ModelInfo model, List<FileInfo> published, CancellationToken cancellation)
        {
            Logger.Info("Publishing Project: '{0}', Model: '{1}', Version: '{2}'", project.Name, model.Name, model.Version.Name);
            TaskChanged?.Invoke(this, "Loading Model");

            try
            {
                FileInfo modelFile = new FileInfo(model.Location);

                // The file is recorded even when it is a duplicate, so published.Count counts
                // every model visited. A file listed twice in the batch (same full path, ignoring
                // case) is opened only once.
                bool alreadyPublished = published.Any(p => p.FullName.Equals(modelFile.FullName, StringComparison.InvariantCultureIgnoreCase));
                published.Add(modelFile);

                if (alreadyPublished)
                {
                    return;
                }

                // Total models in the batch, duplicates included, used as the denominator for
                // overall progress.
                int batchModelCount = batch.Projects.Sum(p => p.Models.Count);

                ModelPathUtils.ConvertUserVisiblePathToModelPath(model.Location);

                Logger.Info("Open Revit doc " + model.Location);
                // The finally below closes the document without saving before the using disposes
                // it. If opening throws, the outer catch logs the error and the model is skipped.
                using (Document document = UIApplication.Application.OpenDocumentFile(model.Location))
                try
                {
                    HostExecute.Yield();

                    // PublishAllSheets selects every sheet; otherwise the NoSheets set is
                    // selected.
                    RevitSheetsSelection revitSheets = new RevitSheetsSelection { SelectedSheetSet = batch.PublishAllSheets ? SheetSet.AllSheets : SheetSet.NoSheets };

                    Logger.Info("Publishing " + revitSheets.SelectedSheetSet.Name);
                    var documents = RevitDocuments.GetAllDocuments(document, revitSheets);

                    PublishModel publishModel = new PublishModel("Revit", documents, new ProjectServiceClient<IProjectService>("ProjectService", "SecureProjectService"), new XmlConfigurationProvider())
                    {
                        CanApplyVisibilityOverrides = true,
                        ApplyVisibilityOverrides = batch.ApplyVisibilityOverrides
                    };

                    using (var client = new AssembleClient(batch.Site.Url))
                    {
                        Logger.Info($"Log in to site {batch.Site.Url}, {batch.Site.EmailAddress}");

                        string bearerToken = AssembleCredentials.GetBearerToken(batch.Site);

                        publishModel.Connection.SelectedConnection = new ConnectionInfo
                        {
                            Server = publishModel.Connection.GetApiUrl(batch.Site.Url.ToString()).ToString(),
                            BearerToken = bearerToken,
                            Email = batch.Site.EmailAddress
                        };

                        var result = publishModel.Connection.Connect();
                        // Any result other than Success throws, which the outer catch logs before
                        // moving on to the next model.
                        if(result != ConnectResult.Success)
                        {
                            throw new InvalidOperationException("Error connecting");
                        }

                        Logger.Info($"Connected, processing {documents.Count} docs");

                        // The host document is first in the list, followed by its links. Each one
                        // gets its own adapter, but all of them share publishModel and its
                        // connection.
                        for (int j = 0; j < documents.Count; j++)
                        {
                            IDocument doc = documents[j];
                            // Copied into a local so the progress handler captures this
                            // iteration's index.
                            int processedDocuments = j;

                            // A wrapper is published only when its FilePath matches the model's
                            // own Location or one of its LinkedModels, so loaded links not listed
                            // in the batch are skipped.
                            ModelInfo modelInfo = GetModelInfo(model, doc.FilePath);
                            if(modelInfo == null)
                            {
                                Logger.Info("Skipping Linked Model '{0}': Not included in batch", doc.FilePath);
                                continue;
                            }

                            UnattendedRevitAdapter publisher = new UnattendedRevitAdapter(publishModel, publishModel.Connection.PublisherConfiguration);
                            publisher.ProgressChanged += (sender, progress) =>
                            {
                                // there are (documents.Count - 1) * 0.9 publish events, one final event of 0.1 (Complete), + 1.0 for Extraction
                                double completed = (processedDocuments + progress * 0.9) / documents.Count;
                                // Scales the per-document fraction into the batch. With 2
                                // documents, j = 1 and adapter progress 0.5, completed = (1 +
                                // 0.45) / 2 = 0.725. If this is the first of 2 batch models,
                                // published.Count - 1 = 0, so the batch reports 0.725 / 2 =
                                // 0.3625.
                                ProgressChanged?.Invoke(this, ((published.Count - 1) + completed) / batchModelCount);
                                HostExecute.Yield();
                            };
                            publisher.TaskChanged += (sender, task) =>
                            {
                                TaskChanged?.Invoke(this, task);
                                HostExecute.Yield();
                            };

                            publisher.Publish(doc, project, modelInfo);
                        }
                    }
                }
                finally
                {
                    Logger.Info("Close document " + document.PathName);
                    document.Close(false);
                }
                Logger.Info("Finished Publishing: Project: '{0}', Model: '{1}', Version: '{2}'", project.Name, model.Name, model.Version.Name);
            }
            catch (Exception e)
            {
                // Errors are logged with the project, model and version names and are not
                // rethrown.
                Logger.Error("Error publishing: {0}/{1}/{2}\r\n{3}", project.Name, model.Name, model.Version.Name, e);
            }
        }

        /// <summary>
        /// Returns the batch entry whose Location equals the path, ignoring case: either the model
        /// itself or one of its linked models. Returns null when nothing matches. SingleOrDefault
        /// throws if two entries share the path, and that exception lands in Publish's catch, which
        /// skips the whole model.
        /// </summary>
        private ModelInfo GetModelInfo(ModelInfo model, string path)
        {
            // get the linked model info: this maps a linked document to a document info file by file name
            // as this is the filename element of the document code being generated for linked documents.
            IEnumerable<ModelInfo> modelDocuments = new[] { model };
            if (model.LinkedModels != null)
            {
                modelDocuments = modelDocuments.Union(model.LinkedModels);
            }

            // is this document part of this model?
            return modelDocuments.SingleOrDefault(lm => lm.Location.Equals(path, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Task dialogs are answered with Close. Other dialogs are only logged, except help id
        /// 1011, for which a background task tries DialogUtilities.HandleDialog up to three times,
        /// one second apart, and stops at the first success.
        /// </summary>
        private void SuppressDialogs(object sender, DialogBoxShowingEventArgs args)
        {
            string helpId = args.HelpId.ToString();

            if (args is TaskDialogShowingEventArgs)
            {
                TaskDialogShowingEventArgs taskArgs = args as TaskDialogShowingEventArgs;
  
                Logger.Info("Suppress TaskDialog({0}, {1}) [HelpId: {2}, Cancellable: {3}, DialogId: {4}, Message: {5}]",
                    sender, args, helpId, args.Cancellable, taskArgs.DialogId, taskArgs.Message);

                taskArgs.OverrideResult((int)TaskDialogResult.Close);
            }
            else if (args != null)
            {
                Logger.Info("Suppress DialogBox({0}, {1}) [HelpId: {2}, Cancellable: {3}]", sender, args, helpId, args.Cancellable);

                if (helpId == "1011")
                {
                    Task.Run(() =>
                    {
                        for(int i = 0; i < 3; i++)
                        {
                            if (DialogUtilities.HandleDialog())
                            {
                                return;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }

                    });
                }
            }
            else
            {
                Logger.Info("Suppress Unknown({0}, {1} ({2})) [HelpId: {3}, Cancellable: {4}]",
                    sender, args, args.GetType().Name, helpId, args.Cancellable);
            }
        }
    }
}
