/*
 * Uploads a model version and its categories to the publishing service through a producer–consumer
 * queue. TransportModel uploads the model version at once and keeps the returned guid and id.
 * TransportCategory only enqueues a category; the background task started by StartAsync drains the
 * queue in order, stamping each category with those identifiers and a sequence number before
 * uploading it. CompleteTransport closes the queue and waits for that task, and FinalizeModel then
 * tells the service the model is complete and raises ModelPublished. TransportModel must come
 * before the first TransportCategory so categories get real identifiers, and StartAsync must come
 * before CompleteTransport, which otherwise throws.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Publish;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Data.Geometry;
using Assemble.Public.Data.Projects;
using NLog;

namespace Assemble.Publisher.Common.Service
{
    public class ServiceTransporter : IModelTransporter, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly AssemblePublishingClient _PublishingClient;
        private Guid _modelVersionGuid;
        /// <summary>
        /// -1 marks "not set". s3_modelVersionId holds the id of the first merged model version
        /// uploaded; once set, it replaces _modelVersionId in category uploads and in completion.
        /// </summary>
        private int _modelVersionId = -1;
        private int s3_modelVersionId = -1;
        /// <summary>
        /// Retry budget shared by the whole transport and never reset per category; see the
        /// CannotConnect handler.
        /// </summary>
        private int _retryCount = 3;
        private const int BatchByteSize = 0x1000000;
        private bool _connectionDropped;
        /// <summary>
        /// Unbounded queue between TransportCategory, the producer, and Consume, the single
        /// consumer.
        /// </summary>
        private readonly BlockingCollection<CategoryDto> _blockingCollection = new BlockingCollection<CategoryDto>();
        /// <summary>
        /// Category the consumer is currently uploading; the retry handler re-enqueues it.
        /// </summary>
        private CategoryDto _currentCategoryDto;
        private Task _consumeTask;
        private readonly CancellationToken _cancellation;
        private readonly PerformanceTimer _timer;
        
        public event EventHandler<CategoryNameEventArgs> TransportedCategory;

        public event EventHandler<System.EventArgs> ModelPublished;

        public event EventHandler<CategoryNameEventArgs> TransportingCategory;

        public ServiceTransporter(AssemblePublishingClient client, PerformanceTimer timer, 
                                        CancellationToken cancellation)
        {
            _PublishingClient = client;
            _timer = timer;

            // On a dropped connection, the category being uploaded is queued again at the tail, at
            // most three times over the whole transport. With _retryCount at 3, 2 or 1, it
            // re-enqueues and marks the event handled; at 0 it leaves the event unhandled. No
            // retry happens once the queue is closed or before any category has started.
            _PublishingClient.PublishRestfulService.CannotConnect += (sender, args) =>
            {
                if (_retryCount <= 0)
                {
                    return;
                }

                if (_blockingCollection != null && !_blockingCollection.IsAddingCompleted && _currentCategoryDto != null)
                {
                    Logger.Warn($"Connection to {args.URL} dropped during category transport. Attempting another transport ({_retryCount}).");
                    TransportCategory(_currentCategoryDto);
                    _retryCount--;
                    args.Handled = true;
                }
            };

            _cancellation = cancellation;
            // Cancellation closes the queue, so later TransportCategory calls fail.
            _cancellation.Register(CompleteAdding);
        }

        /// <summary>
        /// Non-blocking check that is true only after StartAsync has run and its task has finished.
        /// </summary>
        public bool Finished => _consumeTask != null && _consumeTask.Wait(0);

        private ModelVersion _model;

        public Task StartAsync(Action<Exception> errorHandler)
        {
            // Only one consumer is allowed, so a second call throws.
            if (_consumeTask != null)
                throw new InvalidOperationException("Multiple calls to StartAsync()");
            // Because the token is passed here, a task cancelled before it starts never runs
            // Consume.
            _consumeTask = Task.Run(() =>
            {
                Consume(errorHandler);
            }, _cancellation);
            return _consumeTask;
        }

        private void Consume(Action<Exception> errorHandler)
        {
          
            try
            {
                // Sequence numbers start at 1 and grow by one per dequeued item, re-queued retries
                // included. Categories A, B and then a retry of B are numbered 1, 2 and 3.
                int categorySequenceNum = 1;
                // Blocks until a category arrives. The loop ends when the queue is closed and
                // empty, or throws OperationCanceledException when the token is signalled.
                foreach (CategoryDto dto in _blockingCollection.GetConsumingEnumerable(_cancellation))
                {
                    TransportCategoryInternal(dto, categorySequenceNum++);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("Service transporter canceled");
            }
            catch (Exception ex)
            {
                // Any other failure, such as an upload error rethrown below, ends the loop and
                // leaves later queued categories unsent; it is passed to the caller's handler.
                Logger.Error(ex);
                errorHandler(ex);
            }
        }

        public void TransportModel(ModelVersion modelVersion)
        {
            // Source is overwritten with Datasource before upload; CompleteInternal repeats this
            // for the stored model.
            modelVersion.Source = modelVersion.Datasource;

            // Blocking call; the returned guid and the id below are later stamped onto every
            // category.
            _modelVersionGuid = _PublishingClient.PublishRestfulService.UploadModel(modelVersion);

            _modelVersionId = modelVersion.ModelVersionId;
            // Only the first merged version sets s3_modelVersionId. For example, merged id 10
            // followed by id 11 leaves categories tagged with ModelVersionId 11 but uploaded and
            // completed under 10.
            if (modelVersion.IsMerged && s3_modelVersionId == -1)
                s3_modelVersionId = _modelVersionId;
        }

        private void TransportCategoryInternal(CategoryDto dto, int categorySequenceNum)
        {
            // The timing scope lasts until the method returns, so it covers the upload. Unlike the
            // log line in TransportCategory, this line reads Objects without a null check.
            using var time = _timer.Time($"Transport category: {dto.Name} with {dto.Objects.Count} objects, {dto.Objects.Count(x => x.Value.IsType)} types, {dto.Objects.Count(x => !x.Value.IsType)} instances, {dto.Attachments?.Count} attachments");
            
            try
            {
                // Records the category as current before uploading, so the retry handler can
                // re-enqueue it if the connection drops.
                OnTransportingCategory(dto);

                dto.ModelVersionGuid = _modelVersionGuid;
                dto.ModelVersionId = _modelVersionId;
                var modelVersionId = s3_modelVersionId == -1 ? _modelVersionId : s3_modelVersionId;
                // The async upload is waited on synchronously, so categories go up one at a time
                // in queue order.
                var catUploaded = _PublishingClient.PublishRestfulService.UploadCategoryAsync(dto, modelVersionId, categorySequenceNum).GetAwaiter().GetResult();

                // A false result raises no TransportedCategory and throws nothing.
                if (catUploaded)
                    OnTransportedCategory(dto);
            }
            catch (Exception ex)
            {
                Logger.Error("Error transporting category:{0}, Error: {1}", dto.Name, ex.ToString());
                // Rethrown so that Consume stops and hands it to the error handler.
                throw;
            }
        }

        public void TransportCategory(CategoryDto dto)
        {
            Logger.Debug("Uploading Category '{0}': {1} objects, {2} geometry definitions, {3} geometry instances and {4} attachments", dto.Name, dto.Objects?.Count ?? 0, dto.Geometry?.Count ?? 0, dto.Geometry?.Sum(gd => gd.Instances.Count) ?? 0, dto.Attachments?.Count ?? 0);

            try
            {
                // Only enqueues; the upload happens later on the consumer task. Once the queue is
                // closed by cancellation, CompleteTransport or Dispose, Add throws
                // InvalidOperationException, which is logged and rethrown.
                _blockingCollection.Add(dto);
            }
            catch (Exception ex)
            {
                Logger.Error("Error transporting category:{0}, Error: {1}", dto.Name, ex.ToString());
                throw;
            }
        }

        private void CompleteAdding()
        {
            // Skips the call when the queue is already closed, so cancellation and Dispose can
            // both call it.
            if(_blockingCollection != null && !_blockingCollection.IsAddingCompleted)
                _blockingCollection.CompleteAdding();
        }
     
        protected virtual void OnTransportedCategory(CategoryDto dto)
        {
            _connectionDropped = false;

            TransportedCategory?.Invoke(this, new CategoryNameEventArgs(dto.Name.Name));
        }

        protected virtual void OnTransportingCategory(CategoryDto dto)
        {
            _currentCategoryDto = dto;
            TransportingCategory?.Invoke(this, new CategoryNameEventArgs(dto.Name.Name));
        }
        public void CompleteTransport(ModelVersion model)
        {
            // Stored for FinalizeModel, which does nothing when this is null.
            _model = model;
            // The queue is closed before the started check, so no more categories can be added
            // even when this method throws.
            _blockingCollection.CompleteAdding();

            if (_consumeTask == null)
                throw new InvalidOperationException("Attempt to complete transport before consumer was started");

            Logger.Debug("Completing Transport");
            // Waits for the consumer to upload what is left. If the token is signalled first, the
            // wait ends with OperationCanceledException.
            _consumeTask.Wait(_cancellation);
            Logger.Debug("Transport Completed");
        }

        /// <summary>
        /// Returns whether processing took place or not
        /// </summary>
        /// <returns></returns>
        public bool FinalizeModel()
        {           
            return CompleteInternal().Result;
        }

        private Task<bool> CompleteInternal()
        {
            var completed = false;

            // Without a model from CompleteTransport, the service is not called and false is
            // returned.
            if (_model != null)
            {
                Logger.Info("Completing transport for Model with Guid: {0}", _modelVersionGuid);
                try
                {
                    _model.Source = _model.Datasource;

                    // A merged run completes under the first merged version id, overriding the
                    // model's own.
                    if (s3_modelVersionId != -1)
                        _model.ModelVersionId = s3_modelVersionId;

                    // Blocks on the service call. Its failures arrive wrapped in
                    // AggregateException and are logged and rethrown.
                    completed = _PublishingClient.PublishRestfulService.CompleteModelProcessingAsync(_model).Result;

                    if (completed)
                        ModelPublished?.Invoke(this, new System.EventArgs());
                }
                catch (Exception ex)
                {
                    Logger.Error("Error completing transport for model with Id:{0}, Error: {1}", _modelVersionGuid, ex.ToString());
                    throw;
                }
            }

            // The work has already run synchronously; the result is only wrapped in a completed
            // task.
            return Task.FromResult(completed);
        }
        
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing the queue lets a consumer blocked on it finish. The timer passed to the
                // constructor is disposed too, so this instance owns it.
                CompleteAdding();
                _timer.Dispose();
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
