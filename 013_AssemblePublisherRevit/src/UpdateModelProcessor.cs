/*
 * Pulls parameter updates from the Assemble server and writes them into the open Revit document.
 * InitializeUpdateInfo fetches the sync descriptors for a model version, keeps them until the
 * version changes, and groups them into fetch batches with GetNextBatch. Process then starts
 * LoadBatches on a background task, which downloads each batch and enqueues it. Meanwhile the
 * calling thread dequeues batches, resolves categories and elements, and applies values in
 * per-list transactions inside one transaction group. Cancellation is shared through _cancelEvent,
 * set by Abort, and _cts, which the loader also cancels on a failed download. InitializeUpdateInfo
 * must run before Process, because Process reads _batches, _batchCount and _syncDescription.
 */
using System.IO;
using Assemble.Api.Publish;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities.Sync;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using static Assemble.Publisher.Common.Extensions;
using Assemble.Publisher.Common.Service;
using Assemble.Publisher.Revit.Wrappers;
using Autodesk.Revit.DB;
using NLog;
using Exception = System.Exception;
using ILogger = NLog.ILogger;
using System.Collections.Concurrent;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Parameter = Autodesk.Revit.DB.Parameter;
using ErrorEventArgs = System.IO.ErrorEventArgs;
using IModelProcessor = Assemble.Publisher.Common.Service.IModelProcessor;

namespace Assemble.Publisher.Revit
{
  public class UpdateModelProcessor : IModelProcessor
  {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly RevitDocument _document;
    private readonly AssemblePublishingClient _publishingClient;
    /// <summary>
    /// Set only by Abort and reset at the start of each InitializeUpdateInfo; CheckCancelSet and
    /// the loader poll it between units of work.
    /// </summary>
    private readonly ManualResetEventSlim _cancelEvent = new(false);
    /// <summary>
    /// The LoadBatches task adds to this queue and the Process loop takes from it, so the two sides
    /// run on different threads.
    /// </summary>
    private ConcurrentQueue<UpdateRestDto> _taskQueue;
    /// <summary>
    /// Each inner list becomes one GetSynchronizationDataAsync request; built fresh on every
    /// InitializeUpdateInfo call.
    /// </summary>
    private List<List<UpdateQueryInfoItem>> _batches;
    /// <summary>
    /// Server descriptors for the current model version, reused across calls. GetNextBatch uses
    /// their IsComplete flag as a "already taken" mark.
    /// </summary>
    private IEnumerable<UpdateQueryInfoItem> _updateBatches;
    private UpdateDto _updateInfo;
    private UpdateQueryInfo _queryInfo;
    /// <summary>
    /// Process keeps looping until _batchesProcessed reaches this count, unless cancellation stops
    /// it first.
    /// </summary>
    private int _batchCount;
    private int _batchesProcessed;
    private int _categoryCount;
    private CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Written by the loader task and read by Process after its loop, to decide between raising
    /// UploadedModel and throwing.
    /// </summary>
    private bool _errorGettingBatch;
    /// <summary>
    /// A separate named logger that records a readable trail of each sync, change and failure.
    /// </summary>
    private readonly Logger _updatesLogger;
    private string _syncDescription;

    /// <summary>
    /// Placeholders: {0} element id, {1} parameter name, {2} previous value, {3} new value, {4}
    /// "Type" or "Instance".
    /// </summary>
    private const string SucccessUpdateLogItemFormat = "{4,-15} Id: {0, -10}  Parameter: {1, -50} updated from {2, -40} to {3} ";
    private const string FaileUpdateLogItemFormat = "{3, -15} Id: {0, -10} Parameter: {1, -50} unable to update {2}";

    public UpdateModelProcessor(RevitDocument document, AssemblePublishingClient publishingClient)
    {
      _document = document;
      _publishingClient = publishingClient;
      _updatesLogger = LogManager.GetLogger("ParameterUpdates");
    }

    /// <summary>
    /// Gather the necessary information for updating project information from the assemble server.
    /// </summary>
    public int InitializeUpdateInfo(ModelVersion modelVersion, PublisherConfiguration configuration)
    {
      try
      {
        // A cancelled token source cannot be un-cancelled. It is replaced here so that an earlier
        // Abort or failed load does not end this run at once.
        if (_cts.IsCancellationRequested)
        {
          _cts = new CancellationTokenSource();
        }
        _cancelEvent.Reset();
        _batches = new List<List<UpdateQueryInfoItem>>();
        //if this is the first update, or if it's a different model version than we're currently using, gather new update information from the server
        if (_updateBatches == null || _updateInfo.QueryInfo.ModelVersionId != modelVersion.Id)
        {
          // The counters and query objects are rebuilt only when descriptors are refetched. A
          // repeat call for the same version reuses the cached _updateBatches.
          _categoryCount = _batchesProcessed = _batchCount = 0;
          _updateInfo = new UpdateDto();
          _queryInfo = new UpdateQueryInfo
          {
            SyncInfo = configuration.SyncInfo,
            ModelVersionId = modelVersion.Id
          };


          // Threshold used by GetNextBatch: a batch closes once its summed MutableValueCount
          // exceeds this value.
          _queryInfo.MinFetchSize = 10000;


          _updateInfo.QueryInfo = _queryInfo;
          // {3} depends on the sync type. A model sync gives "everything"; a types-only view sync
          // gives "instances and types from view: " plus the view name.
          _syncDescription = string.Format("Synchronizing {3},  Model: {0}/{1} Version: {2}", modelVersion.ProjectName, modelVersion.ModelName, modelVersion.ModelVersionName,
              configuration.SyncInfo.SyncType == SyncType.SyncInfoModel ? "everything"
              : configuration.SyncInfo.SyncFromViewType == SyncFromViewType.TypesOnly ? $"instances and types from view: {configuration.SyncInfo.TakeoffViewName}"
              : $"instances, types, and columns from view: {configuration.SyncInfo.TakeoffViewName}");

          Logger.Trace("Retrieving update batches");

          // The async call is blocked on here. ToList keeps one materialized list, so the
          // IsComplete flags set later remain on the same item objects.
          _updateBatches = _publishingClient.PublishRestfulService.GetSynchronizationBatchesAsync(_queryInfo).ConfigureAwait(false).GetAwaiter().GetResult().ToList();

          Logger.Trace("Retrieved {0} batches from server", _updateBatches.Count());
          // With no descriptors, _batches stays empty and _batchCount stays 0, so a later Process
          // would skip its loop entirely.
          if (!_updateBatches.Any())
          {
            return 0;
          }
        }

        //reset the completion flags
        _updateBatches.ForEach(x => x.IsComplete = false);

        //initialize batches
        var batch = GetNextBatch(_queryInfo.MinFetchSize);
        // GetNextBatch marks every returned item complete, so batch[0].IsComplete is always true
        // here. The result is therefore the sum of Take from the first item of each batch.
        var count = 0;
        // Each GetNextBatch call marks at least one pending descriptor, so the loop ends once all
        // of them are taken and an empty list comes back.
        while (batch.Any())
        {
          if (batch[0].IsComplete)
          {
            count += batch[0].Take;
          }

          _batches.Add(batch);
          batch = GetNextBatch(_queryInfo.MinFetchSize);
        }

        _batchCount = _batches.Count;
        _batchesProcessed = 0;
        // Counts distinct CategoryName values among the descriptors, not the number of batches.
        _categoryCount = _updateBatches.GroupBy(x => x.CategoryName).Count();
        return count;
      }
      catch (Exception e)
      {
        // Listeners are told about the failure before the exception propagates to the caller.
        UploadFailed?.Invoke(e);
        throw;
      }
      
    }

    /// <summary>
    /// Copies the settings of _queryInfo into a new query that carries only this batch's items, so
    /// the shared _queryInfo is never changed per request.
    /// </summary>
    private async Task<UpdateRestDto> GetNextUpdatesAsync(List<UpdateQueryInfoItem> batches)
    {
      Logger.Trace("Getting next batch of updates asynchronously");
      var queryInfo = new UpdateQueryInfo
      {
        SyncInfo = _queryInfo.SyncInfo,
        ModelVersionId = _queryInfo.ModelVersionId,
        MinFetchSize = _queryInfo.MinFetchSize,
        TakeoffViewId = _queryInfo.TakeoffViewId,
        UpdateQueryInfoItems = batches
      };

      return await _publishingClient.PublishRestfulService.GetSynchronizationDataAsync(queryInfo);
    }

    /// <summary>
    /// Takes pending descriptors in order and marks each one complete. It stops once the running
    /// count exceeds minFetchSize, when the added item is a CategorySplit, or just before a
    /// CategorySplit item. Example: limit 10000 with counts 6000, 5000, 3000 gives [6000, 5000] and
    /// then [3000]. A CategorySplit item always forms a batch of its own.
    /// </summary>
    private List<UpdateQueryInfoItem> GetNextBatch(int minFetchSize)
    {
      var count = 0;
      var updateBatches = _updateBatches.Where(x => !x.IsComplete).ToList();
      var query = new List<UpdateQueryInfoItem>();
      for (var i = 0; i < updateBatches.Count; i++)
      {
        var item = updateBatches[i];
        query.Add(item);

        item.IsComplete = true;
        count += item.MutableValueCount;
        if (count > minFetchSize || item.CategorySplit)
        {
          break;
        }

        var next = i < updateBatches.Count - 1 ? updateBatches[i + 1] : null;
        if (next != null && next.CategorySplit)
        {
          break;
        }
      }

      return query;
    }

    public void Process(ModelVersion modelVersion, PublisherConfiguration configuration)
    {
      OnUploadingModel();
      try
      {
        _document.Configuration = configuration;

        _updatesLogger.Trace(_syncDescription);
        Logger.Trace("Queuing {0} update batches.", _batches.Count);

        _taskQueue = new ConcurrentQueue<UpdateRestDto>();

        // The returned task is not awaited. Downloads proceed on the thread pool while the loop
        // below polls the queue.
        LoadBatches(_batches);

        Logger.Trace("Starting processing of updates: {0} tasks in {1} batches", _taskQueue.Count, _batchCount);

        // Only RevitCategory entries take part; they are matched to server lists by
        // case-insensitive name.
        var categories = _document.Categories.Where(x => x is RevitCategory).Cast<RevitCategory>().ToList();
        RevitCategory category = null;
        // The per-list transactions run inside this group, which is either assimilated into one
        // undo entry or rolled back at the end.
        using (TransactionGroup group = new TransactionGroup(_document.Document, "Assemble Sync"))
        {
          group.Start();
          // Ends when every batch is processed, when the loader cancels _cts after a download
          // error, or when Abort sets the cancel event.
          while (!_cts.Token.IsCancellationRequested && _batchesProcessed < _batchCount && !CheckCancelSet())
          {
            // While the queue is empty, pending dispatcher work at Background priority is pumped
            // and the thread sleeps 100 ms before polling again.
            if (!_taskQueue.TryDequeue(out UpdateRestDto updates))
            {
              System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { })); //make sure this doesn't freeze the UX thread
              Thread.Sleep(100);
            }
            else
            {
              Logger.Debug("Transaction Group status: {0}", group.GetStatus());
              var categoryCount = 0;
              // Lists without a category name take it from the request's descriptors in order. The
              // index advances only for lists that lack a name.
              foreach (var items in updates.DataItemLists)
              {
                if (string.IsNullOrEmpty(items.CategoryName))
                {
                  items.CategoryName = updates.QueryInfo.UpdateQueryInfoItems[categoryCount++].CategoryName;
                }

                // The resolved category is cached, so a lookup happens only when the category name
                // changes between lists.
                if (category == null || !category.Name.Equals(items.CategoryName, StringComparison.CurrentCultureIgnoreCase))
                {
                  OnExtractingCategory(items.CategoryName);
                  category = categories.FirstOrDefault(c => c.Name.Equals(items.CategoryName, StringComparison.CurrentCultureIgnoreCase));
                  if (category == null)
                  {
                    // An unknown category is reported through ErrorUploadingModel and its list is
                    // skipped; the rest of the batch continues.
                    OnErrorUploadingModel(new UpdateCategoryNotFoundException(items.CategoryName));
                    continue;
                  }
                }

                using (Transaction t = new(_document.Document, $"Assemble Sync: {category.Name}"))
                {
                  Logger.Debug("Transaction Group status: {0}", group.GetStatus());
                  Logger.Debug("Starting transaction: {0} - {1}", t.GetName(), t.Start());
                  // True means cancellation. Breaking here disposes the transaction without
                  // committing it, so Revit discards that list's changes.
                  if (ProcessUpdates(items, category))
                  {
                    break;
                  }
                  Logger.Debug("Transaction Group status: {0}", group.GetStatus());
                  Logger.Debug("Committing transaction: {0} - {1}", t.GetName(), t.Commit());
                  if (t.GetStatus() != TransactionStatus.Committed)
                  {
                    Logger.Debug($"Committing transaction: {t.GetName()}, caused a problem and didn't committ");
                  }
                }
              }
              // Counted even when lists were skipped, so that a missing category cannot stall the
              // loop.
              _batchesProcessed++;
              Logger.Debug("Batch {0} of {1} processed", _batchesProcessed, _batchCount);
            }
          }

          Logger.Debug("Transaction Group status: {0}", group.GetStatus());

          // Without an Abort, the group is assimilated. This includes the case where the loader
          // failed and work already committed is kept before the exception below.
          if (!CheckCancelSet())
          {
            Logger.Debug("Comitting transaction group: {0} - {1}", group.GetName(), group.Assimilate());
          }
          else
          {
            Logger.Debug("Cancelling transaction group: {0} - {1}", group.GetName(), group.RollBack());
          }
        }
        
        if (!_errorGettingBatch)
        {
          OnUploadedModel();
        }
        else
        {
          throw new Exception("Error getting update batch from server.");
        }
      }
      catch (Exception e)
      {
        _updatesLogger.Error(e, "Error syncing");
        Logger.Error(e, "Error syncing");
        OnErrorUploadingModel(e);
        UploadFailed?.Invoke(e);
        throw;
      }
      finally
      {
        // The completion line is skipped only when a batch download failed.
        if (!_errorGettingBatch)
        {
          _updatesLogger.Trace("Completed " + _syncDescription);
        }
      }
    }

    /// <summary>
    /// Applies one server list to elements of the given category. It returns true as soon as
    /// cancellation is seen, otherwise false.
    /// </summary>
    private bool ProcessUpdates(UpdateItemListRest updates, RevitCategory category)
    {
      if (CheckCancelSet())
      {
        return true;
      }

      var filter = new ElementCategoryFilter(new ElementId((long)category.Id));

      // Collects only the requested ids that belong to the category, keyed by integer id. Ids
      // absent here fall back to an unfiltered lookup below.
      var elements = new FilteredElementCollector(_document.Document, updates.Select(x => new ElementId((long)(int)x.SourceId)).ToList())
        .WherePasses(filter).ToElements().ToDictionary(x => (int)x.Id.Value, x => x);

      foreach (var u in updates)
      {
        if (CheckCancelSet())
        {
          return true;
        }

        System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { })); //make sure this doesn't freeze the UX thread

        Element element = null;
        if (!elements.TryGetValue((int)u.SourceId, out element))
        {
          element = _document.GetElement(new ElementId((long)(int)u.SourceId));
        }

        // A given UniqueId wins when the id lookup found nothing or found an element with a
        // different UniqueId.
        if (!string.IsNullOrWhiteSpace(u.UniqueId))
        {
          if (element == null || element.UniqueId != u.UniqueId)
          {
            element = _document.GetElement(u.UniqueId);
          }
        }

        using (element)
        {
          OnExtractingObject();
          // ExtractingObject is raised before this check, so missing elements still advance
          // progress.
          if (element == null)
          {
            continue;
          }
          
          // The element is renamed only when a TypeName is supplied and differs. A failure is
          // logged against "Type Name" and does not stop the parameter updates.
          if (!string.IsNullOrEmpty(u.TypeName) && !u.TypeName.Equals(element.Name))
          {
            try
            {
              string previousValue = element.Name;
              element.Name = u.TypeName;
              int sourceId = (int)element.Id.Value;

              LogSuccessfulUpdate(sourceId, "Type Name", previousValue, u.TypeName, true);
            }
            catch (Exception err)
            {
              HandleException(element, "Type Name", u.TypeName, err);
            }
          }
          
          // Geometry is not extracted; only the regular and additional parameters are gathered for
          // matching.
          var revitUpdateObject = new RevitObject(_document, element, category.BuiltInParameters, null, extractGeometry: false);
          var allParameters = revitUpdateObject.Parameters.Union(revitUpdateObject.AdditionalParameters).ToList();

          foreach (KeyValuePair<string, List<UpdateValue>> update in u.Updates)
          {
            if (CheckCancelSet())
            {
              return true;
            }

            string key = update.Key;
            // A writable parameter matches on exact name, or when the key contains its name and
            // "(" + SourceParameterType + ")". For example, Name "Width" with type "Length"
            // matches key "Width (Length)".
            var parameters = allParameters.Where(p => !p.IsReadOnly && (p.Name == key || (key.Contains(p.Name) && key.Contains("(" + p.SourceParameterType + ")"))))
                                .Cast<RevitParameter>();
            RevitParameter[] revitParameterArray = parameters as RevitParameter[] ?? parameters.ToArray();
            // With no match, the parameter name is compared against key.SplitCamelCase() instead.
            if(parameters == null || !revitParameterArray.Any())
            {
              parameters = allParameters.Where(p => !p.IsReadOnly && p.Name == key.SplitCamelCase())
                .Cast<RevitParameter>();
              revitParameterArray = parameters as RevitParameter[] ?? parameters.ToArray();
            }

            if(parameters != null)
            {
              List<UpdateValue> updateValues = update.Value;
              var isCreateArgAttached = false;

              foreach (RevitParameter parameter in revitParameterArray)
              {
                if (parameter != null)
                {
                  // Picks the first value with the same IsCustom flag whose SourceParameterType is
                  // empty or equal to the parameter's, ignoring case.
                  UpdateValue updateValue = updateValues.FirstOrDefault(x => 
                    parameter.IsCustom == x.IsCustom && (String.IsNullOrWhiteSpace(x.SourceParameterType) || x.SourceParameterType.Equals(parameter.SourceParameterType,StringComparison.InvariantCultureIgnoreCase)));
                  
                  // For YesNo parameters, "0" becomes "No" and "1" becomes "Yes"; any other value
                  // is passed through unchanged.
                  if (updateValue != null && parameter.SourceParameterType == "YesNo")
                  {
                    if ("0".Equals(updateValue.Value))
                    {
                      updateValue.Value = "No";
                    }
                    else if ("1".Equals(updateValue.Value))
                    {
                      updateValue.Value = "Yes";
                    }
                  }

                  if (updateValue != null)
                  {
                    try
                    {
                      if (!isCreateArgAttached)
                      {
                        parameter.Updated += ParameterOnUpdated;
                        isCreateArgAttached = true;
                      }

                      object previousValue = parameter.Value;
                      // The value is written only when it differs from the current one, including
                      // null to non-null. The referenced category is set before the value.
                      if ((previousValue != null && !previousValue.Equals(updateValue.Value)) || (previousValue == null && updateValue.Value != null))
                      {
                        parameter.SetValueReferencedCategory = updateValue.ReferencedCategory;
                        parameter.Value = updateValue.Value;
                      }
                    }
                    catch (Exception e)
                    {
                      // A failing parameter is reported and logged, and the loop moves on to the
                      // next parameter.
                      HandleException(element, update, e, updateValue, parameter);
                    }
                    finally
                    {
                      // Detached after each attempt, so the handler does not stay on the parameter
                      // object.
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

    private void HandleException(Element element, KeyValuePair<string, List<UpdateValue>> update, Exception err, UpdateValue updateValue,
      RevitParameter parameter)
    {
      // Logs under the update key, with the UpdateValue's string form as the value.
      HandleException(element, update.Key, updateValue.ToString(), err, parameter);
    }

    /// <summary>
    /// Raises ErrorUploadingModel with an UpdateObjectErrorException. The Info log shows only the
    /// message for format and argument errors and the full exception text for anything else.
    /// </summary>
    private void HandleException(Element element, string name, string value, Exception err,
      RevitParameter parameter = null)
    {
      int sourceId = (int) element.Id.Value;
      OnErrorUploadingModel(new UpdateObjectErrorException($"Could not update property {name} to '{value}' for object {sourceId}, {err.Message}."));
      Logger.Info("Could not update object {0}: {1} = [{2}].  Error: {3}", sourceId, name, value,
        err is FormatException || err is ArgumentException ? err.Message : err.ToString());

      // Without a parameter, as on the type-name path, the failure is logged with the type label.
      if (parameter != null)
      {
        LogUnableToUpdate(parameter, err.Message);
      }
      else
      {
        LogUnableToUpdate(sourceId, name, true, err.Message);
      }
    }

    /// <summary>
    /// Downloads batches one at a time in list order, checking the cancel event before each
    /// request. The first failure stops all further downloads.
    /// </summary>
    private Task LoadBatches(List<List<UpdateQueryInfoItem>> batches)
    {
      return Task.Run(async () =>
      {
        _errorGettingBatch = false;
        foreach (List<UpdateQueryInfoItem> batch in batches)
        {
          try
          {
            if (_cancelEvent.IsSet)
            {
              break;
            }
            var updates = await GetNextUpdatesAsync(batch);
            _taskQueue.Enqueue(updates);
          }
          catch (Exception e)
          {
            _updatesLogger.Error(e, e.Message);
            // A timeout is recognised by the exception message text; guidance lines are then added
            // to the update log.
            if (e.Message.Contains("A task was canceled"))
            {
              _updatesLogger.Trace(" ");
              _updatesLogger.Trace("The process timed out retrieving properties from the server. Make sure");
              _updatesLogger.Trace("to sync using only model properties in a view and if the problem persists,");
              _updatesLogger.Trace("try reducing the number of objects by filtering out some categories of");
              _updatesLogger.Trace("data or splitting the view into several smaller views.");
              _updatesLogger.Trace(" ");
            }
            // The flag is set before cancelling _cts, so Process, leaving its loop on that
            // cancellation, reports the download error.
            _errorGettingBatch = true;
            _cts.Cancel();
            break;
          }
        }
      });
    }

    /// <summary>
    /// Each true result logs the cancellation, cancels _cts and raises CanceledProcessing. Callers
    /// poll this repeatedly, so the event can fire more than once.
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
    /// Writes a success or failure line based on Saved; when Saved is null, nothing is logged.
    /// </summary>
    private void ParameterOnUpdated(object sender, ParameterUpdatedEventArgs parameterUpdatedEventArgs)
    {
      if (sender is RevitParameter p)
      {
        if (parameterUpdatedEventArgs.Saved != null)
        {
          if (parameterUpdatedEventArgs.Saved.Value)
          {
            LogSuccessfulUpdate(p.SourceId, p.Name, parameterUpdatedEventArgs.PreviousValue, parameterUpdatedEventArgs.NewValue, p.ElementIsType);
          }
          else
          {
            LogUnableToUpdate(p, parameterUpdatedEventArgs.Message);
          }
        }
      }
    }

    /// <summary>
    /// isType selects the "Type" or "Instance" label in the last column.
    /// </summary>
    private void LogSuccessfulUpdate(int sourceId, string name, object previousValue, object newValue, bool isType)
    {
      _updatesLogger.Trace(string.Format(SucccessUpdateLogItemFormat, sourceId, name, previousValue,
        newValue, isType ? "Type" : "Instance"));
    }

    private void LogUnableToUpdate(RevitParameter parameter, string message = null)
    {
      LogUnableToUpdate(parameter.SourceId, parameter.Name, parameter.ElementIsType, message);
    }

    /// <summary>
    /// The reason column stays empty when no message is given.
    /// </summary>
    private void LogUnableToUpdate(int sourceId, string parameterName, bool elementIsType, string message = null)
    {
      _updatesLogger.Trace(string.Format(FaileUpdateLogItemFormat, sourceId, parameterName,
        string.IsNullOrWhiteSpace(message) ? string.Empty : "reason: " + message,
        elementIsType ? "Type" : "Instance"));
    }

    /// <summary>
    /// Runs the full initialization, which may fetch from the server, and returns the number of
    /// distinct categories.
    /// </summary>
    public int GetCategoryCount(ModelVersion modelVersion, PublisherConfiguration configuration)
    {
      InitializeUpdateInfo(modelVersion, configuration);
      return _categoryCount;
    }

    /// <summary>
    /// Takes effect at the next CheckCancelSet or loop check. The loader also stops before its next
    /// download.
    /// </summary>
    public void Abort()
    {
      _cancelEvent.Set();
      _cts.Cancel();
    }

    public event EventHandler<ErrorEventArgs> ErrorUploadingModel;

    protected virtual void OnErrorUploadingModel(Exception e)
    {
      ErrorUploadingModel?.Invoke(this, new ErrorEventArgs(e));
    }

    public event EventHandler<CategoryNameEventArgs> ExtractingCategory;

    protected virtual void OnExtractingCategory(string categoryName)
    {
      if (ExtractingCategory != null) ExtractingCategory.Invoke(this, new CategoryNameEventArgs(categoryName));
    }

    public event EventHandler<EventArgs> ExtractingObject;

    private void OnExtractingObject()
    {
      ExtractingObject?.Invoke(this, new EventArgs());
    }

    public event EventHandler<EventArgs> UploadedModel;

    protected virtual void OnUploadedModel()
    {
      UploadedModel?.Invoke(this, EventArgs.Empty);
    }

    public event Action<Exception> UploadFailed;

    public event EventHandler<EventArgs> UploadingModel;

    protected virtual void OnUploadingModel()
    {
      UploadingModel?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<CategoryNameEventArgs> UploadedCategory;

    protected virtual void OnUploadedCategory(string categoryName)
    {
      if (UploadedCategory != null) UploadedCategory.Invoke(this, new CategoryNameEventArgs(categoryName));
    }

    public event EventHandler<EventArgs> ProcessingModel;

    /// <summary>
    /// Identifies this processor as the parameter-update kind.
    /// </summary>
    public ModelProcessorType ProcessorType => ModelProcessorType.ParameterUpdates;
    public void Complete()
    {
    }
    public void FinalizeModel()
    {
    }

    protected virtual void OnProcessingModel()
    {
      if (ProcessingModel != null)
        ProcessingModel.Invoke(this, new EventArgs());
    }

    public event EventHandler<CategoryNameEventArgs> UploadingCategory;

    protected virtual void OnUploadingCategory(string categoryName)
    {
      if (UploadingCategory != null) UploadingCategory.Invoke(this, new CategoryNameEventArgs(categoryName));
    }

    public event EventHandler<EventArgs> CanceledProcessing;

    protected virtual void OnCanceledProcessing()
    {
      if (CanceledProcessing != null) CanceledProcessing.Invoke(this, new EventArgs());
    }
  }
}
