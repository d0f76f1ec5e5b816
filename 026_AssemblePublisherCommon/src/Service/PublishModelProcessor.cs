/*
 * Drives one model publish through a mapper and a transporter, and re-raises their progress events
 * as its own. Process uploads the model version, then each mapped category that passes the
 * optional filter, and remembers the model. Complete then asks the transporter to finish the
 * transport for that model, and FinalizeModel asks it to finalize, so calls are expected in that
 * order. A shared cancellation token is checked before each step; if it is signalled when Process
 * finishes, Process closes the transport itself with a reduced copy of the model. Failures are
 * logged and raised as ErrorUploadingModel or UploadFailed, and a failing category does not stop
 * the loop over the rest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NLog;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Mappers;
using System.Threading;

namespace Assemble.Publisher.Common.Service
{
    public class PublishModelProcessor : IModelProcessor
    {
        private readonly IModelMapper _modelMapper;
        private readonly IModelTransporter _transporter;

        /// <summary>
        /// Optional category filter; when null, every mapped category is sent.
        /// </summary>
        private readonly Predicate<CategoryDto> _filter;

        private readonly CancellationToken _cancellation;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Set by Process and read by Complete; null until Process has run without throwing.
        /// </summary>
        private ModelVersion _model;

        public PublishModelProcessor(IModelMapper modelMapper, IModelTransporter transporter, CancellationToken cancellation, 
            Predicate<CategoryDto> filter = null)
        {
            _modelMapper = modelMapper;
            _transporter = transporter;
            _cancellation = cancellation;

            // Mapper and transporter events are re-raised as this processor's events, so
            // subscribers only need to listen here.
            _modelMapper.MappingCategory += (sender, args) => OnExtractingCategory(args.CategoryName);
            _modelMapper.MappingObject += (sender, args) => OnExtractingObject();

            _transporter.TransportingCategory += (sender, args) => OnUploadingCategory(args.CategoryName);
            _transporter.TransportedCategory += (sender, args) => OnUploadedCategory(args.CategoryName);
            _transporter.ModelPublished += (sender, args) => OnUploadedModel();

            _filter = filter;

            // An empty handler means UploadFailed always has at least one subscriber.
            UploadFailed += (message) => { };
        }

        public int InitializeUpdateInfo(ModelVersion modelVersion, PublisherConfiguration configuration)
        {
            return 0;
        }

        protected void WriteCategories(PublisherConfiguration configuration)
        {
           
            // Assigned before Categories is read below, so any use the mapper makes of it during
            // enumeration sees this configuration.
            _modelMapper.Configuration = configuration;

            // Categories are filtered lazily, and a category rejected by the filter is never
            // handed to the transporter.
            foreach (var c in _modelMapper.Categories.Where(dto => _filter == null || _filter(dto)))
            {
                // Checked once per category, so cancellation stops the loop between categories;
                // categories already handed over stay with the transporter.
                if (_cancellation.IsCancellationRequested)
                    return;
                try
                {
                    _transporter.TransportCategory(c);
                }
                catch (Exception ex)
                {
                    // A failing category is logged and reported through ErrorUploadingModel, then
                    // the loop moves on to the next one; the exception is not rethrown, so Process
                    // never sees it.
                    Logger.Error(ex);
                    ErrorUploadingModel?.Invoke(this, new ErrorEventArgs(ex));
                }
            }
        }

        public void Abort()
        {
        }

        public int GetCategoryCount(ModelVersion modelVersion, PublisherConfiguration configuration)
        {
            try
            {
                // When a category list is configured, only names present in both lists are
                // counted, each once. Mapper names A, B, C against configured B, C, D give 2.
                // Without a list, every mapper category counts.
                if (configuration != null && configuration.CategoriesToExtract != null)
                    return _modelMapper.CategoryNames.Intersect(configuration.CategoriesToExtract).Count();
                return _modelMapper.CategoryNames.Count;
            }
            catch (Exception e)
            {
                // The failure is announced through UploadFailed and then rethrown unchanged to the
                // caller.
                UploadFailed?.Invoke(e);
                throw;
            }
        }

        public void Complete()
        {         
            // Once cancellation is signalled, ProcessingModel is not raised and the transporter is
            // not asked to complete. Process closes the transport itself only if cancellation was
            // already signalled when it finished.
            if (!_cancellation.IsCancellationRequested)
            {

                OnProcessingModel();

                if (_model != null)
                {
                    Logger.Info($"Completing transport for {_model.ModelName}");
                }

                // _model may still be null here if Process threw or was never called; it is passed
                // on as is.
                _transporter.CompleteTransport(_model);
            }

            Logger.Info("Signaled transport complete");
        }

        public void FinalizeModel()
        {
            if (!_cancellation.IsCancellationRequested)
            {
                Logger.Info("Finalizing model");
                _transporter.FinalizeModel();
            }
        }

        public void Process(ModelVersion model, PublisherConfiguration configuration)
        {
            // Raised before any cancellation check, so subscribers see it even for a run that is
            // already cancelled.
            OnUploadingModel();
            try
            {       
                Logger.Info("Commencing publish of model");
                // The model is sent before its categories. ServiceTransporter, for one, stamps
                // each category with the identifiers it gets from this upload.
                if (!_cancellation.IsCancellationRequested)
                    _transporter.TransportModel(model);
                if (!_cancellation.IsCancellationRequested)
                    WriteCategories(configuration);
        
                // Recorded even when cancellation skipped both steps above.
                _model = model;
                
            }
            catch (Exception e)
            {
                // Both error events fire and the exception is rethrown; the finally block below
                // still runs.
                OnErrorUploadingModel(e);
                UploadFailed?.Invoke(e);
                throw;
            }
            finally
            {
                if (_cancellation.IsCancellationRequested)
                {
                    // On cancellation the transport is closed with a new ModelVersion. It carries
                    // only Guid, CreatedDate, Id, ModelId and Source from the input, and every
                    // other property keeps its default.
                    var mv = new ModelVersion()
                    {
                        Guid = model.Guid, CreatedDate = model.CreatedDate,
                        Id = model.Id, ModelId = model.ModelId, Source = model.Source
                    };
                    _transporter.CompleteTransport(mv);
                }
            }
        }

        public event EventHandler<ErrorEventArgs> ErrorUploadingModel;
        protected virtual void OnErrorUploadingModel(Exception e)
        {
            ErrorUploadingModel?.Invoke(this, new ErrorEventArgs(e));
        }

        public event EventHandler<CategoryNameEventArgs> ExtractingCategory; 
   
        protected virtual void OnExtractingCategory(string categoryName)
        {
            ExtractingCategory?.Invoke(this, new CategoryNameEventArgs(categoryName));
        }
   
        public event EventHandler<System.EventArgs> ExtractingObject;
        protected virtual void OnExtractingObject()
        {
            ExtractingObject?.Invoke(this, new System.EventArgs());
        }
   
        public event EventHandler<System.EventArgs> UploadedModel;
        protected virtual void OnUploadedModel()
        {
            UploadedModel?.Invoke(this, System.EventArgs.Empty);
        }
        
        public event Action<Exception> UploadFailed;

        public event EventHandler<System.EventArgs> UploadingModel;

        protected virtual void OnUploadingModel()
        {
            UploadingModel?.Invoke(this, System.EventArgs.Empty);
        }

        public event EventHandler<CategoryNameEventArgs> UploadedCategory;
        protected virtual void OnUploadedCategory(string categoryName)
        {
            UploadedCategory?.Invoke(this, new CategoryNameEventArgs(categoryName));
        }

        public event EventHandler<System.EventArgs> ProcessingModel;

        /// <summary>
        /// This processor reports no specific processor type.
        /// </summary>
        public ModelProcessorType ProcessorType => ModelProcessorType.None;

        protected virtual void OnProcessingModel()
        {
            ProcessingModel?.Invoke(this, new System.EventArgs());
        }

        public event EventHandler<CategoryNameEventArgs> UploadingCategory;
        protected virtual void OnUploadingCategory(string categoryName)
        {
            // A category named exactly "Finalizing" (case-sensitive) is reported as
            // ExtractingCategory instead of UploadingCategory. A null name throws here.
            if (categoryName.Equals("Finalizing"))
            {
                ExtractingCategory?.Invoke(this, new CategoryNameEventArgs(categoryName));
                return;
            }

            UploadingCategory?.Invoke(this, new CategoryNameEventArgs(categoryName));
        }

        public event EventHandler<System.EventArgs> CanceledProcessing;
    }
}
