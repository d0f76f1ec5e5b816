/*
 * Contract for uploading a model version and its category DTOs. It has completion and finalize
 * calls, and FinalizeModel reports success as a bool. Events fire around each category and when
 * the model is published.
 */
using System;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Data.Projects;

namespace Assemble.Publisher.Common.Service
{
    /// <summary>
    /// Carries a model version and its categories to the server.
    /// </summary>
    public interface IModelTransporter
    {
        void TransportModel(ModelVersion modelVersion);
        void TransportCategory(CategoryDto dto);
        void CompleteTransport(ModelVersion model);
        bool FinalizeModel();
        event EventHandler<CategoryNameEventArgs> TransportingCategory;
        event EventHandler<CategoryNameEventArgs> TransportedCategory;
        event EventHandler<System.EventArgs> ModelPublished;
    }
}
