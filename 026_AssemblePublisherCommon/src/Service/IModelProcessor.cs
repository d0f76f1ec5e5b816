using System;
using System.IO;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Data.Projects;

namespace Assemble.Publisher.Common.Service
{
    /// <summary>
    /// Extracts a model version's categories and uploads them (publish), or reads them back into
    /// the document (sync), reporting progress through the events below.
    /// </summary>
    public interface IModelProcessor
    {
        int InitializeUpdateInfo(ModelVersion modelVersion, PublisherConfiguration configuration);
        void Process(ModelVersion modelVersion, PublisherConfiguration configuration);
        int GetCategoryCount(ModelVersion modelVersion, PublisherConfiguration configuration);
        event EventHandler<System.EventArgs> UploadingModel;
        event EventHandler<System.EventArgs> UploadedModel;
        event Action<Exception> UploadFailed;
        event EventHandler<ErrorEventArgs> ErrorUploadingModel;
        event EventHandler<CategoryNameEventArgs> ExtractingCategory;
        event EventHandler<CategoryNameEventArgs> UploadingCategory;
        event EventHandler<CategoryNameEventArgs> UploadedCategory;
        event EventHandler<System.EventArgs> ExtractingObject;
        event EventHandler<System.EventArgs> CanceledProcessing;
        event EventHandler<System.EventArgs> ProcessingModel;
        ModelProcessorType ProcessorType { get; }
        void Abort();
        void Complete();
        void FinalizeModel();
    }
}
