using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;

namespace Assemble.Publisher.Common.Service
{
    /// <summary>
    /// A publisher's processor: the contract's extraction and upload (publish), plus reading the update
    /// info back into the document (sync).
    /// </summary>
    public interface IModelProcessor : Assemble.Dto.Contracts.IModelProcessor
    {
        int InitializeUpdateInfo(ModelVersion modelVersion, PublisherConfiguration configuration);
        void FinalizeModel();
    }
}
