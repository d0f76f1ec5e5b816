/*
 * Pushes parameter values from the project service back into an open Revit document.
 * InitializeUpdateInfo asks the service for the list of update batches for a model version and
 * groups them into fetch-sized requests. LoadBatches fetches each request's data on a background
 * task and adds the results to a shared concurrent queue. Process drains that queue on the calling
 * thread, writing each category's items in its own Transaction inside one TransactionGroup.
 * Per-parameter results go to the "ParameterUpdates" log, and Abort stops work through a reset
 * event and a cancellation token that the loops poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Extensions;
using Assemble.Publisher.Common;
using Assemble.Publisher.Revit.Wrappers;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Revit.DB;
using NLog;
using EventArgs = System.EventArgs;

namespace Assemble.Publisher.Revit
{
    /// <summary>
    /// Implements the Synchronize model processor: a caller may call GetCategoryCount first, then
    /// Process, with Abort usable from another thread while Process runs.
    /// </summary>
    public class UpdateModelProcessor : IModelProcessor
    {
        private readonly RevitDocument _document;
        private readonly IProjectService _service;
        private UpdateDto _updateInfo;
        /// <summary>
        /// Separate NLog logger that records one line per attempted parameter change, apart from
        /// the class's diagnostic Logger.
        /// </summary>
        private readonly NLog.Logger _updatesLogger;
        private string _syncDescription;

        /// <summary>
        /// Arguments: {0} element id, {1} parameter name, {2} old value, {3} new value, {4} "Type"
        /// or "Instance", which comes first in the output.
        /// </summary>
        private const string SucccessUpdateLogItemFormat =
            "{4,-15} Id: {0, -10}  Parameter: {1, -50} updated from {2, -40} to {3} ";

        /// <summary>
        /// Arguments: {0} element id, {1} parameter name, {2} "reason: ..." or empty, {3} "Type" or
        /// "Instance".
        /// </summary>
        private const string FaileUpdateLogItemFormat = "{3, -15} Id: {0, -10} Parameter: {1, -50} unable to update {2}";

        public UpdateModelProcessor(RevitDocument document, IProjectService service)
        {
            _document = document;
            _service = service;
            // The logger is looked up by name, so NLog configuration decides where the update
            // audit lines are written.
            _updatesLogger = LogManager.GetLogger("ParameterUpdates");
        }

        /// <summary>
        /// Returns the batches grouped into requests, caching the server's batch list per model
        /// version so GetCategoryCount followed by Process fetches it only once.
        /// </summary>
        private List<List<UpdateQueryInfoItem>> InitializeUpdateInfo(ModelVersionDto modelVersion,
            PublisherConfiguration configuration)
        {
            try
            {
                // The server is only asked again when nothing is cached yet or the model version
                // id has changed; the short-circuit keeps _updateInfo from being read before it
                // was first set.
                if (_updateBatches == null || _updateInfo.QueryInfo.ModelVersionId != modelVersion.Id)
                {
                    // Counters are cleared only when a new batch list is fetched;
                    // _batchesProcessed is also cleared below on every call.
                    _batchCount = 0;
                    _batchesProcessed = 0;
                    _categoryCount = 0;
                    _updateInfo = new UpdateDto();
                    _queryInfo = new UpdateQueryInfo
                    {
                        SyncInfo = configuration.SyncInfo,
                        ModelVersionId = modelVersion.Id
                    };
                    _updateInfo.QueryInfo = _queryInfo;
                    // For example, a SyncType of Everything gives "Synchronizing everything,
                    // Model: P/M Version: V"; otherwise the text names the takeoff view and
                    // whether columns are included.
                    _syncDescription = string.Format("Synchronizing {3},  Model: {0}/{1} Version: {2}",
                        modelVersion.ProjectName, modelVersion.ModelName, modelVersion.Name,
                        configuration.SyncInfo.SyncType == Domain.Entities.Sync.SyncType.Everything
                            ? "everything"
                            : configuration.SyncInfo.SyncFromViewType == Domain.Entities.Sync.SyncFromViewType.Family
                                ? $"instances and types from view: {configuration.SyncInfo.TakeoffViewName}"
                                : $"instances, types, and columns from view: {configuration.SyncInfo.TakeoffViewName}");

                    Logger.Trace("Retrieving update batches");
                    // The query is serialized into a DtoStream before it is passed to the service
                    // call.
                    var stream = new DtoStream<UpdateQueryInfo>();
                    stream.WriteDto(_queryInfo);
                    _updateBatches = _service.GetSynchronizationBatches(stream)
                        .ToList();
                    Logger.Trace("Retrieved {0} batches from server", _updateBatches.Count());

                    // An empty first fetch returns no requests, so Process sees a batch count of
                    // zero and its loop never runs.
                    if (!_updateBatches.Any())
                        return new List<List<UpdateQueryInfoItem>>();
                }

                // Reset every flag so that a repeated call, such as Process after
                // GetCategoryCount, groups the whole cached list again.
                _updateBatches.ForEach(x => x.IsComplete = false);
                _batchesProcessed = 0;

                var output = new List<List<UpdateQueryInfoItem>>();


                // The do-while adds the first group even when it is empty. A cached but empty
                // batch list therefore yields one empty request.
                var nextBatch = GetNextBatch(_queryInfo.MinFetchSize);
                do
                {
                    output.Add(nextBatch);
                    nextBatch = GetNextBatch(_queryInfo.MinFetchSize);
                } while (nextBatch.Any());

                // _batchCount counts grouped requests, not raw batches. It is what Process
                // compares _batchesProcessed against.
                _batchCount = output.Count;
                // Distinct category names across all raw batches, whatever the grouping.
                _categoryCount = _updateBatches.GroupBy(x => x.CategoryName).Count();

                return output;
            }
            catch (Exception e)
            {
                // Listeners are told about the failure before the exception is rethrown to the
                // caller.
                UploadFailed?.Invoke(e);
                throw;
            }
        }

        /// <summary>
        /// Builds a query that copies the shared sync settings but carries only this request's
        /// batch items, then runs the blocking service call on a task.
        /// </summary>
        private async Task<UpdateDto> GetNextUpdatesAsync(List<UpdateQueryInfoItem> batches)
        {
            Logger.Trace("Getting next batch of updates asynchronously");
            var queryInfo = new UpdateQueryInfo
            {
                SyncInfo = _queryInfo.SyncInfo,
                ModelVersionId = _queryInfo.ModelVersionId,
                MinFetchSize = _queryInfo.MinFetchSize,
                UpdateQueryInfoItems = batches
            };

            var stream = new DtoStream<UpdateQueryInfo>();
            stream.WriteDto(queryInfo);

            return await
                Task.Factory.StartNew(
                    () => _service.GetSynchronizationData(stream),_cts.Token);
        }

        /// <summary>
        /// Greedily takes incomplete batches in order, marking each as complete, until their
        /// MutableValueCount sum exceeds minFetchSize. With minFetchSize 100 and counts 40, 50, 30,
        /// the group holds all three (sum 120). A CategorySplit batch closes the group before
        /// itself and after itself, so it always travels alone.
        /// </summary>
        private List<UpdateQueryInfoItem> GetNextBatch(int minFetchSize)
        {
            var count = 0;
            var updates = _updateBatches.Where(x => !x.IsComplete).ToList();
            var output = new List<UpdateQueryInfoItem>();
            for (var i = 0; i < updates.Count; i++)
            {
                var batch = updates[i];
                output.Add(batch);
                batch.IsComplete = true;
                count += batch.MutableValueCount;
                if (count > minFetchSize || batch.CategorySplit)
                {
                    break;
                }

                // Looking one batch ahead keeps a split batch from being appended to the group
                // being built.
                var nextBatch = i < updates.Count - 1 ? updates[i + 1] : null;
                if (nextBatch != null && nextBatch.CategorySplit) break;
            }
            return output;
        }

        /// <summary>
        /// Runs one synchronization. Exceptions are reported through the error events and
        /// UploadFailed rather than being thrown, and the completion line is always written to the
        /// update log.
        /// </summary>
        public void Process(ModelVersionDto modelVersion, PublisherConfiguration configuration)
        {
            OnUploadingModel();
            try
            {
                _document.Configuration = configuration;
                // Both cancel signals are renewed here, so a processor that was aborted can run
                // again.
                _cancelEvent.Reset();
                _cts = new CancellationTokenSource();

                var batches = InitializeUpdateInfo(modelVersion, configuration);
                _updatesLogger.Trace(_syncDescription);
                Logger.Trace("Queuing {0} update batches.", batches.Count);

                // A fresh queue each run keeps results from an earlier run out of this one.
                _taskQueue = new ConcurrentQueue<UpdateDto>();

                // The task is not awaited. Fetching runs in the background while the loop below
                // consumes results as they arrive.
                LoadBatches(batches);


                Logger.Trace("Starting processing of updates: {0} tasks in {1} batches",
                    _taskQueue.Count, _batchCount);

                // Only RevitCategory entries can be matched by name against the incoming category
                // names.
                var categories = _document.Categories.Where(x => x is RevitCategory).Cast<RevitCategory>().ToList();
                // Holds the most recent category match so that consecutive item lists for the same
                // category skip the lookup.
                RevitCategory category = null;

                // All per-category transactions are grouped so the whole sync can be assimilated
                // or rolled back together at the end.
                using (var txGroup = new TransactionGroup(_document.Document, "Assemble Sync"))
                {
                    txGroup.Start();

                    // Polls until every request has been applied or cancellation happens. A
                    // failure in LoadBatches cancels _cts, which also ends this loop.
                    while (!_cts.IsCancellationRequested && _batchesProcessed < _batchCount && !CheckCancelSet())
                    {
                        UpdateDto updates;
                        if (!_taskQueue.TryDequeue(out updates))
                            Thread.Sleep(100);
                        else
                        {
                            Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());
                            
                            foreach (var items in updates.DataItemLists)
                            {
                                // Category names are compared ignoring case under the current
                                // culture.
                                if (category == null || !category.Name.Equals(items.CategoryName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    OnExtractingCategory(items.CategoryName);
                                    category = categories.FirstOrDefault(
                                        c => c.Name.Equals(items.CategoryName, StringComparison.CurrentCultureIgnoreCase));
                                    if (category == null)
                                    {
                                        OnErrorUploadingModel(new UpdateCategoryNotFoundException(items.CategoryName));
                                        // category stays null here, so the next item list does its
                                        // own lookup instead of using a stale match.
                                        continue;
                                    }
                                }
                                using (var transaction =
                                    new Transaction(_document.Document, $"Assemble Sync: {category.Name}"))
                                {
                                    Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());
                                    Logger.Debug("Starting transaction: {0} - {1}", transaction.GetName(),
                                        transaction.Start());                                    
                                    // A true result means cancellation was seen. Leaving the loop
                                    // skips Commit, and the transaction is disposed uncommitted.
                                    if (ProcessUpdates(items, category))
                                    {
                                        break;
                                    }
                                    Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());
                                    Logger.Debug("Committing transaction: {0} - {1}", transaction.GetName(),
                                        transaction.Commit());                                                                        
                                    // A commit that does not end in Committed status is only
                                    // logged; processing goes on with the next item list.
                                    if (transaction.GetStatus() != TransactionStatus.Committed)
                                    {
                                        Logger.Debug(
                                            $"Committing transaction: {transaction.GetName()}, caused a problem and didn't committ");
                                    }
                                }
                            }
                            // Counted even when an item list was skipped or the loop was broken by
                            // cancellation.
                            _batchesProcessed++;
                            Logger.Debug("Batch {0} of {1} processed", _batchesProcessed, _batchCount);
                        }
                    }
                    
                    Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());

                    // Assimilate merges the group's transactions into one undo step. An abort
                    // rolls back every change made in this run.
                    if (!CheckCancelSet())
                    {
                        Logger.Debug("Comitting transaction group: {0} - {1}", txGroup.GetName(), txGroup.Assimilate());
                    }
                    else
                    {
                        Logger.Debug("Cancelling transaction group: {0} - {1}", txGroup.GetName(), txGroup.RollBack());
                    }

                }
                // A background fetch failure already raised UploadFailed, so the completion event
                // is withheld.
                if(!_errorGettingBatch)
                    OnUploadedModel();
            }
            catch (Exception err)
            {
                Logger.Error(err, "Error syncing");
                OnErrorUploadingModel(err);
                UploadFailed?.Invoke(err);
            }
            finally
            {
                _updatesLogger.Trace("Completed " + _syncDescription);
            }
        }

        

        /// <summary>
        /// Set by Abort and polled through CheckCancelSet by both the processing loop and the
        /// background fetch.
        /// </summary>
        private readonly ManualResetEventSlim _cancelEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Cancelled by Abort, by CheckCancelSet, or when a fetch fails. The processing loop reads
        /// it to stop.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Shared between the background fetch, which enqueues, and Process, which dequeues.
        /// </summary>
        private ConcurrentQueue<UpdateDto> _taskQueue;
        /// <summary>
        /// Cached raw batch list from the server. Each item's IsComplete flag marks whether
        /// GetNextBatch has grouped it yet.
        /// </summary>
        private IEnumerable<UpdateQueryInfoItem> _updateBatches;
        private UpdateQueryInfo _queryInfo;
        private int _batchCount;
        private int _batchesProcessed;
        private int _categoryCount;
        /// <summary>
        /// Written by the background fetch and read by Process after the loop, to decide whether to
        /// raise UploadedModel.
        /// </summary>
        private bool _errorGettingBatch;

        /// <summary>
        /// Applies one item list to elements of the given category. It returns true as soon as
        /// cancellation is seen and false when the list is finished.
        /// </summary>
        private bool ProcessUpdates(UpdateItemList updates, RevitCategory category)
        {
            if (CheckCancelSet())
                return true;

            // One bulk collector call over all source ids in the list, limited to the category,
            // saves a separate lookup for most items.
            var filter = new ElementCategoryFilter(new ElementId(category.Id));

            var elementDic = new FilteredElementCollector(_document.Document,
                updates.Select(x => new ElementId((int)x.SourceId)).ToList())
                .WherePasses(filter).ToElements()
                .ToDictionary(x => x.Id.IntegerValue, x => x);

            foreach (var update in updates)
            {
                if (CheckCancelSet())
                    return true;

                Element element = null;
                // Ids missing from the bulk result, including elements outside the category, are
                // tried again by id alone.
                if(!elementDic.TryGetValue((int)update.SourceId,out element))
                    element = _document.GetElement(new ElementId((int)update.SourceId));

                // When a UniqueId is supplied it wins over the numeric id: a missing element or
                // one whose UniqueId differs is looked up by UniqueId.
                if (!string.IsNullOrWhiteSpace(update.UniqueId))
                {
                    if (element == null || element.UniqueId != update.UniqueId)
                        element = _document.GetElement(update.UniqueId);
                }

                using (element)
                {
                    OnExtractingObject();

                    // Elements that cannot be found are skipped silently, after the progress event
                    // has fired.
                    if (element == null)
                        continue;

                    // A non-empty TypeName that differs from the element's name renames the
                    // element. A failed rename is reported and the parameter updates still go
                    // ahead.
                    if (!string.IsNullOrEmpty(update.TypeName) && !update.TypeName.Equals(element.Name))
                    {
                        try
                        {
                            var typeName = element.Name;
                            element.Name = update.TypeName;
                            LogSuccessfulUpdate(element.Id.IntegerValue, "Type Name", typeName, update.TypeName, true);
                        }
                        catch (Exception e)
                        {
                            HandleException(element, "Type Name", update.TypeName, e);
                        }
                    }

                    var revitObject = new RevitObject(_document, element, category.BuiltInParameters, null, false);

                    foreach (var u in update.Updates)
                    {
                        if (CheckCancelSet())
                            return true;

                        // The update key is either a parameter name or a name together with its
                        // type in parentheses.
                        var key = u.Key;

                        // Matches writable parameters whose name equals the key, or whose name and
                        // "(SourceParameterType)" both appear in it. For example, the key "Width
                        // (Length)" matches a parameter Width whose type is Length.
                        var parameters = (revitObject.Parameters.Union(revitObject.AdditionalParameters)
                            .Where(p => !p.IsReadOnly && (p.Name == key || (key.Contains(p.Name) && key.Contains("(" + p.SourceParameterType + ")"))))
                            .Cast<RevitParameter>()).ToArray();

                        // With no direct match, the key is compared again after SplitCamelCase.
                        if (parameters == null || !parameters.Any())
                        {
                            parameters = (revitObject.Parameters.Union(revitObject.AdditionalParameters)
                                .Where(p => {
                                    return !p.IsReadOnly && p.Name == key.SplitCamelCase();
                                })
                                .Cast<RevitParameter>()).ToArray();
                        }

                        if (parameters != null)
                        {
                            var list = u.Value;
                            bool attached = false;
                            foreach (var parameter in parameters)
                            {
                                if (parameter != null)
                                {
                                    // Picks the first supplied value with the same IsCustom flag
                                    // whose type is blank or equals the parameter's type, ignoring
                                    // case.
                                    var value = list.FirstOrDefault(x => parameter.IsCustom == x.IsCustom && (string.IsNullOrWhiteSpace(x.SourceParameterType) || x.SourceParameterType.Equals(parameter.SourceParameterType,StringComparison.InvariantCultureIgnoreCase)));
                                    
                                    // YesNo parameters take "Yes"/"No" text, so the numeric forms
                                    // "0" and "1" are turned into that text first; other values
                                    // pass through unchanged.
                                    if(value != null && parameter.SourceParameterType == "YesNo")
                                    {
                                        if ("0".Equals(value.Value))
                                            value.Value = "No";
                                        else if ("1".Equals(value.Value))
                                            value.Value = "Yes";
                                    }

                                    if (value != null)
                                    {
                                        try
                                        {
                                            // While the handler is attached, the parameter's
                                            // Updated event passes its saved or failed result to
                                            // ParameterOnUpdated for the update log.
                                            if (!attached)
                                            {
                                                parameter.Updated += ParameterOnUpdated;
                                                attached = true;
                                            }
                                            var oldValue = parameter.Value;
                                            
                                            // A value is written only when it differs from the
                                            // current one, which keeps unchanged parameters out of
                                            // the transaction and the log.
                                            if ((oldValue != null && !oldValue.Equals(value.Value))||oldValue == null && value.Value != null)
                                            {
                                                // The referenced category is set before Value, since
                                                // the setter may need it to resolve the value.
                                                parameter.SetValueReferencedCategory = value.ReferencedCategory;
                                                parameter.Value = value.Value;
                                            }
                                        }
                                        catch (Exception err)
                                        {
                                            HandleException(element, u, err, value,parameter);
                                        }
                                        finally
                                        {
                                            // Detaching in finally runs whether the set succeeded
                                            // or threw.
                                            parameter.Updated -= ParameterOnUpdated;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a failed dictionary update into the string form used by the main overload, through
        /// UpdateValue's ToString.
        /// </summary>
        private void HandleException(Element element,KeyValuePair<string,List<UpdateValue>> update,Exception err, UpdateValue updateValue, RevitParameter parameter)
        {
            HandleException(element, update.Key, ((object) updateValue).ToString(), err,parameter);
        }


        /// <summary>
        /// Raises ErrorUploadingModel, writes a diagnostic line and adds a failure line to the
        /// update log. Format and argument errors log only their message; any other exception logs
        /// its full text.
        /// </summary>
        private void HandleException(Element element, string name, string value, Exception err, RevitParameter parameter = null)
        {
            OnErrorUploadingModel(new UpdateObjectErrorException(
                $"Could not update property {name} to '{value}' for object {element.Id.IntegerValue}, {err.Message}."));
            Logger.Info("Could not update object {0}: {1} = [{2}].  Error: {3}", element.Id.IntegerValue, name, value,
                err is FormatException || err is ArgumentException ? err.Message : err.ToString());
            // With a parameter, the log line takes its source id and type flag; without one, as
            // for a type rename, the element id is used and the line is marked Type.
            if (parameter != null)
                LogUnableToUpdate(parameter, err.Message);
            else
                LogUnableToUpdate(element.Id.IntegerValue, name, true, err.Message);
            
        }
        /// <summary>
        /// Fetches each request one after another on a thread-pool task and enqueues the results in
        /// order. It stops early on abort or on the first failure.
        /// </summary>
        private Task LoadBatches(List<List<UpdateQueryInfoItem>> batches)
        {
            return Task.Run( async () =>
            {
                _errorGettingBatch = false;
                foreach (var batch in batches)
                {
                    try
                    {
                        // Checked before each fetch, so an abort stops fetching after the request
                        // already in progress.
                        if (_cancelEvent.IsSet)
                            return;

                        var updates = await GetNextUpdatesAsync(batch);

                        _taskQueue.Enqueue(updates);

                    }
                    catch (Exception e)
                    {
                        Logger.Error(e,"Got an exception");
                        UploadFailed?.Invoke(e);
                        // The flag and the token together make Process stop polling and skip its
                        // completion event.
                        _errorGettingBatch = true;
                        _cts.Cancel();
                        return;
                    }
                }
            });
        }



        /// <summary>
        /// Each call that finds the abort event set logs the cancellation, cancels _cts and raises
        /// CanceledProcessing, so the event can be raised more than once in a single run.
        /// </summary>
        private bool CheckCancelSet()
        {
            if (_cancelEvent.IsSet)
            {
                _updatesLogger.Trace($"Canceled {_syncDescription}");
                _cts.Cancel();
                OnCanceledProcessing();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only updates with a known outcome are logged: Saved true logs the old and new values,
        /// Saved false logs the failure message, and a null Saved logs nothing.
        /// </summary>
        private void ParameterOnUpdated(object sender, Wcf.Contracts.EventArgs.ParameterUpdatedEventArgs parameterUpdatedEventArgs)
        {
            var parameter = sender as RevitParameter;

            if (parameter != null)
            {
                if (parameterUpdatedEventArgs.Saved.HasValue)
                {
                    if (parameterUpdatedEventArgs.Saved.Value)
                    {
                        LogSuccessfulUpdate(parameter.SourceId, parameter.Name, parameterUpdatedEventArgs.PreviousValue,
                            parameterUpdatedEventArgs.NewValue, parameter.ElementIsType);
                    }
                    else
                    {
                        LogUnableToUpdate(parameter,parameterUpdatedEventArgs.Message);
                    }
                }
            }
        }


        /// <summary>
        /// isType selects the "Type" or "Instance" label at the start of the line.
        /// </summary>
        private void LogSuccessfulUpdate(int sourceId, string name, object previousValue, object newValue, bool isType)
        {
            _updatesLogger.Trace(string.Format(SucccessUpdateLogItemFormat, sourceId, name, previousValue, newValue,
                isType ? "Type" : "Instance"));
        }

        private void LogUnableToUpdate(RevitParameter parameter, string message = null)
        {
            LogUnableToUpdate(parameter.SourceId, parameter.Name, parameter.ElementIsType, message);
        }

        /// <summary>
        /// A blank message leaves the reason column empty instead of writing "reason: ".
        /// </summary>
        private void LogUnableToUpdate(int sourceId, string parameterName, bool elementIsType, string message = null)
        {
            _updatesLogger.Trace(string.Format(FaileUpdateLogItemFormat, sourceId, parameterName,
                string.IsNullOrWhiteSpace(message) ? string.Empty : "reason: " + message, elementIsType ? "Type" : "Instance"));
        }

        /// <summary>
        /// Has the side effect of fetching and caching the batch list, so a later Process for the
        /// same model version reuses it.
        /// </summary>
        public int GetCategoryCount(ModelVersionDto modelVersion, PublisherConfiguration configuration)
        {
            InitializeUpdateInfo(modelVersion, configuration);
            return _categoryCount;
        }

        /// <summary>
        /// Sets the event that CheckCancelSet polls and cancels pending fetches. _cts is never
        /// recreated here; Process resets the event and recreates _cts at the start of each run.
        /// </summary>
        public void Abort()
        {
            _cancelEvent.Set();
            _cts.Cancel();
        }

        public event EventHandler<ErrorEventArgs> ErrorUploadingModel;

        protected virtual void OnErrorUploadingModel(Exception e)
        {
            EventHandler<ErrorEventArgs> handler = ErrorUploadingModel;
            handler?.Invoke(this, new ErrorEventArgs(e));
        }

        public event EventHandler<Wcf.Contracts.EventArgs.CategoryNameEventArgs> ExtractingCategory;

        protected virtual void OnExtractingCategory(string categoryName)
        {
            ExtractingCategory?.Invoke(this, new Wcf.Contracts.EventArgs.CategoryNameEventArgs(categoryName));
        }

        public event EventHandler<EventArgs> ExtractingObject;

        private void OnExtractingObject()
        {
            EventHandler<EventArgs> handler = ExtractingObject;
            handler?.Invoke(this, new EventArgs());
        }

        public event EventHandler<EventArgs> UploadedModel;

        protected virtual void OnUploadedModel()
        {
            EventHandler<EventArgs> handler = UploadedModel;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public event Action<Exception> UploadFailed;

        public event EventHandler<EventArgs> UploadingModel;

        protected virtual void OnUploadingModel()
        {
            EventHandler<EventArgs> handler = UploadingModel;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<Wcf.Contracts.EventArgs.CategoryNameEventArgs> UploadedCategory;

        protected virtual void OnUploadedCategory(string categoryName)
        {
            UploadedCategory?.Invoke(this, new Wcf.Contracts.EventArgs.CategoryNameEventArgs(categoryName));
        }

        public event EventHandler<EventArgs> ProcessingModel;

        /// <summary>
        /// Fixed value that marks this class as the synchronizing processor.
        /// </summary>
        public ModelProcessorType ProcessorType
        {
            get { return ModelProcessorType.Synchronize; }
        }

        protected virtual void OnProcessingModel()
        {
            ProcessingModel?.Invoke(this, new EventArgs());
        }

        public event EventHandler<Wcf.Contracts.EventArgs.CategoryNameEventArgs> UploadingCategory;

        protected virtual void OnUploadingCategory(string categoryName)
        {
            UploadingCategory?.Invoke(this, new Wcf.Contracts.EventArgs.CategoryNameEventArgs(categoryName));
        }

        public event EventHandler<EventArgs> CanceledProcessing;

        protected virtual void OnCanceledProcessing()
        {
            CanceledProcessing?.Invoke(this, new EventArgs());
        }

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Receives Revit's commit and rollback callbacks for a transaction and writes them to the
    /// debug log. It keeps the group it was given but does not read it in these callbacks.
    /// </summary>
    internal class TransactionFinalizer : ITransactionFinalizer
    {
        private readonly TransactionGroup _txGroup;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public TransactionFinalizer(TransactionGroup txGroup)
        {
            _txGroup = txGroup;
        }

        public void OnCommitted(Document document, string strTransactionName)
        {
            Logger.Debug($"{strTransactionName} transaction committed: ");
        }

        public void OnRolledBack(Document document, string strTransactionName)
        {
            Logger.Debug($"{strTransactionName} transaction rolledback: ");
        }
    }
}
