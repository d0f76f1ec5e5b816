/*
 * Simulates model publishing for display and tests without extracting real data. Process hands the
 * model to the runtime model's IPublishRestfulService. It then walks a fixed count of made-up
 * categories, pausing for random times and raising the same progress events a real processor
 * would. Complete must follow Process, because it finishes the version that Process stored and
 * then raises UploadedModel. Any exception thrown inside Process is reported through events rather
 * than rethrown.
 */
using System;
using System.Threading;
using System.IO;
using Assemble.Api.Publish;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Service;
using Assemble.Dto.Contracts;
using IModelProcessor = Assemble.Publisher.Common.Service.IModelProcessor;

namespace Assemble.Publisher.Common
{
    public sealed class NullModelProcessor : IModelProcessor
    {
        /// <summary>
        /// Fixed once per instance, so the count reported by GetCategoryCount and the number of
        /// loop passes in Process always agree.
        /// </summary>
        private readonly int _categoryCount;
        private readonly RuntimeModel runtimeModel;
        /// <summary>
        /// Written by Process and read by Complete. If Complete runs first, it passes null.
        /// </summary>
        private ModelVersion _modelVersion;

        public NullModelProcessor(RuntimeModel runtimeModel)
        {
            Guard.NotNull(runtimeModel, "runtimeModel");
            this.runtimeModel = runtimeModel;

            // There's some randomness with the number of categories for display purposes in unit tests.
            var rando = new Random();
            // The upper bound of Random.Next is exclusive, so the count falls between 10 and 49
            // inclusive.
            _categoryCount = rando.Next(10, 50);
        }

        public bool SimulateError { get; set; }

        #region IModelProcessor Members

        /// <summary>
        /// Returns 0 for every input. Neither argument is read.
        /// </summary>
        public int InitializeUpdateInfo(ModelVersion modelVersion, PublisherConfiguration configuration) => 0;

        public int GetCategoryCount(ModelVersion modelVersion, PublisherConfiguration configuration) => _categoryCount;

        public void Process(ModelVersion model, PublisherConfiguration configuration)
        {
            try
            {

                var rando = new Random();

                (runtimeModel.PublishRestfulService as IPublishRestfulService).UploadModel(model);
                // Stored only after UploadModel returns. If the upload throws, the previous value
                // stays and the catch below runs.
                _modelVersion = model;

                // Subscribers see ProcessingModel and then UploadingModel once, before any
                // category events.
                OnProcessingModel();
                OnUploadingModel();

                // Each category raises ExtractingCategory, then ExtractingObject, then
                // UploadingCategory, with pauses of 0–999, 0–999 and 0–1999 ms between them. A
                // category can therefore take up to about 4 s, and 49 categories up to about 196
                // s.
                for (int i = 0; i < _categoryCount; i++)
                {
                    var name = $"Category {i}";
                    OnExtractingCategory(name);
                    Thread.Sleep(rando.Next(0, 1000));
                    OnExtractingObject();
                    Thread.Sleep(rando.Next(0, 1000));
                    OnUploadingCategory(name);
                    Thread.Sleep(rando.Next(0, 2000));
                    // This class can simulate an error processing a category.   This could happen during
                    // the upload of a category probably the same way that can happen in WcfModelProcessor.
                    // Actually, they typically happen during the retrieval of the data, because the upload
                    // and the error handling logic match WfcModelProcessor.
                    if (DateTime.Now.Second % 3 == 0)
                    {
                        // The check passes in 20 of every 60 seconds; at second 42, for example,
                        // 42 % 3 == 0. The failed category is then not reported as uploaded.
                        // UploadFailed is not raised, and the loop goes on to the next category.
                        OnErrorUploadingModel(new InvalidOperationException("Cannot connect to blah blah blah.  asdfasd as f as as df asdf as df asd asdf as df as. as df as df as df as df  sa dfasdfas asdasdfas a.asdfs."));
                    }
                    else
                    {
                        OnUploadedCategory(name);
                    }
                }

            }
            catch (Exception ex)
            {
                // A throw from the upload or from any subscriber lands here. It is reported twice:
                // first as ErrorUploadingModel with the exception, then to UploadFailed listeners.
                OnErrorUploadingModel(ex);
                OnUploadFailed(ex);
            }

        }

        public void Abort()
        {
        }

        public event EventHandler<ErrorEventArgs> ErrorUploadingModel;

        private void OnErrorUploadingModel(Exception e)
        {
            // Copying the delegate first means an unsubscribe on another thread between the null
            // check and the call cannot leave a null to invoke.
            EventHandler<ErrorEventArgs> handler = ErrorUploadingModel;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(e));
            }
        }

        public event EventHandler<CategoryNameEventArgs> ExtractingCategory;

        private void OnExtractingCategory(string name)
        {
            EventHandler<CategoryNameEventArgs> handler = ExtractingCategory;
            if (handler != null) handler(this, new CategoryNameEventArgs(name));
        }

        public event EventHandler<EventArgs> ExtractingObject;

        private void OnExtractingObject()
        {
            EventHandler<EventArgs> handler = ExtractingObject;
            if (handler != null) handler(this, new EventArgs());
        }

        public event EventHandler<EventArgs> UploadedModel;

        private void OnUploadedModel()
        {
            if (UploadedModel != null)
                UploadedModel(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> UploadingModel;

        private void OnUploadingModel()
        {
            if (UploadingModel != null)
                UploadingModel(this, EventArgs.Empty);
        }

        public event EventHandler<CategoryNameEventArgs> UploadedCategory;

        private void OnUploadedCategory(string name)
        {
            EventHandler<CategoryNameEventArgs> handler = UploadedCategory;
            if (handler != null) handler(this, new CategoryNameEventArgs(name));
        }

        public event EventHandler<EventArgs> ProcessingModel;

        /// <summary>
        /// Reports itself as the REST processor kind.
        /// </summary>
        public ModelProcessorType ProcessorType => ModelProcessorType.RestProcessor;

        /// <summary>
        /// Blocks until the service's task finishes. UploadedModel is raised only if neither the
        /// call nor the wait throws.
        /// </summary>
        public void Complete()
        {
            (runtimeModel.PublishRestfulService as IPublishRestfulService).CompleteModelProcessingAsync(_modelVersion).Wait();
            OnUploadedModel();
        }

        public void FinalizeModel()
        {
        }


        private void OnProcessingModel()
        {
            EventHandler<EventArgs> handler = ProcessingModel;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler<CategoryNameEventArgs> UploadingCategory;

        private void OnUploadingCategory(string name)
        {
            EventHandler<CategoryNameEventArgs> handler = UploadingCategory;
            if (handler != null) handler(this, new CategoryNameEventArgs(name));
        }

        public event Action<Exception> UploadFailed;

        private void OnUploadFailed(Exception error)
        {
            var handler = UploadFailed;
            // UploadFailed is an Action<Exception>, so listeners receive only the error and no
            // sender.
            handler?.Invoke(error);
        }
        #endregion

        public event EventHandler<EventArgs> CanceledProcessing;
    }
}
