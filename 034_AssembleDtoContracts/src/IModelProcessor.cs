/*
 * Describes a model processor: Process takes a model version and publisher configuration,
 * GetCategoryCount takes the same pair, and progress is reported through events at model, category
 * and object level. Abort and Complete end a run from outside, and ProcessorType names the kind of
 * run.
 */
using Assemble.Domain.Entities;
using Assemble.Dto.Contracts.EventArgs;
using System;
using System.IO;

namespace Assemble.Dto.Contracts
{
    public interface IModelProcessor
    {
        void Process(Assemble.Public.Data.Projects.ModelVersion modelVersion, PublisherConfiguration configuration);
        int GetCategoryCount(Assemble.Public.Data.Projects.ModelVersion modelVersion, PublisherConfiguration configuration);
        event EventHandler<System.EventArgs> UploadingModel;
        event EventHandler<System.EventArgs> UploadedModel;
        /// <summary>
        /// Unlike the other events, handlers get only the exception, with no sender.
        /// </summary>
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
    }

    /// <summary>
    /// Members take implicit values from zero, so Publish is the default, and reordering members
    /// changes their numbers.
    /// </summary>
    public enum ModelProcessorType
    {
        Publish,
        Sync,
        Other,
        ParameterUpdates,
        None,
        RestProcessor
    }
}
