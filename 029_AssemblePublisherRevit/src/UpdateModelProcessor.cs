/*
 * Applies parameter values fetched from a publishing service to the elements of a Revit document.
 * InitializeUpdateInfo gets batch descriptors for a model version, caches them, and groups them
 * into request batches. Process then starts a background task that downloads each batch into a
 * concurrent queue, while the calling thread dequeues them and writes values inside one
 * transaction group, with one transaction per data list. Abort sets a reset event and a
 * cancellation token that both the producer and the consumer check. InitializeUpdateInfo must run
 * before Process, because Process reads _batches and _batchCount.
 */
namespace Assemble.Publisher.Revit
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Threading;
	using Autodesk.Revit.DB;
	using Assemble.Api.Publish;
	using Assemble.Common;
	using Assemble.Common.Extensions;
	using Assemble.Public.Data.Projects;
	using Assemble.Dto.Contracts;
	using Assemble.Dto.Contracts.EventArgs;
	using Assemble.Domain.Entities.Exceptions;
	using Assemble.Publisher.Common;
	using Assemble.Publisher.Common.Service;
	using Assemble.Public.Data.Exceptions;
	using Assemble.Publisher.Revit.Wrappers;
	using NLog;

	public class UpdateModelProcessor : IModelProcessor
	{
		/// <summary>
		/// Arguments: {0} source id, {1} parameter name, {2} previous value, {3} new value, {4}
		/// "Type" or "Instance", which is printed first.
		/// </summary>
		private const string SucccessUpdateLogItemFormat = "{4,-15} Id: {0, -10}  Parameter: {1, -50} updated from {2, -40} to {3} ";
		/// <summary>
		/// {3} is "Type" or "Instance" and is printed first; {2} is "reason: ..." or empty.
		/// </summary>
		private const string FaileUpdateLogItemFormat = "{3, -15} Id: {0, -10} Parameter: {1, -50} unable to update {2}";

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly RevitDocument _document;
		private readonly AssemblePublishingClient _publishingClient;
		/// <summary>
		/// Abort sets this, and CheckCancelSet and LoadBatches read it; InitializeUpdateInfo resets
		/// it so that an earlier abort does not stop a new run.
		/// </summary>
		private readonly ManualResetEventSlim _cancelEvent = new(false);
		private UpdateDto _updateInfo;
		private readonly Logger _updatesLogger;
		private string _syncDescription;
		/// <summary>
		/// The LoadBatches task fills this queue and the loop in Process drains it.
		/// </summary>
		private ConcurrentQueue<UpdateRestDto> _taskQueue;
		/// <summary>
		/// Each inner list becomes one GetSynchronizationDataAsync request.
		/// </summary>
		private List<List<UpdateQueryInfoItem>> _batches;
		/// <summary>
		/// Descriptors are cached per model version; GetNextBatch uses IsComplete to mark those
		/// already placed in a batch.
		/// </summary>
		private IEnumerable<UpdateQueryInfoItem> _updateBatches;
		private UpdateQueryInfo _queryInfo;
		private int _batchCount;
		private int _batchesProcessed;
		private int _categoryCount;
		/// <summary>
		/// Set by LoadBatches when a request fails; Process throws once its loop ends if this is
		/// set.
		/// </summary>
		private bool _errorGettingBatch;

		/// <summary>
		/// Replaced in InitializeUpdateInfo once cancelled, so a new run does not see a stale
		/// cancellation.
		/// </summary>
		private CancellationTokenSource _cts = new();

		public UpdateModelProcessor(RevitDocument document, AssemblePublishingClient publishingClient)
		{
			_document = document;
			_publishingClient = publishingClient;
			_updatesLogger = LogManager.GetLogger("ParameterUpdates");
		}

		/// <summary>
		/// Returns the sum of Take of the first descriptor in each batch; GetNextBatch marks every
		/// item it adds as complete, so each batch counts. For example, batches led by items with
		/// Take 500 and 300 give 800. It returns 0 when the server returns no descriptors.
		/// </summary>
		public int InitializeUpdateInfo(ModelVersion modelVersion, PublisherConfiguration configuration)
		{
			try
			{
				_cancelEvent.Reset();
				if (_cts.IsCancellationRequested)
					_cts = new CancellationTokenSource();

				_batches = new List<List<UpdateQueryInfoItem>>();

				// The server is queried only when nothing is cached or the model version id has
				// changed; otherwise the cached descriptors and _queryInfo are reused.
				if (_updateBatches == null || _updateInfo.QueryInfo.ModelVersionId != modelVersion.Id)
				{
					_categoryCount = _batchesProcessed = _batchCount = 0;

					_updateInfo = new UpdateDto();

					_queryInfo = new UpdateQueryInfo
					{
						SyncInfo = configuration.SyncInfo,
						ModelVersionId = modelVersion.Id
					};

					// Batches close once the sum of MutableValueCount passes this threshold.
					_queryInfo.MinFetchSize = 10000;

					_updateInfo.QueryInfo = _queryInfo;

					_syncDescription =
						$"Synchronizing {(configuration.SyncInfo.SyncType == Domain.Entities.Sync.SyncType.Configurable ? (configuration.SyncInfo.SyncFromViewType == Domain.Entities.Sync.SyncFromViewType.TypeAndInstanceProperties ? $"instances, types, and columns from view: {configuration.SyncInfo.TakeoffViewName}" : $"instances and types from view: {configuration.SyncInfo.TakeoffViewName}") : "everything")}, " +
						$" Model: {modelVersion.ProjectName}/{modelVersion.ModelName} Version: {modelVersion.ModelVersionName}";

					Logger.Trace("Retrieving update batches");

					// Blocks the caller until the server returns the descriptor list.
					_updateBatches = _publishingClient.PublishRestfulService.GetSynchronizationBatchesAsync(_queryInfo).ConfigureAwait(false).GetAwaiter().GetResult().ToList();

					Logger.Trace("Retrieved {0} batches from server", _updateBatches.Count());

					// _batches stays empty here, so Process would see zero batches.
					if (!_updateBatches.Any())
						return 0;
				}

				// Clearing IsComplete lets GetNextBatch regroup every cached descriptor from the
				// start.
				_updateBatches.ForEach(x => x.IsComplete = false);//reset the status in case this is a subsequent sync with different configuration

				var batch = GetNextBatch(_queryInfo.MinFetchSize);

				int updatables = 0;

				// GetNextBatch returns an empty list only when every descriptor has been assigned.
				while (batch.Any())
				{
					if (batch[0].IsComplete)
						updatables += batch[0].Take;

					_batches.Add(batch);

					batch = GetNextBatch(_queryInfo.MinFetchSize);
				}

				_batchCount = _batches.Count;
				_batchesProcessed = 0;

				// The count of distinct category names, which GetCategoryCount returns.
				_categoryCount = _updateBatches.GroupBy(x => x.CategoryName).Count();

				return updatables;
			}
			catch (Exception e)
			{
				// Subscribers are notified before the exception is rethrown.
				UploadFailed?.Invoke(e);

				throw;
			}
		}

		/// <summary>
		/// Copies the shared query settings and attaches only the descriptors of this batch.
		/// </summary>
		private async Task<UpdateRestDto> GetNextUpdatesAsync(List<UpdateQueryInfoItem> batches)
		{
			Logger.Trace("Getting next batch of updates asynchronously");

			var request = new UpdateQueryInfo
			{
				SyncInfo = _queryInfo.SyncInfo,
				ModelVersionId = _queryInfo.ModelVersionId,
				MinFetchSize = _queryInfo.MinFetchSize,
				TakeoffViewId = _queryInfo.TakeoffViewId,
				UpdateQueryInfoItems = batches
			};
			return await _publishingClient.PublishRestfulService.GetSynchronizationDataAsync(request);
		}

		/// <summary>
		/// Builds a batch by taking unassigned descriptors in order until the running
		/// MutableValueCount exceeds minFetchSize. With 10000 and counts 4000, 4000, 3000, 2000,
		/// the first batch takes three items (total 11000) and the next holds 2000. An item with
		/// CategorySplit ends a batch, and the batch before it stops ahead of it, so such an item
		/// always forms a batch of its own. A total exactly equal to minFetchSize does not close
		/// the batch.
		/// </summary>
		private List<UpdateQueryInfoItem> GetNextBatch(int minFetchSize)
		{
			var takeCount = 0;
			var model = _updateBatches.Where(x => !x.IsComplete).ToList();
			var batch = new List<UpdateQueryInfoItem>();

			for (var index = 0; index < model.Count; index++)
			{
				var infoItem = model[index];
				batch.Add(infoItem);
				infoItem.IsComplete = true;
				takeCount += infoItem.MutableValueCount;

				if (takeCount > minFetchSize || infoItem.CategorySplit)
					break;

				var nextType = index < model.Count - 1 ? model[index + 1] : null;

				if (nextType != null && nextType.CategorySplit)
					break;
			}

			return batch;
		}

		/// <summary>
		/// Raises UploadingModel, applies every queued batch, then raises UploadedModel, or throws
		/// when a batch download failed.
		/// </summary>
		public void Process(ModelVersion modelVersion, PublisherConfiguration configuration)
		{
			OnUploadingModel();

			try
			{
				_document.Configuration = configuration;

				_updatesLogger.Trace(_syncDescription);

				Logger.Trace("Queuing {0} update batches.", _batches.Count);

				_taskQueue = new ConcurrentQueue<UpdateRestDto>();

				// The returned task is not awaited; it runs on the thread pool and acts as the
				// producer for _taskQueue.
				LoadBatches(_batches);

				Logger.Trace("Starting processing of updates: {0} tasks in {1} batches", _taskQueue.Count, _batchCount);

				var categories = _document.Categories.Where(x => x is RevitCategory).Cast<RevitCategory>().ToList();

				RevitCategory revitCategory = null;

				using (var txGroup = new TransactionGroup(_document.Document, "Assemble Sync"))
				{
					txGroup.Start();

					// Stops when Abort or a loader error cancels the token, when all batches are
					// counted, or when the cancel event is set.
					while (!_cts.Token.IsCancellationRequested && _batchesProcessed < _batchCount && !CheckCancelSet())
					{
						// While the queue is empty, the WPF dispatcher is pumped and the thread
						// sleeps 100 ms, so the UI keeps responding during downloads.
						if (!_taskQueue.TryDequeue(out var updates))
						{
							Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
							Thread.Sleep(100);
							continue;
						}

						Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());

						// Fills a missing category name from the request items in order; the index
						// advances only when a name is missing.
						var dataItemIndex = 0;

						foreach (var items in updates.DataItemLists)
						{
							if (string.IsNullOrEmpty(items.CategoryName))
								items.CategoryName = updates.QueryInfo.UpdateQueryInfoItems[dataItemIndex++].CategoryName;

							// The category is looked up only when it differs from the previous
							// list, using a case-insensitive comparison.
							if (revitCategory == null || !revitCategory.Name.Equals(items.CategoryName, StringComparison.CurrentCultureIgnoreCase))
							{

								OnExtractingCategory(items.CategoryName);
								revitCategory = categories.FirstOrDefault(c => c.Name.Equals(items.CategoryName, StringComparison.CurrentCultureIgnoreCase));

								if (revitCategory == null)
								{
									OnErrorUploadingModel(new UpdateCategoryNotFoundException(items.CategoryName));
									// The list is skipped and revitCategory stays null, so the
									// next list looks the category up again.
									continue;
								}
							}

							// One transaction per data list; it is disposed at the end of the
							// iteration.
							using var transaction = new Transaction(_document.Document, $"Assemble Sync: {revitCategory.Name}");

							Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());

							Logger.Debug("Starting transaction: {0} - {1}", transaction.GetName(), transaction.Start());

							// On a true result the transaction is disposed without a commit; the
							// batch still counts, and the loop condition then sees the cancel.
							if (ProcessUpdates(items, revitCategory))
								break; //The user intentionally cancelled the upload

							Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());

							Logger.Debug("Committing transaction: {0} - {1}", transaction.GetName(), transaction.Commit());

							if (transaction.GetStatus() != TransactionStatus.Committed)
							{
								Logger.Debug($"Committing transaction: {transaction.GetName()}, caused a problem and didn't committ");
							}
						}

						_batchesProcessed++;

						Logger.Debug("Batch {0} of {1} processed", _batchesProcessed, _batchCount);
					}

					Logger.Debug("Transaction Group status: {0}", txGroup.GetStatus());

					// Assimilate merges the transactions into one undoable step, while RollBack
					// discards them all. A loader error leaves the cancel event clear, so the
					// applied work is still assimilated before the exception below.
					if (!CheckCancelSet())
						Logger.Debug("Comitting transaction group: {0} - {1}", txGroup.GetName(), txGroup.Assimilate());
					else
						Logger.Debug("Cancelling transaction group: {0} - {1}", txGroup.GetName(), txGroup.RollBack());
				}

				if (!_errorGettingBatch)
					OnUploadedModel();
				else
					throw new Exception("Error getting update batch from server.");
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
				// The completion line is written even after a cancel, but not after a download
				// failure.
				if (!_errorGettingBatch)
					_updatesLogger.Trace("Completed " + _syncDescription);
			}
		}


		/// <summary>
		/// Returns true only when the cancel event is set, and false after all items are handled.
		/// </summary>
		private bool ProcessUpdates(UpdateItemListRest updates, RevitCategory category)
		{
			if (CheckCancelSet())
				return true; ;

			// One collector over all the ids, filtered by category, loads the elements in a single
			// pass keyed by integer id.
			var categoryFilter = new ElementCategoryFilter(new ElementId(category.Id));

			var ids = updates.Select(x => new ElementId((int)x.SourceId)).ToList();

			var collector = new FilteredElementCollector(_document.Document, ids); //Gathering the elements by collection and filtered by classType and category rather than going source id by source id results in massive performance gains

			var filtered = collector.WherePasses(categoryFilter).ToElements().ToDictionary(x => x.Id.IntegerValue, x => x);

			foreach (var batch in updates)
			{
				if (CheckCancelSet())
					return true; ;

				//Pump the main thread to keep the WPF UI responsive
				Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

				Element element = null;

				// Elements outside the filtered set, such as those of another category, are
				// fetched one by one.
				if (!filtered.TryGetValue((int)batch.SourceId, out element))
					element = _document.GetElement(new ElementId((int)batch.SourceId));

				// When a UniqueId is given and the element is missing or its UniqueId differs, the
				// lookup falls back to the UniqueId.
				if (!string.IsNullOrWhiteSpace(batch.UniqueId))
				{
					if (element == null || element.UniqueId != batch.UniqueId)
					{
						element = _document.GetElement(batch.UniqueId); //If the source id doesn't get what you're looking for, try fetching by unique id.
					}
				}

				using var e = element;

				// Raised for every item, including those whose element is not found.
				OnExtractingObject();

				if (e == null)
					continue;

				// The element is renamed only when a TypeName is given and differs from the
				// current name.
				if (!string.IsNullOrEmpty(batch.TypeName) && !batch.TypeName.Equals(e.Name))
				{
					try
					{
						//Update the type name
						var previousValue = e.Name;
						e.Name = batch.TypeName;
						int sourceId = e.Id.IntegerValue;
						LogSuccessfulUpdate(sourceId, "Type Name", previousValue, batch.TypeName, true);
					}
					catch (Exception ex)
					{
						HandleException(e, "Type Name", batch.TypeName, ex);
					}
				}

				var obj = new RevitObject(_document, e, category.BuiltInParameters);

				// Union combines ordinary and additional parameters and drops equal duplicates.
				var parameters = obj.Parameters.Union(obj.AdditionalParameters).ToList();

				foreach (var update in batch.Updates)
				{
					if (CheckCancelSet())
						return true; ;

					var revitParameterUpdates = update.Key;

					// Writable parameters match when the key equals the name, or when the key
					// contains both the name and "(SourceParameterType)". For example, the key
					// "Mark (Text)" matches a parameter named Mark whose type is Text.
					var modelParameters = parameters.Where(p => !p.IsReadOnly && (p.Name == revitParameterUpdates || revitParameterUpdates.Contains(p.Name) && revitParameterUpdates.Contains("(" + p.SourceParameterType + ")"))).Cast<RevitParameter>();

					var parameterList = modelParameters as RevitParameter[] ?? modelParameters.ToArray();

					if (!parameterList.Any())
					{
						// When nothing matched, the key is compared again after SplitCamelCase.
						modelParameters = parameters.Where(p => !p.IsReadOnly && p.Name == revitParameterUpdates.SplitCamelCase()).Cast<RevitParameter>();
						parameterList = modelParameters as RevitParameter[] ?? modelParameters.ToArray();
					}

					if (modelParameters == null)
						continue;

					var batchParameterUpdates = update.Value;

					var first = true;

					foreach (var parameter in parameterList)
					{
						if (parameter != null)
						{
							// Picks the first value with the same IsCustom flag whose
							// SourceParameterType is blank or matches the parameter, ignoring
							// case.
							var updatableParameter = batchParameterUpdates.FirstOrDefault(x => parameter.IsCustom == x.IsCustom && (string.IsNullOrWhiteSpace(x.SourceParameterType) || x.SourceParameterType.Equals(parameter.SourceParameterType, StringComparison.InvariantCultureIgnoreCase)));

							// For YesNo parameters, "0" and "1" become "No" and "Yes"; other
							// values pass through unchanged.
							if (updatableParameter != null && parameter.SourceParameterType == "YesNo")
							{
								if ("0".Equals(updatableParameter.Value))
									updatableParameter.Value = "No";
								else if ("1".Equals(updatableParameter.Value))
									updatableParameter.Value = "Yes";
							}

							if (updatableParameter != null)
							{
								try
								{
									// Once first is false and finally removes the handler, only
									// the first matched parameter in this list reports through
									// ParameterOnUpdated.
									if (first)
									{
										parameter.Updated += ParameterOnUpdated;
										first = false;
									}

									var val = parameter.Value;

									// A write happens only when the value differs, or when the
									// current value is null and the new one is not.
									if (val?.Equals(updatableParameter.Value) == false || val == null && updatableParameter.Value != null)
									{
										// The referenced category is set before Value, so the
										// setter can use it.
										parameter.SetValueReferencedCategory = updatableParameter.ReferencedCategory;
										parameter.Value = updatableParameter.Value;
									}
								}
								catch (Exception ex)
								{
									HandleException(e, update, ex, updatableParameter, parameter);
								}
								finally
								{
									parameter.Updated -= ParameterOnUpdated;
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Uses the update key as the parameter name and the value's ToString as the value.
		/// </summary>
		private void HandleException(Element element, KeyValuePair<string, List<UpdateValue>> update, Exception err, UpdateValue updateValue, RevitParameter parameter)
		{
			HandleException(element, update.Key, updateValue.ToString(), err, parameter);
		}

		/// <summary>
		/// Raises ErrorUploadingModel and logs to the class logger, using only the message for
		/// Format and Argument exceptions and the full exception otherwise, then writes an
		/// update-log line.
		/// </summary>
		private void HandleException(Element element, string name, string value, Exception err, RevitParameter parameter = null)
		{
			var sourceId = element.Id.IntegerValue;

			OnErrorUploadingModel(new UpdateObjectErrorException($"Could not update property {name} to '{value}' for object {sourceId}, {err.Message}."));

			Logger.Info("Could not update object {0}: {1} = [{2}].  Error: {3}",
				sourceId,
				name,
				value,
				err is FormatException || err is ArgumentException ? err.Message : err.ToString()
			);

			if (parameter != null)
				LogUnableToUpdate(parameter, err.Message);
			else
				LogUnableToUpdate(sourceId, name, true, err.Message);
		}

		/// <summary>
		/// A producer that downloads batches in order and stops at the first failure or at a cancel
		/// found before a request.
		/// </summary>
		private Task LoadBatches(List<List<UpdateQueryInfoItem>> batches)
		{
			return Task.Run(async () =>
			{
				_errorGettingBatch = false;

				foreach (var batch in batches)
				{
					try
					{
						if (_cancelEvent.IsSet)
							break;

						var updates = await GetNextUpdatesAsync(batch);

						_taskQueue.Enqueue(updates);
					}
					catch (Exception e)
					{
						_updatesLogger.Error(e, e.Message);

						// A timeout is detected by the message text, and the advice lines are
						// written only for that case.
						if (e.Message.Contains("A task was canceled"))
						{
							_updatesLogger.Trace(" ");
							_updatesLogger.Trace("The process timed out retrieving properties from the server. Make sure");
							_updatesLogger.Trace("to sync using only model properties in a view and if the problem persists,");
							_updatesLogger.Trace("try reducing the number of objects by filtering out some categories of");
							_updatesLogger.Trace("data or splitting the view into several smaller views.");
							_updatesLogger.Trace(" ");
						}

						_errorGettingBatch = true;
						// Cancelling the token ends the Process loop, which would otherwise wait
						// for batches that will never arrive.
						_cts.Cancel();
						break;
					}
				}
			});
		}

		/// <summary>
		/// Each call while the event is set logs, cancels the token and raises CanceledProcessing
		/// again.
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
		/// Logs success or failure only when Saved has a value; a null Saved writes nothing.
		/// </summary>
		private void ParameterOnUpdated(object sender, ParameterUpdatedEventArgs parameterUpdatedEventArgs)
		{
			if (sender is RevitParameter rp)
			{
				if (parameterUpdatedEventArgs.Saved.HasValue)
				{
					if (parameterUpdatedEventArgs.Saved.Value)
						LogSuccessfulUpdate(rp.SourceId, rp.Name, parameterUpdatedEventArgs.PreviousValue, parameterUpdatedEventArgs.NewValue, rp.ElementIsType);
					else
						LogUnableToUpdate(rp, parameterUpdatedEventArgs.Message);
				}
			}
		}

		private void LogSuccessfulUpdate(int sourceId, string name, object previousValue, object newValue, bool isType)
		{
			_updatesLogger.Trace(string.Format(SucccessUpdateLogItemFormat, sourceId, name, previousValue, newValue, isType ? "Type" : "Instance"));
		}

		private void LogUnableToUpdate(RevitParameter parameter, string message = "")
		{
			LogUnableToUpdate(parameter.SourceId, parameter.Name, parameter.ElementIsType, message);
		}

		private void LogUnableToUpdate(int sourceId, string parameterName, bool elementIsType, string message = "")
		{
			_updatesLogger.Trace(string.Format(FaileUpdateLogItemFormat, sourceId, parameterName, string.IsNullOrWhiteSpace(message) ? string.Empty : "reason: " + message, elementIsType ? "Type" : "Instance"));
		}

		/// <summary>
		/// Runs the whole initialization, including the server fetch when the model version
		/// changed, just to count categories.
		/// </summary>
		public int GetCategoryCount(ModelVersion modelVersion, PublisherConfiguration configuration)
		{
			InitializeUpdateInfo(modelVersion, configuration);
			return _categoryCount;
		}

		/// <summary>
		/// Sets both signals; the loader checks the event and the Process loop checks both.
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
			if (ExtractingCategory != null)
				ExtractingCategory(this, new CategoryNameEventArgs(categoryName));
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
			if (UploadedCategory != null)
				UploadedCategory(this, new CategoryNameEventArgs(categoryName));
		}

		public event EventHandler<EventArgs> ProcessingModel;

		public ModelProcessorType ProcessorType => ModelProcessorType.Update;

		/// <summary>
		/// The update processor does not support Complete or FinalizeModel; both throw.
		/// </summary>
		public void Complete()
		{
			throw new NotSupportedException();
		}

		public void FinalizeModel()
		{
			throw new NotSupportedException();
		}

		protected virtual void OnProcessingModel()
		{
			if (ProcessingModel != null)
				ProcessingModel(this, new EventArgs());
		}

		public event EventHandler<CategoryNameEventArgs> UploadingCategory;

		protected virtual void OnUploadingCategory(string categoryName)
		{
			if (UploadingCategory != null)
				UploadingCategory(this, new CategoryNameEventArgs(categoryName));
		}

		public event EventHandler<EventArgs> CanceledProcessing;

		protected virtual void OnCanceledProcessing()
		{
			if (CanceledProcessing != null)
				CanceledProcessing.Invoke(this, new EventArgs());
		}
	}

	/// <summary>
	/// Logs transaction commits and rollbacks at debug level; the stored group is not read by these
	/// methods.
	/// </summary>
	internal class TransactionFinalizer : ITransactionFinalizer
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly TransactionGroup _txGroup;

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
