/*
 * Publishes a batch of Revit models without user interaction: for each model in each project it
 * opens the file, collects the host and linked documents, connects to the batch's site and hands
 * each matching document to a new UnattendedRevitAdapter. While a batch runs, Revit dialogs are
 * answered automatically and a background loop keeps the machine from idling; the finally block
 * tears down both. The published list is shared across the whole batch: it lets files already
 * handled be skipped and supplies the model index used for overall progress. Exceptions raised
 * while publishing one model are logged, and the batch moves on to the next model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elviren.Api;
using Elviren.Api.Projects;
using Elviren.Api.Publishing;
using Elviren.Api.Services;
using Elviren.Domain.Core;
using Elviren.Domain.Utility;
using Elviren.Publisher.Common;
using Elviren.Publisher.Common.Models;
using Elviren.Publisher.Common.Models.Publish;
using Elviren.Wcf.Client;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using NLog;
using ModelInfo = Elviren.Api.Projects.ModelInfo;
using ProjectInfo = Elviren.Api.Projects.ProjectInfo;

namespace Elviren.Publisher.Revit.Services
{
    public class RevitPublishingService : IPublishingService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly UIControlledApplication _application;

        public RevitPublishingService(UIControlledApplication application)
        {
            _application = application;
        }

        /// <summary>
        /// Obtains the UIApplication by invoking the non-public instance method getUIApplication on
        /// the controlled application through reflection. It is evaluated again on every access.
        /// </summary>
        private UIApplication UIApplication => (UIApplication)_application.GetType().GetMethod("getUIApplication", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(_application, null);

        public event EventHandler<double> ProgressChanged;

        public event EventHandler<string> TaskChanged;

        /// <summary>
        /// Raised after each model is handled, passing the number of models visited so far, which
        /// includes duplicates and models whose publishing failed.
        /// </summary>
        public event EventHandler<int> ModelCompleted;

        public Task PublishAsync(BatchInfo batch, CancellationToken cancellation)
        {
            return HostExecute.InvokeAsync(() =>
                {
                    _application.DialogBoxShowing += SuppressDialogs;
                    ProgressChanged?.Invoke(this, 0);

                    // A linked source lets the finally block stop the keep-awake loop without
                    // cancelling the caller's token, while cancellation by the caller still
                    // reaches both the loop and the per-model checks.
                    var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

                    // Keep screen awake
                    Task.Run(
                        async () =>
                            {
                                // Calls PreventIdle every 30 seconds until the linked token is
                                // cancelled. The cancellation raised by Task.Delay is swallowed so
                                // that the loop condition ends it, and the task is never awaited.
                                while (!cancellationSource.Token.IsCancellationRequested)
                                {
                                    try
                                    {
                                        await Task.Delay(30000, cancellationSource.Token);
                                        DialogUtilities.PreventIdle();
                                    }
                                    catch (TaskCanceledException)
                                    {
                                        /* Do nothing */
                                    }
                                }
                            },
                        cancellation);

                    try
                    {
                        var published = new List<FileInfo>();
                        foreach (var project in batch.Projects)
                        {
                            foreach (var model in project.Models)
                            {
                                // Cancellation is checked only between models, so it takes effect
                                // after the current model finishes. The resulting exception is
                                // caught below and ends the batch without reporting the final
                                // progress of 1.
                                cancellationSource.Token.ThrowIfCancellationRequested();
                                Publish(batch, project, model, published, cancellationSource.Token);
                                ModelCompleted?.Invoke(this, published.Count);
                            }
                        }

                        ProgressChanged?.Invoke(this, 1);
                    }
                    catch
                    {
                        cancellationSource.Cancel();
                    }
                    finally
                    {
                        // Cancelling here in every outcome stops the keep-awake loop, and removing
                        // the handler restores normal dialog behaviour.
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
                var modelFile = new FileInfo(model.Location);
                // The file is recorded before the duplicate check and before opening. Once this
                // line runs, published.Count therefore equals the 1-based position of the current
                // model in the batch, which keeps ModelCompleted and the progress formula aligned
                // when a model is skipped or fails.
                var alreadyPublished = published.Any(p => p.FullName.Equals(modelFile.FullName, StringComparison.InvariantCultureIgnoreCase));
                published.Add(modelFile);
                if (alreadyPublished)
                {
                    // Model already published
                    return;
                }

                var batchModelCount = batch.Projects.Sum(p => p.Models.Count);
                var userVisibleModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(model.Location);
                Logger.Info("Open Revit doc " + model.Location);
                // The file is opened in place: local files owned by another user are allowed, and
                // workshared models are not detached from central.
                var openOptions = new OpenOptions { AllowOpeningLocalByWrongUser = true, DetachFromCentralOption = DetachFromCentralOption.DoNotDetach };
                using (var document = UIApplication.Application.OpenDocumentFile(userVisibleModelPath, openOptions))
                {
                    try
                    {
                    HostExecute.Yield();
                    var sheets = new RevitSheetsSelection { SelectedSheetSet = batch.PublishAllSheets ? SheetSet.AllSheets : SheetSet.NoSheets };
                    Logger.Info("Publishing " + sheets.SelectedSheetSet.Name);
                    var documents = RevitDocuments.GetAllDocuments(document, sheets);

                    var model2 = new PublishModel(
                        "Revit",
                        documents,
                        new ProjectServiceClient<global::Elviren.Wcf.Contracts.IProjectService>("ProjectService", "SecureProjectService"),
                        new XmlConfigurationProvider())
                                     {
                                         CanApplyVisibilityOverrides = true,
                                         ApplyVisibilityOverrides = batch.ApplyVisibilityOverrides
                                     };

                    using (new ElvirenClient(batch.Site.Url))
                    {
                        Logger.Info("Log in to site {0}, {1}", batch.Site.Url, batch.Site.EmailAddress);
                        var bearerToken = ElvirenCredentials.GetBearerToken(batch.Site);
                        model2.Connection.SelectedConnection = new ConnectionInfo
                            {
                                Server = model2.Connection.GetApiUrl(batch.Site.Url.ToString()).ToString(),
                                BearerToken = bearerToken,
                                Email = batch.Site.EmailAddress
                            };

                        // A failed connection throws, and the outer catch logs it, so this model
                        // is skipped while the finally block still closes its document.
                        if (model2.Connection.Connect() != ConnectResult.Success)
                        {
                            throw new InvalidOperationException("Error connecting");
                        }

                        Logger.Info("Connected, processing {0} docs", documents.Count);
                        for (var i = 0; i < documents.Count; i++)
                        {
                            var doc = documents[i];
                            // Copied into a local so the progress handler captures this
                            // iteration's index; capturing the for-loop variable would give its
                            // last value.
                            var processedDocuments = i;
                            // A document is published only if its path matches the batch model or
                            // one of that model's linked models.
                            var modelInfo = GetModelInfo(model, doc.FilePath);
                            if (modelInfo == null)
                            {
                                Logger.Info("Skipping Linked Model '{0}': Not included in batch", doc.FilePath);
                                continue;
                            }

                            var adapter = new UnattendedRevitAdapter(model2, model2.Connection.PublisherConfiguration);
                            adapter.ProgressChanged += (sender, progress) =>
                                {
                                    // The adapter's progress is scaled to 90% of one document's
                                    // share, then placed within the current model's share of the
                                    // batch. Example: a batch of 4 models, the second model
                                    // (published.Count 2), 2 documents, i = 1 and progress 0.5
                                    // give (1 + 0.45) / 2 = 0.725, and overall (1 + 0.725) / 4 =
                                    // 0.43125.
                                    var documentProgress = (processedDocuments + (progress * 0.9)) / documents.Count;
                                    ProgressChanged?.Invoke(this, ((published.Count - 1) + documentProgress) / batchModelCount);
                                    HostExecute.Yield();
                                };

                            adapter.TaskChanged += (sender, task) =>
                                {
                                    TaskChanged?.Invoke(this, task);
                                    HostExecute.Yield();
                                };
                            adapter.Publish(doc, project, modelInfo);
                        }
                    }

                    }
                    finally
                    {
                    Logger.Info("Close document " + document.PathName);
                    // Closed without saving in every outcome, before the using block disposes it.
                    document.Close(false);
                    }
                }

                Logger.Info("Finished Publishing: Project: '{0}', Model: '{1}', Version: '{2}'", project.Name, model.Name, model.Version.Name);
            }
            catch (Exception ex)
            {
                Logger.Error("Error publishing: {0}/{1}/{2}\r\n{3}", project.Name, model.Name, model.Version.Name, ex);
            }
        }

        /// <summary>
        /// Searches the model and its linked models by location, ignoring case. Union drops
        /// repeated entries, but two distinct entries with the same location make SingleOrDefault
        /// throw, and the caller's catch then ends publishing of that model.
        /// </summary>
        private ModelInfo GetModelInfo(ModelInfo model, string path)
        {
            var viableModels = new[] { model };
            if (model.LinkedModels != null)
            {
                viableModels = viableModels.Union(model.LinkedModels).ToArray();
            }

            return viableModels.SingleOrDefault(lm => lm.Location.Equals(path, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Task dialogs are closed by overriding their result. Among other dialogs, only the one
        /// whose help id equals the constant below gets further handling: a background task calls
        /// HandleDialog up to three times, one second apart, and stops at the first success.
        /// </summary>
        private void SuppressDialogs(object sender, DialogBoxShowingEventArgs args)
        {
            var helpId = args.HelpId.ToString();

            var taskArgs = args as TaskDialogShowingEventArgs;

            if (taskArgs != null)
            {
                Logger.Info("Suppress TaskDialog({0}, {1}) [HelpId: {2}, Cancellable: {3}, DialogId: {4}, Message: {5}]", sender, args, helpId, args.Cancellable, taskArgs.DialogId, taskArgs.Message);
                taskArgs.OverrideResult((int)TaskDialogResult.Close);
            }

            else if (args != null)
            {
                Logger.Info("Suppress DialogBox({0}, {1}) [HelpId: {2}, Cancellable: {3}]", sender, args, helpId, args.Cancellable);

                const string hpUpdateDialogHelpId = @"1011";

                if (helpId == hpUpdateDialogHelpId)
                {
                    Task.Run(() =>
                        {
                            // try to close upto 3 retries
                            for (int i = 0; i < 3; i++)
                            {
                                // try to close dialog
                                if (DialogUtilities.HandleDialog())
                                    break;
                                else
                                    System.Threading.Thread.Sleep(1000);
                            }
                        });
                }
            }
            else
            {
                Logger.Info("Suppress Unknown({0}, {1} ({2})) [HelpId: {3}, Cancellable: {4}]", sender, args, args.GetType().Name, helpId, args.Cancellable);
            }
        }
    }
}
