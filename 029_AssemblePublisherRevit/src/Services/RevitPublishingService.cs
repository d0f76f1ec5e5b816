/*
 * Runs an unattended batch publish inside Revit: every model of every project in the batch is
 * opened and split into host and linked documents, and each document the batch lists is uploaded
 * through a fresh UnattendedRevitAdapter. PublishAsync owns the run-wide state: the dialog
 * suppression hook, a keep-alive loop and a linked cancellation source. It tears all of these down
 * in its finally block. Publish handles one model and relays adapter progress and task text
 * through this class's events, scaling progress across the whole batch. A failure inside one model
 * is logged, and the loop moves on to the next model.
 */
using Assemble.Api.Projects;
using Assemble.Api.Publish;
using Assemble.Api.Publishing;
using Assemble.Api.Services;
using Assemble.Public.Data.Projects;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Extensions;
using Assemble.Common.Publisher;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Service;
using Assemble.Publisher.Revit.Wrappers;
using Document = Autodesk.Revit.DB.Document;
using Assemble.Domain.Utility;

namespace Assemble.Publisher.Revit.Services
{
    public class RevitPublishingService : IPublishingService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly UIControlledApplication _application;

        private AssemblePublishingClient PublishingClient { get; set; }

        public RevitPublishingService(UIControlledApplication application)
        {
            _application = application;
            // Built once per service and shared by every PublishModel this service creates; the
            // version passed is this assembly's file version.
            PublishingClient = new AssemblePublishingClient(AddInHostInfo.CurrentHostInfo, FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        private UIApplication UIApplication
        {
            // Obtains the UIApplication by invoking the non-public getUIApplication method on the
            // controlled application through reflection, resolving it again on every access.
            get { return (UIApplication) _application.GetType().GetMethod("getUIApplication", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_application, null); }
        }

        public Task PublishAsync(BatchInfo batch, CancellationToken cancellation)
        {
            return HostExecute.InvokeAsync(() =>
            {
                // Hooked before any model opens so that dialogs raised while loading are answered
                // by SuppressDialogs; the finally block removes it.
                _application.DialogBoxShowing += SuppressDialogs;
                ProgressChanged?.Invoke(this, 0.0);

                var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                var idleToken = cancellationSource.Token;

                // Background loop that calls DialogUtilities.PreventIdle every 30 seconds until
                // the linked token is cancelled. A cancelled delay is absorbed and the while
                // condition then ends the loop, so the Cancel in the finally block is what stops
                // it.
                var ignore = Task.Run(async () =>
                {
                    while (!idleToken.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(30000, idleToken);
                            DialogUtilities.PreventIdle();
                        }
                        catch (TaskCanceledException)
                        {
                            //absorb this
                        }
                    }
                }, cancellation);

                try
                {
                    var published = new List<FileInfo>();
                    foreach (var project in batch.Projects)
                    {
                        foreach (var model in project.Models)
                        {
                            // Only the caller's token is checked between models. A cancellation
                            // throws into the catch below, which ends the run without raising the
                            // finish events.
                            cancellation.ThrowIfCancellationRequested();
                            Publish(batch, project, model, published, cancellationSource.Token);

                            ModelCompleted?.Invoke(this, published.Count);
                        }
                    }

                    ProgressChanged?.Invoke(this, 1.0);
                    TaskChanged?.Invoke(this, "Publish Finished");
                }
                catch
                {
                    // Any exception out of the loop stops here and is not rethrown from this
                    // lambda; cancelling the linked source also stops the keep-alive loop.
                    cancellationSource.Cancel();
                }
                finally
                {
                    cancellationSource.Cancel();
                    cancellationSource.Dispose();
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
                // The check runs before the add, so a path already in the list is skipped (full
                // paths compared ignoring case). Every model is still added, including skipped
                // repeats, so published.Count equals the number of models visited; it feeds
                // ModelCompleted and the progress formula.
                bool wasPublished = published.Any(p => p.FullName.Equals(modelFile.FullName, StringComparison.InvariantCultureIgnoreCase));
                published.Add(modelFile);

                if (wasPublished)
                {
                    //this model has already been published.  Just skip it.
                    return;
                }

                // Total model count across the batch, used as the denominator for overall
                // progress.
                var batchModelCount = batch.Projects.Sum(p => p.Models.Count);

                var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(model.Location);

                Logger.Info("Open Revit doc " + model.Location);
                
                // Lets a workshared local file be opened by a user other than its owner while the
                // file stays attached to its central model.
                var opts = new OpenOptions
                {
                    AllowOpeningLocalByWrongUser = true,
                    DetachFromCentralOption = DetachFromCentralOption.DoNotDetach
                };
                // The finally below closes the document without saving, whether or not publishing
                // succeeded.
                using (var doc = UIApplication.Application.OpenDocumentFile(modelPath, opts))
                try
                {
                    HostExecute.Yield();

                    var sheetsSelection = new RevitSheetsSelection
                    {
                        SelectedSheetSet = batch.PublishAllSheets ? SheetSet.AllSheets : SheetSet.NoSheets
                    };

                    Logger.Info("Publishing " + sheetsSelection.SelectedSheetSet.Name);
                    var documents = RevitDocuments.GetAllDocuments(doc, sheetsSelection);
                    var publishModel = new PublishModel("Revit", documents, PublishingClient, true)
                    {
                        CanApplyVisibilityOverrides = true,
                        ApplyVisibilityOverrides = batch.ApplyVisibilityOverrides
                    };

                    Logger.Info($"Log in to site {batch.Site.Url}, {batch.Site.EmailAddress}");

                    var cookies = batch.Cookies;
                    // Stored cookies, when present, have each key and value decrypted and become
                    // the auth for a connection to the batch site's API URL. With no cookies,
                    // SelectedConnection is left as it is before Connect.
                    if (cookies != null && cookies.Count > 0)
                    {
                        var ck = cookies.ToDictionary(cookie => cookie.Key.Decrypt(), cookie => cookie.Value.Decrypt());
                        publishModel.Connection.SelectedConnection = new ConnectionInfo
                        {
                            Server = publishModel.Connection.GetApiUrl(batch.Site.Url.ToString()).ToString(),
                            AuthCookies = ck,
                            Email = batch.Site.EmailAddress
                        };   
                    }

                    // Both a failed connect and a null project list throw here; the outer catch
                    // logs the error, and the rest of this model is skipped.
                    if (publishModel.Connection.Connect() != ConnectResult.Success)
                    {
                        throw new InvalidOperationException("Error connecting");
                    }

                    var projects = publishModel.GetAssembleProjects();

                    if (projects == null)
                    {
                        throw new InvalidOperationException("Error connecting");
                    }

                    Logger.Info($"Connected, processing {documents.Count} docs");
                    for (int i = 0; i < documents.Count; i++)
                    {
                        var d = documents[i];
                        // Per-iteration copy of i captured by the progress handler, so each
                        // handler uses its own document's index.
                        int processedDocuments = i;
                        var modelInfo = GetModelInfo(model, d.FilePath);
                        // Documents whose file path matches neither the batch model nor one of its
                        // linked models are skipped.
                        if (modelInfo == null)
                        {
                            Logger.Info("Skipping Linked Model '{0}': Not included in batch", d.FilePath);
                            continue;
                        }
                        var adapter = new UnattendedRevitAdapter(publishModel, publishModel.Connection.PublisherConfiguration);

                        adapter.ProgressChanged += (sender, progress) =>
                        {
                            // Example: the second of 4 documents (i=1) at adapter progress 0.5
                            // gives (1+0.45)/4 = 0.3625. If this is the second model visited
                            // (published.Count=2) of a 3-model batch, overall progress is
                            // (1+0.3625)/3 ≈ 0.454. The 0.9 factor means a document's own progress
                            // never fills its whole share.
                            var completionPercent = (processedDocuments + (progress * 0.9)) / documents.Count;
                            ProgressChanged?.Invoke(this, (published.Count - 1 + completionPercent) / batchModelCount);
                            HostExecute.Yield();
                        };

                        adapter.TaskChanged += (sender, task) =>
                        {
                            TaskChanged?.Invoke(this, task);
                            HostExecute.Yield(); 
                        };

                        Logger.Info("Publishing " + d.Name + " into " + project.Name);
                        adapter.Publish(d, project, modelInfo);
                    }
                }
                finally
                {
                    Logger.Info("Close document " + doc.PathName);
                    doc.Close(false);
                }

                Logger.Info("Finished Publishing: Project: '{0}', Model: '{1}', Version: '{2}'", project.Name, model.Name, model.Version.Name);
            }
            catch (Exception ex)
            {
                Logger.Error("Error publishing: {0}/{1}/{2}\r\n{3}", project.Name, model.Name, model.Version.Name, ex);
            }
        }

        /// <summary>
        /// Finds the batch entry for a document path among the model and its linked models,
        /// comparing Location to the path ignoring case. Returns null when nothing matches;
        /// SingleOrDefault throws if more than one entry matches, and Publish's catch logs that.
        /// </summary>
        private ModelInfo GetModelInfo(ModelInfo model, string path)
        {
            var allModels = new[] {model};
            if (model.LinkedModels != null)
            {
                allModels = allModels.Union(model.LinkedModels).ToArray();
            }
         
            return allModels.SingleOrDefault(lm => lm.Location.Equals(path, StringComparison.InvariantCultureIgnoreCase));
        }
        /// <summary>
        /// Answers every dialog shown during a run. Task dialogs are closed through OverrideResult;
        /// other dialogs are only logged, except the one with id "1011".
        /// </summary>
        private void SuppressDialogs(object sender, DialogBoxShowingEventArgs args)
        {
            var id = args.DialogId;

            if (args is TaskDialogShowingEventArgs ta)
            {
                Logger.Info("Suppress TaskDialog({0}, {1}) [HelpId: {2}, Cancellable: {3}, DialogId: {4}, Message: {5}]", sender, args, id, args.Cancellable, ta.DialogId, ta.Message);
                ta.OverrideResult((int) TaskDialogResult.Close);
            }
            else if (args != null)
            {
                Logger.Info("Suppress DialogBox({0}, {1}) [HelpId: {2}, Cancellable: {3}]", sender, args, id, args.Cancellable);
                if (id == "1011")
                {
                    // Polls DialogUtilities.HandleDialog once a second, up to three tries, off the
                    // event handler's thread so the handler returns at once; polling stops at the
                    // first true result.
                    Task.Run(() =>
                    {
                        //give the "are you sure" dialog 3 seconds to appear

                        for (int i = 0; i < 3; i++)
                        {
                            if (DialogUtilities.HandleDialog())
                            {
                                break;
                            }

                            Thread.Sleep(1000);
                        }
                    });
                }
            }
            else
            {
                Logger.Info("Suppress Unknown({0}, {1} ({2})) [HelpId: {3}, Cancellable: {4}]", sender, args, args.GetType().Name, id, args.Cancellable);
            }
        }

        public event EventHandler<double> ProgressChanged;
        public event EventHandler<string> TaskChanged;
        public event EventHandler<int> ModelCompleted;
    }
}
